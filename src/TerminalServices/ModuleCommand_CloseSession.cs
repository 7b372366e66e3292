/*
 * Handles a request to log off a set of sessions on the server named in the request. HandleRequest
 * parses the comma-separated session ids, fills in a default message and runs CloseSession either
 * on an STA thread through StaThreadRunner or inline. When the threaded attempt throws, it retries
 * once on an STA thread. CloseSession opens the server, logs off each id in turn and disposes the
 * server connection.
 */
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module;
using System;
using System.Collections.Generic;




namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// Command "1017" logs off the listed session ids on the server named by request.ServerName.
    /// </summary>
    internal class ModuleCommand_CloseSession : RoyalManagementEndpointModuleCommandBase
    {
        public static readonly string MODULE_COMMAND_CloseSession = "1017";
        /// <summary>
        /// Name returns the MODULE_COMMAND_ResetSessions constant from
        /// RoyalMGModuleTerminalServices, not the MODULE_COMMAND_CloseSession value declared above.
        /// </summary>
        public override string Name
        {
            get
            {
                return RoyalMGModuleTerminalServices.MODULE_COMMAND_ResetSessions;
            }
        }




        private static readonly string ARG_SESSIONS = "sessions";
        public ModuleCommand_CloseSession()
        {
            Arguments.Add(new RoyalManagementEndpointModuleCommandArgument("List of Session IDs to close, or null to close all", CassiaExtensions.STRING_UNKNOWN, false, null, true));
            Arguments.Add(new RoyalManagementEndpointModuleCommandArgument("Body of the Notification to Send", "body", true, "", true));
        }




        public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
        {
            var threaded = true;
            // threaded picks an STA thread (true) or an inline call (false). A value that fails
            // Boolean conversion picks inline.
            foreach (var arg in Arguments)
            {
                // The same "sessions" argument is read here for the threading flag and again below
                // as the id list.
                if (arg.Name == ARG_SESSIONS)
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


            var sessionIds = new List<int>();


            var argstr = String.Empty;
            if (request.Arguments.ContainsKey(ARG_SESSIONS))
            {
                argstr = request.Arguments[ARG_SESSIONS];


                // Empty entries are dropped and unparsable ones skipped; for example "3,,x,7"
                // yields ids 3 and 7.
                var splits = argstr.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var split in splits)
                {
                    var sessionId = -1;
                    if (Int32.TryParse(split, out sessionId))
                    {
                        sessionIds.Add(sessionId);
                    }
                }
            }


            // Throws before any logoff when no id parsed, quoting the raw argument text, which
            // stays empty when the argument is absent.
            if (sessionIds.Count == 0)
            {
                throw new Exception("No valid session IDs were given: '" + argstr + "'");
            }


            var title = request.DisplayMessage.Title;
            var msg = request.DisplayMessage.Body;
            var reason = request.Reason;
            // Only the body gets the default text; the title and reason are passed on as given.
            if (String.IsNullOrEmpty(msg))
            {
                msg = "No Reason Given";
            }


            try
            {
                if (threaded == true)
                {
                    StaThreadRunner.Instance.StartSTAThread(new Action(() =>
                    {
                        CloseSession(request.ServerName, sessionIds);
                    }), title, msg, reason);
                }
                else
                {
                    CloseSession(request.ServerName, sessionIds);
                }
            }
            catch
            {
                // An inline failure is replaced by a new exception that does not carry the
                // original error; only a threaded failure gets a second STA attempt.
                if (threaded == false)
                {
                    throw new Exception("Could not close session, thread may have gotten killed");
                }


                StaThreadRunner.Instance.StartSTAThread(new Action(() =>
                {
                    CloseSession(request.ServerName, sessionIds);
                }), title, msg, reason);
            }
        }




        private void CloseSession(string serverid, List<int> _sessionIds)
        {
            var mgr = new Cassia.TerminalServicesManager();
            var server = mgr.GetServer(serverid);
            try
            {
                server.Open();


                // Each logoff is requested without waiting, and its exception is swallowed so one
                // failing id does not stop the rest.
                foreach (var sessionId in _sessionIds)
                {
                    try
                    {
                        server.GetSession(sessionId).Logoff(false);
                    }
                    catch { }
                }
            }
            finally
            {
                // Dispose runs whether Open or the loop succeeded or threw.
                if (server != null)
                {
                    server.Dispose();
                }
            }
        }
    }
}
