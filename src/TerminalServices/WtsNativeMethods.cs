using System;
using System.Runtime.InteropServices;
using Cassia;
using Cassia.Impl;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// The terminal server API (wtsapi32, and winsta for WinStation information) that
    /// NativeMethodsHelper calls. A failing call sets the last error.
    /// </summary>
    internal static class WtsNativeMethods
    {
        private const string WtsApi = "wtsapi32.dll";

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr WTSOpenServer(string serverName);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void WTSCloseServer(IntPtr server);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("winsta.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WinStationQueryInformationW(IntPtr server, int sessionId, int infoClass, ref WINSTATIONINFORMATIONW buffer, int bufferLength, ref int returnedLength);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WTSLogoffSession(IntPtr server, int sessionId, bool wait);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WTSSendMessage(IntPtr server, int sessionId, string title, int titleLength, string message, int messageLength, int style, int timeout, out RemoteMessageBoxResult response, bool wait);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WTSEnumerateServers(string domainName, int reserved, int version, out IntPtr serverInfo, out int count);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WTSTerminateProcess(IntPtr server, int processId, int exitCode);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WTSShutdownSystem(IntPtr server, int shutdownFlag);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WTSDisconnectSession(IntPtr server, int sessionId, bool wait);

        [DllImport(WtsApi, CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WTSEnumerateProcesses(IntPtr server, int reserved, int version, out IntPtr processInfo, out int count);
    }
}
