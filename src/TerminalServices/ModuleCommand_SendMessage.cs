/*
 * Shows a message box with a caption in one or more Terminal Services sessions on the server named
 * by the request, using the Cassia library. HandleRequest reads a flag, parses the comma-separated
 * session IDs, the message and the caption. It then runs SendMessageToSessions either under
 * impersonation with the request's credentials or directly under the process identity. A failed
 * impersonated run is tried once more the same way, while a failed direct run ends in a generic
 * exception.
 */
using Cassia;
using CytaTro.Server.DraroTec;
using System;
using System.Collections.Generic;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    public class ModuleCommand_SendMessage : RoyalManagementEndpointModuleCommandBase
    {
        public static readonly string MODULE_COMMAND_SendMessage = "SendMessage";

        /// <summary>
        /// Argument name searched for among this command's Arguments to choose between the
        /// impersonated and the direct path.
        /// </summary>
        private static readonly string USE_CIM_ARGUMENT = "UseCIMByDefault";

        public override string Name => MODULE_COMMAND_SendMessage;

        public ModuleCommand_SendMessage()
        {
            // add parameters
            this.Arguments.Add(new RoyalManagementEndpointModuleCommandArgument("Message", "Text", false, "Message in localized encoding", true));
            // Arguments are registered as Message, Caption, SessionIDs and TimeOut; HandleRequest
            // reads Message, Caption and SessionIDs straight from request.Arguments under these
            // names.
            this.Arguments.Add(new RoyalManagementEndpointModuleCommandArgument("Caption", "string", true, "", true));
            this.Arguments.Add(new RoyalManagementEndpointModuleCommandArgument("SessionIDs", "string", false, "List of session ids", true));
            this.Arguments.Add(new RoyalManagementEndpointModuleCommandArgument("TimeOut", "Integer", false, string.Empty, true));
        }
        
        /// <summary>
        /// Handles a request to send a message to a session(s). This is the action called from remote clients.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        public override void HandleRequest(DraroTecRequest request, ResponseBuilder response)
        {
            // Starts true and turns false only if an argument named UseCIMByDefault yields false
            // or a value Convert.ToBoolean cannot read. A true flag selects the impersonated path
            // below.
            bool useCim = true;
            foreach (RoyalManagementEndpointModuleCommandArgument currentArgument in this.Arguments)
            {
                if (currentArgument.Name.Equals(USE_CIM_ARGUMENT))
                {
                    // if the value cannot be read, do not use CIM
                    try
                    {
                        useCim = Convert.ToBoolean(currentArgument.GetValue(request.Arguments));
                    }
                    catch (Exception)
                    {
                        useCim = false;
                    }
                }
            }

            #region Create list of SessionIds

            List<Int32> SessionIds = new List<Int32>();

            string SessionIDstring = string.Empty;
            if (request.Arguments.ContainsKey("SessionIDs"))
            {
                SessionIDstring = request.Arguments["SessionIDs"];
                // Empty entries are dropped, and entries that are not integers are skipped without
                // error. For example, "3,,5,x" gives [3, 5], and because int.TryParse accepts
                // surrounding spaces, "3, 5" also gives [3, 5].
                string[] splitted = SessionIDstring.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string sessionID in splitted)
                {
                    int tmpi = -1;
                    if (int.TryParse(sessionID, out tmpi))
                    {
                        SessionIds.Add(tmpi);
                    }
                }
            }

            // The request fails when no usable ID was parsed, whether the argument was missing,
            // empty or held no integer.
            if (SessionIds.Count == 0)
            {
                throw new Exception(string.Format("No session id(s) given in SessionIds argument {0}. {1}", SessionIDstring, "Note that this function can be used with Console Manager only. Please close all terminal server windows, go to Console and use it."));
            }

            #endregion
            string message = string.Empty;
            request.Arguments.TryGetArgumentString("Message", ref message);

            string caption = string.Empty;
            request.Arguments.TryGetArgumentString("Caption", ref caption);

            string username = request.UserName.GetUserName();
            string domain = request.UserName.GetDomain();
            string password = request.Password;
            // A user name without a domain part is treated as a local account, with . standing for
            // the local machine.
            if (string.IsNullOrEmpty(domain))
            {
                domain = ".";
            }

            try
            {
                if (useCim)
                {
                    new Helper.Impersonation().ExecuteAs(new Action(() => this.SendMessageToSessions(request.ServerName, SessionIds, message, caption)),
                                    username, domain, password);
                }
                else
                {
                    this.SendMessageToSessions(request.ServerName, SessionIds, message, caption);
                }
            }
            catch
            {
                // The direct path reports a generic error that leaves out the cause. The
                // impersonated path tries the same send once more, and an exception from that
                // second try propagates to the caller.
                if (!useCim)
                {
                    throw new Exception("Sending the message to the sessions failed.");
                }
                new Helper.Impersonation().ExecuteAs(new Action(() => this.SendMessageToSessions(request.ServerName, SessionIds, message, caption)),
                                username, domain, password);
            }
        }

        private void SendMessageToSessions(string serverName, List<Int32> sessionIds, string message, string caption)
        {
            // Errors from creating or opening the remote server propagate to HandleRequest. A
            // failure for a single session is swallowed so that the remaining IDs still get the
            // message, which means the method reports no per-session outcome.
            ITerminalServicesManager manager = new TerminalServicesManager();
            // The using block closes the server connection even when a send throws.
            using (ITerminalServer server = manager.GetRemoteServer(serverName))
            {
                server.Open();
                foreach (int sessionId in sessionIds)
                {
                    try
                    {
                        server.GetSession(sessionId).MessageBox(message, caption);
                    }
                    catch
                    {
                        // continue with the remaining sessions
                    }
                }
            }
        }
    }
}
