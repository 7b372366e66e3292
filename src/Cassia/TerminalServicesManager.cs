using Cassia.Impl;

namespace Cassia
{
    public class TerminalServicesManager : ITerminalServicesManager
    {
        /// <summary>
        /// The named server, not yet connected: Open connects to it.
        /// </summary>
        public ITerminalServer GetServer(string serverName)
        {
            return new TerminalServer(new TerminalServerHandle(serverName));
        }

        public ITerminalServer GetRemoteServer(string serverName)
        {
            return GetServer(serverName);
        }
    }
}
