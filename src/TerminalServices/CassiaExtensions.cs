/*
 * Holds the shared "Unknown" text the terminal-services commands pass when declaring their
 * arguments.
 */
using Cassia;




namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    internal class CassiaExtensions
    {
        public static string STRING_UNKNOWN = "Unknown";
    }
}
