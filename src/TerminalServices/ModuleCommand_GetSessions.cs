/*
 * Lists the sessions on the server named in the request as rows of a response table. HandleRequest
 * defines the columns, copies request details into a TerminalSessionData object and has
 * BuildResponse fill its Sessions list, either on an STA thread through StaThreadRunner or inline.
 * An empty list counts as a failure: a threaded run is retried once, while an inline run records
 * an exception. That exception is rethrown after the "error" field is written. Rows are added in
 * the same order as the columns, and the table is finalized with the row count.
 */
using Cassia;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module;
using System;




namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// Command "1016" lists the sessions on the server named by request.ServerName, one table row per
    /// session.
    /// </summary>
    public class ModuleCommand_GetSessions : RoyalManagementEndpointModuleCommandBase
    {
        public static readonly string MODULE_COMMAND_GetInstances = "1016";
        public override string Name => RoyalMGModuleTerminalServices.MODULE_COMMAND_GetSessions;




        private static readonly string ARG_METADATA = "metadata";
        public ModuleCommand_GetSessions()
        {
            Arguments.Add(new RoyalManagementEndpointModuleCommandArgument("Name of requested metadata or null to return all available metadata for each instance.", CassiaExtensions.STRING_UNKNOWN, false, null, true));
        }




        public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
        {
            // SessionData is captured by the lambdas below, so BuildResponse running on the STA
            // thread appends to the same list this method reads afterwards.
            var SessionData = new TerminalSessionData();
            SessionData.Sessions = new System.Collections.Generic.List<TerminalSessionEntry>();


            // includeEx becomes true whenever an STA-thread run is started, and is sent as the
            // "error" field whatever the outcome.
            var includeEx = false;
            var threaded = true;
            // threaded stays true when no argument matches, and becomes false when the parsed
            // value cannot be converted to Boolean.
            foreach (var arg in Arguments)
            {
                // The "metadata" argument is read only to set the threading flag through Boolean
                // conversion.
                if (arg.Name == ARG_METADATA)
                {
                    try
                    {
                        threaded = Convert.ToBoolean(arg.GetValue(request.Arguments));
                    }
                    catch (Exception ex)
                    {
                        threaded = false;
                    }
                }
            }


            // Define the result columns.
            response.DefineTableColumn("domain", "The session codomain", typeof(string), true, false);
            // Column order must match the order of values passed to AddRow below, since each row
            // is added positionally.
            response.DefineTableColumn("user", "The user associated with the instance", typeof(string), true, false);
            response.DefineTableColumn("status_codename", "The current login state for a session", typeof(string), true, false);
            response.DefineTableColumn("loginTime", "The session login time in UTC", typeof(DateTime), true, true);
            response.DefineTableColumn("lastInputTime", "The codomaintime when the last user input was received (not tracked by all WTS connection providers)", typeof(DateTime), false, true);
            response.DefineTableColumn("connectTime", "The time the session connected", typeof(DateTime), true, true);
            response.DefineTableColumn("currentTime", "The server time when the session was queried", typeof(DateTime), true, true);
            response.DefineTableColumn("disconnectTime", "The time the client disconnected (not tracked by all WTS connection providers)", typeof(DateTime), false, true);
            response.DefineTableColumn("clientName", "The client computer name", typeof(string), true, false);
            response.DefineTableColumn("clientBuild", "The client build number", typeof(int), true, false);
            response.DefineTableColumn("clientIP", "THe client IP Address", typeof(string), true, false);
            response.DefineTableColumn("idleTime", "How long the session has been idle", typeof(string), true, false);
            response.DefineTableColumn("windowStationName", "Weird Windows Name Thing", typeof(string), true, false);
            response.DefineTableColumn("sessionId", "The numeric identifier for the session", typeof(int), true, false);
            response.DefineTableColumn("screenHorizontalResolution", "The screen resolution width (hz)", typeof(int), true, false);
            response.DefineTableColumn("screenVerticalResolution", "The screen resolution height (vt)", typeof(int), true, false);
            response.DefineTableColumn("screenColorDepth", "The screen color depth", typeof(int), true, false);
            // This column is filled from request.ServerName rather than from the session.
            response.DefineTableColumn("terminalServer", "terminalServer", typeof(string), true, false);


            SessionData.Threaded = threaded;
            SessionData.LastException = null;
            SessionData.ServerName = request.ServerName;
            SessionData.Title = request.DisplayMessage.Title;
            SessionData.Message = request.DisplayMessage.Body;
            SessionData.Reason = request.Reason;
            if (String.IsNullOrEmpty(SessionData.Message))
            {
                SessionData.Message = "No Reason Given";
            }


            try
            {
                if (SessionData.Threaded == true)
                {
                    includeEx = true;
                    StaThreadRunner.Instance.StartSTAThread(new Action(() =>
                    {
                        BuildResponse(SessionData);
                    }), SessionData.Title, SessionData.Message, SessionData.Reason);
                }
                else
                {
                    BuildResponse(SessionData);
                }


                // Any empty list is thrown into the catch below, in either mode, including a
                // server whose only sessions have id 65536.
                if (SessionData.Sessions.Count == 0)
                {
                    throw new Exception("Did not detect any entries in threaded call mode, did the thread get aborted?");
                }
            }
            catch
            {
                try
                {
                    // In inline mode this throw is caught right below and recorded, so the caller
                    // receives this message instead of the original error.
                    if (SessionData.Threaded == false)
                    {
                        throw new Exception("Attempted to re-do threaded action when the initial run was not threaded!");
                    }

                    includeEx = true;
                    // The retry is not followed by another empty-list check, so if it also adds
                    // nothing the table is finalized with zero rows and no exception.
                    StaThreadRunner.Instance.StartSTAThread(new Action(() =>
                    {
                        BuildResponse(SessionData);
                    }), SessionData.Title, SessionData.Message, SessionData.Reason);
                }
                catch (Exception ex)
                {
                    SessionData.LastException = ex;
                    // Clearing drops any entries a partial run added, so no rows are written once
                    // an exception has been recorded.
                    SessionData.Sessions.Clear();
                }
            }


            response.AddField("error", includeEx.ToString());


            if (SessionData.LastException != null)
            {
                // Thrown only after the "error" field has been added, and before any AddRow or
                // FinalizeTable call.
                throw SessionData.LastException;
            }


            // Add the results
            foreach (var k in SessionData.Sessions)
            {
                response.AddRow(k.DomainName,
                    k.UserName,
                    k.ConnectionState,
                    k.LoginTime,
                    k.LastInputTime,
                    k.ConnectTime,
                    k.CurrentTime,
                    k.DisconnectTime,
                    k.ClientName,
                    k.BuildNumber,
                    k.ClientIPAddress,
                    k.IdleTime,
                    k.WindowStationName,
                    k.SessionId,
                    k.DesktopWidth,
                    k.DesktopHeight,
                    k.ColorDepth,
                    request.ServerName);
            }
            // The count passed equals the number of rows added in the loop above.
            response.FinalizeTable(SessionData.Sessions.Count);
        }




        /// <summary>
        /// Appends to SessionData.Sessions without clearing it, so a retry after a partial
        /// first run adds to any entries already there.
        /// </summary>
        private void BuildResponse(TerminalSessionData SessionData)
        {
            // Open a connection to the terminal server.
            var mgr = new Cassia.TerminalServicesManager();
            var server = mgr.GetServer(SessionData.ServerName);
            try
            {
                // Open must precede GetSessions; the finally block disposes the server even when
                // enumeration throws.
                server.Open();
                var sessions = server.GetSessions();


                foreach (var session in sessions)
                {
                    // Sessions with id 65536 are skipped and produce no row.
                    if (session.SessionId == 65536) continue;


                    var response = SessionData.Sessions;
                    var thisSession = new TerminalSessionEntry();
                    thisSession.WindowStationName = session.WindowStationName;
                    // A null address, which the session returns for non-IPv4 clients, becomes an
                    // empty string.
                    thisSession.ClientIPAddress = session.ClientIPAddress == null ? String.Empty : session.ClientIPAddress.ToString();
                    thisSession.ConnectionState = GetConnectionStateName(session.ConnectionState);
                    thisSession.ConnectTime = session.ConnectTime;
                    thisSession.DisconnectTime = session.DisconnectTime;
                    thisSession.LoginTime = session.LoginTime;
                    thisSession.LastInputTime = session.LastInputTime;
                    thisSession.ClientName = session.ClientName;
                    // Zero idle time, including the case where a timestamp was missing, becomes an
                    // empty string. Otherwise seconds are dropped; for example 1 day 2 hours 5
                    // minutes 40 seconds gives "1 days, 2h, 5m".
                    thisSession.IdleTime = session.IdleTime.Ticks != 0 ? $"{session.IdleTime.Days} days, {session.IdleTime.Hours}h, {session.IdleTime.Minutes}m" : String.Empty;
                    thisSession.SessionId = session.SessionId;
                    thisSession.DomainName = session.DomainName;
                    thisSession.UserName = session.UserName;
                    // ClientBuildNumber, ClientDisplay and ClientIPAddress go through
                    // LazyLoadedProperty in TerminalServicesSession, so their native queries run
                    // from inside this loop, and an exception there leaves the foreach and ends
                    // the whole enumeration.
                    thisSession.BuildNumber = session.ClientBuildNumber;
                    thisSession.DesktopWidth = session.ClientDisplay.HorizontalResolution;
                    thisSession.DesktopHeight = session.ClientDisplay.VerticalResolution;
                    thisSession.ColorDepth = session.ClientDisplay.ColorDepth;
                    thisSession.CurrentTime = session.CurrentTime;


                    // response here is the shared Sessions list, not the ResponseBuilder.
                    response.Add(thisSession);
                }
            }
            finally
            {
                if (server != null)
                {
                    server.Dispose();
                }
            }
        }




        /// <summary>
        /// Maps each of the ten listed ConnectionState values to its name; any other value gives an
        /// empty string.
        /// </summary>
        private string GetConnectionStateName(ConnectionState state)
        {
            switch (state)
            {
                case ConnectionState.Active:
                    return "Active";
                case ConnectionState.Connected:
                    return "Connected";
                case ConnectionState.ConnectQuery:
                    return "ConnectQuery";
                case ConnectionState.Shadowing:
                    return "Shadowing";
                case ConnectionState.Disconnected:
                    return "Disconnected";
                case ConnectionState.Idle:
                    return "Idle";
                case ConnectionState.Listening:
                    return "Listening";
                case ConnectionState.Reset:
                    return "Reset";
                case ConnectionState.Down:
                    return "Down";
                case ConnectionState.Initializing:
                    return "Initializing";
                default:
                    return String.Empty;
            }
        }
    }
}
