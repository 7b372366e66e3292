using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Cassia.Impl
{
    /// <summary>
    /// The WTSQuerySessionInformation classes that the module asks for.
    /// </summary>
    public enum WTS_INFO_CLASS
    {
        WTSUserName = 5,
        WTSWinStationName = 6,
        WTSDomainName = 7,
        WTSClientName = 10,
        WTSClientAddress = 14,
        WTSClientDisplay = 15,
        WTSSessionInfo = 24
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct WTS_SESSION_INFO
    {
        public int SessionID;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string WinStationName;
        public ConnectionState State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct WTS_PROCESS_INFO
    {
        public int SessionId;
        public int ProcessId;
        [MarshalAs(UnmanagedType.LPTStr)]
        public string ProcessName;
        public System.IntPtr UserSid;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_CLIENT_ADDRESS
    {
        public int AddressFamily;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] Address;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct WTS_CLIENT_DISPLAY
    {
        public int HorizontalResolution;
        public int VerticalResolution;
        public int ColorDepth;
    }

    /// <summary>
    /// WTSINFO: the times are FILETIME values, 0 where there is none.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct WTSINFO
    {
        public ConnectionState State;
        public int SessionId;
        public int IncomingBytes;
        public int OutgoingBytes;
        public int IncomingFrames;
        public int OutgoingFrames;
        public int IncomingCompressedBytes;
        public int OutgoingCompressedBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        public string UserName;
        public long ConnectTime;
        public long DisconnectTime;
        public long LastInputTime;
        public long LogonTime;
        public long CurrentTime;
    }

    /// <summary>
    /// WinStationQueryInformationW's WinStationInformation class (winsta.dll, before Windows
    /// Vista). The protocol status between the times is not read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WINSTATIONINFORMATIONW
    {
        public ConnectionState State;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string WinStationName;
        public int LogonId;
        public FILETIME ConnectTime;
        public FILETIME DisconnectTime;
        public FILETIME LastInputTime;
        public FILETIME LogonTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1016)]
        public byte[] ProtocolStatus;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)]
        public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string UserName;
        public FILETIME CurrentTime;
    }

    /// <summary>
    /// An element of WTSEnumerateServers' list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct WTS_SERVER_INFO
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string ServerName;
    }
}
