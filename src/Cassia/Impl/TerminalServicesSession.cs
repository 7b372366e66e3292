/*
 * Wraps one Remote Desktop session on a terminal server and reads its details through
 * NativeMethodsHelper calls on the server's handle and the session id. The constructor queries the
 * station name, state, client name, user, domain and the five timestamps once, and keeps them
 * fixed. The client build number, IP address and display are wrapped in LazyLoadedProperty and are
 * queried only when their properties are read. Logoff, Disconnect and MessageBox act on the live
 * session through the same handle and id, and GetProcesses filters the server's process list down
 * to this session.
 */
using System;
using System.Net;
using System.Collections.Generic;
using DraroTec.ManagementEndpoint.Module.TerminalServices;


namespace Cassia.Impl
{
    public class TerminalServicesSession : ITerminalServicesSession
    {
        private readonly LazyLoadedProperty<int> _clientBuildNumber;


        private readonly LazyLoadedProperty<IClientDisplay> _clientDisplay;


        private readonly LazyLoadedProperty<IPAddress> _clientIPAddress;


        private readonly string _clientName;


        private readonly ConnectionState _connectionState;


        private readonly DateTime? _connectTime;


        private readonly DateTime? _currentTime;


        private readonly DateTime? _disconnectTime;


        private readonly string _domainName;


        private readonly DateTime? _lastInputTime;


        private readonly DateTime? _loginTime;


        private readonly ITerminalServer _server;


        private readonly int _sessionId;


        private readonly string _userName;


        private readonly string _windowStationName;




        /// <summary>
        /// Queries the station name and connection state from the server before chaining to the
        /// main constructor, so it costs two more native calls than the WTS_SESSION_INFO overload.
        /// </summary>
        public TerminalServicesSession(ITerminalServer server, int sessionId) : this(server, sessionId, NativeMethodsHelper.QuerySessionInformationForString(server.Handle, sessionId, WTS_INFO_CLASS.WTSWinStationName),
                                                                                    NativeMethodsHelper.QuerySessionInformationForConnectState(server.Handle, sessionId)) { }




        /// <summary>
        /// _server and _sessionId must be assigned first, because the client name and time queries
        /// further down read _server.Handle and _sessionId.
        /// </summary>
        public TerminalServicesSession(ITerminalServer server, int sessionId, string  windowStationName, ConnectionState connectionState)
        {
            _server = server;
            _sessionId = sessionId;
            _windowStationName = windowStationName;
            _connectionState = connectionState;

            _clientBuildNumber =
                new LazyLoadedProperty<int>(() => NativeMethodsHelper.GetClientBuildNumber(_server.Handle, _sessionId));
            // Only IPv4 addresses are decoded; every other address family yields null, which
            // BuildResponse in GetSessions turns into an empty string.
            _clientIPAddress =
                new LazyLoadedProperty<IPAddress>(
                    () =>
                    {
                        var clientAddress = NativeMethodsHelper.QuerySessionInformationForStruct<WTS_CLIENT_ADDRESS>(_server.Handle, _sessionId, WTS_INFO_CLASS.WTSClientAddress);
                        var addressFamily =
                            (System.Net.Sockets.AddressFamily)
                            clientAddress.AddressFamily;
                        if (addressFamily ==
                            System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            var addressBytes = new byte[4];
                            // The four IPv4 bytes are taken from index 2 of Address onward; for
                            // example Address {0,0,10,0,0,7,...} gives 10.0.0.7.
                            Array.Copy(clientAddress.Address, 2, addressBytes, 0, 4);
                            return new IPAddress(addressBytes);
                        }
                        else
                        {
                            return null;
                        }
                    });
            _clientDisplay =
                new LazyLoadedProperty<IClientDisplay>(
                    () =>
                    {
                        var clientDisplay = NativeMethodsHelper.QuerySessionInformationForStruct<WTS_CLIENT_DISPLAY>(_server.Handle, _sessionId, WTS_INFO_CLASS.WTSClientDisplay);

                        return
                            new ClientDisplay(clientDisplay);
                    });


            _clientName = NativeMethodsHelper.QuerySessionInformationForString(_server.Handle, _sessionId, WTS_INFO_CLASS.WTSClientName);


            // The local Windows version chooses the branch, not the version of the queried server.
            // On 6.0 or later, all times plus user and domain come from one WTSSessionInfo struct.
            // Earlier versions use the WinStation information plus two separate string queries for
            // user and domain.
            if (Environment.OSVersion.Version >= new Version(6, 0))
            {
                WTSINFO sessionEx = NativeMethodsHelper.QuerySessionInformationForStruct<WTSINFO>(server.Handle, _sessionId, WTS_INFO_CLASS.WTSSessionInfo);
                _connectTime = NativeMethodsHelper.FileTimeToDateTime(sessionEx.ConnectTime);
                _currentTime = NativeMethodsHelper.FileTimeToDateTime(sessionEx.CurrentTime);
                _disconnectTime = NativeMethodsHelper.FileTimeToDateTime(sessionEx.DisconnectTime);
                _lastInputTime = NativeMethodsHelper.FileTimeToDateTime(sessionEx.LastInputTime);
                _loginTime = NativeMethodsHelper.FileTimeToDateTime(sessionEx.LogonTime);
                _userName = sessionEx.UserName;
                _domainName = sessionEx.Domain;
            }
            else
            {
                WINSTATIONINFORMATIONW sessionInfo = NativeMethodsHelper.GetWinStationInformation(server.Handle, _sessionId);
                _connectTime = NativeMethodsHelper.FileTimeToDateTime(sessionInfo.ConnectTime);
                _currentTime = NativeMethodsHelper.FileTimeToDateTime(sessionInfo.CurrentTime);
                _disconnectTime = NativeMethodsHelper.FileTimeToDateTime(sessionInfo.DisconnectTime);
                _lastInputTime = NativeMethodsHelper.FileTimeToDateTime(sessionInfo.LastInputTime);
                _loginTime = NativeMethodsHelper.FileTimeToDateTime(sessionInfo.LogonTime);
                _userName = NativeMethodsHelper.QuerySessionInformationForString(server.Handle, _sessionId, WTS_INFO_CLASS.WTSUserName);
                _domainName = NativeMethodsHelper.QuerySessionInformationForString(server.Handle, _sessionId, WTS_INFO_CLASS.WTSDomainName);
            }
        }




        /// <summary>
        /// Reuses the id, station name and state already present in an enumerated WTS_SESSION_INFO,
        /// so only the remaining details are queried.
        /// </summary>
        public TerminalServicesSession(ITerminalServer server, WTS_SESSION_INFO sessionInfo) :
            this(server, sessionInfo.SessionID, sessionInfo.WinStationName, sessionInfo.State) { }




        public IClientDisplay ClientDisplay
        {
            get { return _clientDisplay.Value; }
        }




        public int ClientBuildNumber
        {
            get { return _clientBuildNumber.Value; }
        }




        public ITerminalServer Server
        {
            get { return _server; }
        }




        public IPAddress ClientIPAddress
        {
            get { return _clientIPAddress.Value; }
        }




        public string WindowStationName
        {
            get { return _windowStationName; }
        }




        public string DomainName
        {
            get { return _domainName; }
        }




        public System.Security.Principal.NTAccount UserAccount
        {
            get
            {
                // Returns null when the user name is null or empty.
                return string.IsNullOrEmpty(_userName) ? null : new System.Security.Principal.NTAccount(_domainName, _userName);
            }
        }




        public string ClientName
        {
            get { return _clientName; }
        }




        public ConnectionState ConnectionState
        {
            get { return _connectionState; }
        }




        public DateTime? ConnectTime
        {
            get { return _connectTime; }
        }




        public DateTime? CurrentTime
        {
            get { return _currentTime; }
        }




        public DateTime? DisconnectTime
        {
            get { return _disconnectTime; }
        }




        public DateTime? LastInputTime
        {
            get { return _lastInputTime; }
        }




        public DateTime? LoginTime
        {
            get { return _loginTime; }
        }




        public TimeSpan IdleTime
        {
            get
            {
                // Yields zero when either time is missing, otherwise current minus last input; for
                // example 10:30 minus 10:00 gives 30 minutes. Both times were captured at
                // construction, so the value does not grow between reads.
                return _currentTime == null || _lastInputTime == null ? TimeSpan.Zero : _currentTime.Value - _lastInputTime.Value;
            }
        }




        public int SessionId
        {
            get { return _sessionId; }
        }




        public string UserName
        {
            get { return _userName; }
        }




        /// <summary>
        /// Logs off without waiting for completion.
        /// </summary>
        public void Logoff()
        {
            Logoff(false);
        }




        public void Logoff(bool wait)
        {
            NativeMethodsHelper.LogoffSession(_server.Handle, _sessionId, wait);
        }




        /// <summary>
        /// Disconnects without waiting for completion.
        /// </summary>
        public void Disconnect()
        {
            Disconnect(false);
        }




        public void Disconnect(bool wait)
        {
            NativeMethodsHelper.DisconnectSession(_server.Handle, _sessionId, wait);
        }




        public void MessageBox(string message)
        {
            // Passes a null title.
            MessageBox(message, null);
        }




        public void MessageBox(string message, string title)
        {
            MessageBox(message, title, RemoteMessageBoxIcon.None);
        }




        public void MessageBox(string message, string title, RemoteMessageBoxIcon icon)
        {
            // Uses an Ok button, Button1 as default, no options, a zero timeout and no waiting,
            // and discards the result.
            MessageBox(message, title, RemoteMessageBoxButtons.Ok, icon, RemoteMessageBoxDefaultButton.Button1, RemoteMessageBoxOptions.None, TimeSpan.Zero, false);
        }




        public RemoteMessageBoxResult MessageBox(string message, string title, RemoteMessageBoxButtons buttons,
                                                 RemoteMessageBoxIcon icon, RemoteMessageBoxDefaultButton defaultButton,
                                                 RemoteMessageBoxOptions options, TimeSpan timeout,
                                                 bool wait)
        {
            // The timeout is truncated to whole seconds, so 2.9 seconds becomes 2 and anything
            // under one second becomes 0.
            var timeoutSeconds = (int)timeout.TotalSeconds;
            // The button, icon, default-button and option values are merged by bitwise OR into one
            // style word, so they combine distinctly only where their bits do not overlap.
            var style = (int)buttons | (int)icon | (int)defaultButton | (int)options;
            var result = NativeMethodsHelper.SendMessage(_server.Handle, _sessionId, title, message, style, timeoutSeconds, wait);
            // A zero result from SendMessage is reported as RemoteMessageBoxResult.Timeout; any
            // other value is returned as is.
            if (result != 0)
            {
                return result;
            }
            else
            {
                return RemoteMessageBoxResult.Timeout;
            }
        }




        /// <summary>
        /// Each call fetches the full process list from the server again and keeps only the
        /// processes whose SessionId matches this session; an empty list comes back when none
        /// match.
        /// </summary>
        public IList<ITerminalServicesProcess> GetProcesses()
        {
            IList<ITerminalServicesProcess> allProcesses = _server.GetProcesses();
            var sessionProcesses = new List<ITerminalServicesProcess>();


            foreach (ITerminalServicesProcess process in allProcesses)
            {
                if (process.SessionId == _sessionId)
                {
                    sessionProcesses.Add(process);
                }
            }

            return sessionProcesses;
        }
    }
}
