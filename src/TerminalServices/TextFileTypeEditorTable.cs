using System;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// The integer constants of NativeMethodsHelper's calls, by call site: the values that the
    /// Windows API requires there.
    /// </summary>
    internal static class TextFileTypeEditorTable
    {
        public static int IncreaseReference(int site)
        {
            switch (site)
            {
                case 0x30: return 8;    // WTSConnectState
                case 0x38: return 8;    // WinStationInformation
                case 0x48: return 32;   // FILETIME: bits in the low word
                case 0x50:              // WTSEnumerateSessions version
                case 0x68:              // WTSEnumerateServers version
                case 0x74:              // next struct in a list
                case 0x7c: return 1;    // WTSEnumerateProcesses version
                case 0x8c: return 9;    // WTSClientBuildNumber
                case 0x34:              // bytes returned, before the call
                case 0x3c:              // WinStationQueryInformationW: 0 is failure
                case 0x40:              // FILETIME 0: no time
                case 0x44:              // a FILETIME with a high word is a time
                case 0x4c:              // reserved
                case 0x54:              // WTSEnumerateSessions: 0 is failure
                case 0x58:              // WTSLogoffSession: 0 is failure
                case 0x5c:              // WTSDisconnectSession: 0 is failure
                case 0x60:              // WTSSendMessage: 0 is failure
                case 0x64:              // reserved
                case 0x6c:              // WTSEnumerateServers: 0 is failure
                case 0x70:              // first struct in a list
                case 0x78:              // reserved
                case 0x80:              // WTSEnumerateProcesses: 0 is failure
                case 0x84:              // process id 0, the idle process, is left out
                case 0x88:              // WTSTerminateProcess: 0 is failure
                case 0x90:              // WTSShutdownSystem: 0 is failure
                case 0x94: return 0;    // WTSINFO time 0: no time
                default: throw new ArgumentOutOfRangeException(nameof(site));
            }
        }
    }
}
