using System;
using System.Collections.Generic;
using System.Net;
using Cassia.Impl;

namespace Cassia
{
    public interface ITerminalServicesManager
    {
        ITerminalServer GetRemoteServer(string serverName);
    }

    /// <summary>
    /// A terminal server; Open connects to it and Dispose closes the connection.
    /// </summary>
    public interface ITerminalServer : IDisposable
    {
        ITerminalServerHandle Handle { get; }

        void Open();

        ITerminalServicesSession GetSession(int sessionId);

        IList<ITerminalServicesSession> GetSessions();

        IList<ITerminalServicesProcess> GetProcesses();

        void ShutdownSystem(ShutdownType type);
    }

    public interface ITerminalServicesSession
    {
        int SessionId { get; }

        string WindowStationName { get; }

        IPAddress ClientIPAddress { get; }

        ConnectionState ConnectionState { get; }

        DateTime? ConnectTime { get; }

        DateTime? DisconnectTime { get; }

        DateTime? LoginTime { get; }

        DateTime? LastInputTime { get; }

        DateTime? CurrentTime { get; }

        string ClientName { get; }

        TimeSpan IdleTime { get; }

        string DomainName { get; }

        string UserName { get; }

        int ClientBuildNumber { get; }

        IClientDisplay ClientDisplay { get; }

        void Logoff(bool wait);

        void MessageBox(string message, string title);
    }

    public interface IClientDisplay
    {
        int HorizontalResolution { get; }

        int VerticalResolution { get; }

        /// <summary>
        /// The colour depth code that the server reports (2, 4, 8, ...).
        /// </summary>
        int ColorDepth { get; }
    }

    public interface ITerminalServicesProcess
    {
        int SessionId { get; }
    }

    /// <summary>
    /// WTS_CONNECTSTATE_CLASS.
    /// </summary>
    public enum ConnectionState
    {
        Active = 0,
        Connected = 1,
        ConnectQuery = 2,
        Shadowing = 3,
        Disconnected = 4,
        Idle = 5,
        Listening = 6,
        Reset = 7,
        Down = 8,
        Initializing = 9
    }

    /// <summary>
    /// The WTSShutdownSystem flags.
    /// </summary>
    public enum ShutdownType
    {
        Reboot = 0x4
    }

    /// <summary>
    /// The WTSSendMessage style bits, as the MessageBox style of Windows.
    /// </summary>
    public enum RemoteMessageBoxIcon
    {
        None = 0
    }

    public enum RemoteMessageBoxButtons
    {
        Ok = 0
    }

    public enum RemoteMessageBoxDefaultButton
    {
        Button1 = 0
    }

    public enum RemoteMessageBoxOptions
    {
        None = 0
    }

    /// <summary>
    /// The response of WTSSendMessage.
    /// </summary>
    public enum RemoteMessageBoxResult
    {
        Timeout = 32000
    }
}
