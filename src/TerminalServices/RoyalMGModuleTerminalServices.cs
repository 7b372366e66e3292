using CytaTro.Server.DraroTec;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// Management endpoint module, for managing Terminal Services sessions.
    /// </summary>
    public class RoyalMGModuleTerminalServices : RoyalManagementEndpointModuleBase
    {
        /// <summary>
        /// The ID of the this module. This is used by the remote console to provide user auth
        /// permission levels.
        /// </summary>
        public static readonly string MODULE_ID_TerminalServices = "DraroTec.ManagementEndpoint.Module.TerminalServices";

        /// <summary>
        /// Simple text command name for getting sessions.
        /// </summary>
        public static readonly string MODULE_COMMAND_GetSessions = "GetSessions";

        /// <summary>
        /// Simple text command name for resetting sessions.
        /// </summary>
        public static readonly string MODULE_COMMAND_ResetSessions = "ResetSessions";

        /// <summary>
        /// Simple text command name for restarting a server
        /// </summary>
        public static readonly string MODULE_COMMAND_RestartServer = "RestartServer";

        /// <summary>
        /// Simple text command name for sending a message
        /// </summary>
        public static readonly string MODULE_COMMAND_SendMessage = "SendMessage";

        /// <summary>
        /// This ID is what the remote console uses to assign permission levels, so changing it
        /// detaches existing permissions from the module.
        /// </summary>
        public override string ModuleID => MODULE_ID_TerminalServices;

        /// <summary>
        /// Reports the version of the assembly that holds this module.
        /// </summary>
        public override string GetModuleVersion()
        {
            return Assembly.GetAssembly(typeof(RoyalMGModuleTerminalServices)).GetName().Version.ToString();
        }

        /// <summary>
        /// Sets up the module and commands.
        /// </summary>
        public RoyalMGModuleTerminalServices() : base()
        {
            // Registration order is the order of Commands. Every MODULE_COMMAND name above needs a
            // matching command here to be reachable.
            this.Commands.Add(new ModuleCommand_GetSessions());
            this.Commands.Add(new ModuleCommand_CloseSession());
            this.Commands.Add(new ModuleCommand_RestartServer());
            this.Commands.Add(new ModuleCommand_SendMessage());
        }
    }

    /// <summary>
    /// Holds terminal session information.
    /// </summary>
    public class TerminalSessionData : ICloneable
    {
        /// <summary>
        /// All string members start as empty strings rather than null, so callers can compare them
        /// without null checks. Sessions is not initialised and stays null until it is assigned.
        /// </summary>
        public TerminalSessionData()
        {
            this.ServerName = string.Empty;
            this.UserName = string.Empty;
            this.Password = string.Empty;
            this.Domain = string.Empty;
            this.ConnectionID = string.Empty;

            // LastModified is stored in UTC. Compare it against DateTime.UtcNow, not local time.
            this.LastModified = DateTime.UtcNow;
            this.LastException = null;
        }

        /// <summary>
        /// Clones this 
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Only connection and credential fields are copied. Sessions and LastException stay at
            // their constructor values in the clone, so the clone starts without session data or
            // an error.
            TerminalSessionData clone = new TerminalSessionData();
            clone.ConnectionID = this.ConnectionID;
            clone.LastModified = this.LastModified;
            clone.UseCredentials = this.UseCredentials;
            clone.Domain = this.Domain;
            clone.Password = this.Password;
            clone.UserName = this.UserName;
            clone.ServerName = this.ServerName;
            return clone;
        } // Clone

        public string ServerName { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string Domain { get; set; }

        public bool UseCredentials { get; set; }

        /// <summary>
        /// The ID that is used to identify this connection on the client.
        /// </summary>
        public string ConnectionID { get; set; }

        public DateTime LastModified { get; set; }

        public List<TerminalSessionEntry> Sessions { get; set; }

        public Exception LastException { get; set; }

        /// <summary>
        /// Whether the sessions are read on an STA thread of the server.
        /// </summary>
        public bool Threaded { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }

        public string Reason { get; set; }

    } // TerminalSessionData

    /// <summary>
    /// A single session row as reported for a terminal server.
    /// </summary>
    public class TerminalSessionEntry
    {
        /// <summary>
        /// Name of the client machine (if connecting over the network)
        /// </summary>
        public string ClientName { get; set; }
        /// <summary>
        /// String translation of EnumConnectState for this session.
        /// </summary>
        public string ConnectionState { get; set; }
        /// <summary>
        /// The time the connection was made.
        /// </summary>
        public DateTime? ConnectTime { get; set; }
        /// <summary>
        /// The current time on the terminal server.
        /// </summary>
        public DateTime? CurrentTime { get; set; }
        /// <summary>
        /// The time the connection was lost.
        /// </summary>
        public DateTime? DisconnectTime { get; set; }
        /// <summary>
        /// The time of the last input.
        /// </summary>
        public DateTime? LastInputTime { get; set; }
        /// <summary>
        /// The time the client logged in.
        /// </summary>
        public DateTime? LoginTime { get; set; }
        /// <summary>
        /// The amount of time the session has been idle.
        /// </summary>
        public string IdleTime { get; set; }
        /// <summary>
        /// ID keeping up with information about a session.
        /// </summary>
        public int SessionId { get; set; }
        /// <summary>
        /// The name of the user on the connection.
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// The auth domain of the user on the connection.
        /// </summary>
        public string DomainName { get; set; }
        /// <summary>
        /// USER, CONSOLE, or other name for this connection
        /// </summary>
        public string WindowStationName { get; set; }
        /// <summary>
        /// Remote IP address of client system
        /// </summary>
        public string ClientIPAddress { get; set; }

        #region "Client Info items"
        /// <summary>
        /// desktop width of client app if terminal server
        /// </summary>
        public int DesktopWidth { get; set; }
        /// <summary>
        /// desktop height of client app if terminal server
        /// </summary>
        public int DesktopHeight { get; set; }
        /// <summary>
        /// Colour depth of client - 2,4, or 8
        /// </summary>
        public int ColorDepth { get; set; }
        /// <summary>
        /// Client build number (version)
        /// </summary>
        public int BuildNumber { get; set; }

        #endregion

        /// <summary>
        /// String of info about this client.
        /// </summary>
        public string ClientInfo
        {
            get
            {
                // A zero width or height means no client display data is known, and an empty
                // string is returned instead of a misleading "0x0".
                if (this.DesktopHeight == 0 ||
                    this.DesktopWidth == 0)
                {
                    return string.Empty;
                }

                // For example, width 1920, height 1080, depth 32 and build 19041 give "Client
                // 1920x1080x32 (v19041)".
                return string.Format("Client {0}x{1}x{2} (v{3})",
                                        this.DesktopWidth,
                                        this.DesktopHeight,
                                        this.ColorDepth,
                                        this.BuildNumber);
            } // clientInfo
        }

    } // TerminalSessionEntry
}
