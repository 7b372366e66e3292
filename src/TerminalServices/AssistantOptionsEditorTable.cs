using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// The error capture that every obfuscated catch calls before its throw;, and the report that
    /// ExportDialog tests and exports. Each capture method records the failing frame's values in
    /// the exception's Data, one entry a frame, innermost first.
    /// </summary>
    internal static class AssistantOptionsEditorTable
    {
        /// <summary>
        /// The name the dialog shows.
        /// </summary>
        internal static string a_ = RoyalMGModuleTerminalServices.MODULE_ID_TerminalServices;

        /// <summary>
        /// The port typed in the dialog.
        /// </summary>
        internal static string b_;

        private const string FramePrefix = "frame ";

        private static Exception lastError;

        public static void ListSymbol(Exception e, params object[] values) => Capture(e, values);

        public static void Reduce(Exception e, params object[] values) => Capture(e, values);

        public static void FormatDirectory(Exception e, params object[] values) => Capture(e, values);

        public static void InsertPage(Exception e, params object[] values) => Capture(e, values);

        public static void BatchBuildTemplate(Exception e, params object[] values) => Capture(e, values);

        public static void QuoteAspect(Exception e, params object[] values) => Capture(e, values);

        public static void FreeNetwork(Exception e, params object[] values) => Capture(e, values);

        private static void Capture(Exception e, object[] values)
        {
            int frame = 0;
            while (e.Data.Contains(FramePrefix + frame))
            {
                frame++;
            }
            e.Data[FramePrefix + frame] = string.Join(", ", values.Select(v => v ?? "null"));
            lastError = e;
        }

        /// <summary>
        /// The last captured error; withValues adds the values of each of its frames.
        /// </summary>
        private static string Report(bool withValues)
        {
            var report = new StringBuilder().AppendLine(a_);
            Exception error = lastError;
            if (error != null)
            {
                report.AppendLine(error.ToString());
                for (int frame = 0; withValues && error.Data.Contains(FramePrefix + frame); frame++)
                {
                    report.AppendLine(FramePrefix + frame + ": " + error.Data[FramePrefix + frame]);
                }
            }
            return report.ToString();
        }

        /// <summary>
        /// Sends the report to this machine at the port in b_; throws with the reason when it is
        /// not accepted.
        /// </summary>
        public static bool IncreaseReference(bool withValues)
        {
            byte[] report = Encoding.UTF8.GetBytes(Report(withValues));
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, int.Parse(b_));
                client.GetStream().Write(report, 0, report.Length);
            }
            return true;
        }

        /// <summary>
        /// Writes the report to the file.
        /// </summary>
        public static bool IncreaseReference(bool withValues, string fileName)
        {
            File.WriteAllText(fileName, Report(withValues));
            return true;
        }
    }

    /// <summary>
    /// The outcome of the dialog's test: IncreaseReference is the failure, null when it passed.
    /// </summary>
    internal sealed class SymbolTreeEditorTable : EventArgs
    {
        public readonly bool Completed;
        public readonly Exception IncreaseReference;

        public SymbolTreeEditorTable(bool completed, Exception failure)
        {
            this.Completed = completed;
            this.IncreaseReference = failure;
        }
    }

    internal delegate void ResourceScopeEditorTable(object sender, SymbolTreeEditorTable e);
}
