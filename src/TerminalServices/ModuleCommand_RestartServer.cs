/*
 * Handles a request to reboot the server named in the request. HandleRequest reads a threading
 * flag from its single argument, defaults the message body, and runs ShutdownSystem on an STA
 * thread through StaThreadRunner or inline. A threaded failure is retried once on an STA thread,
 * while an inline failure is replaced by a new exception. ShutdownSystem opens the server through
 * Cassia, requests a reboot and disposes the connection.
 */
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module;
using System;




namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// Command "1015" reboots the server named by request.ServerName.
    /// </summary>
    public class ModuleCommand_RestartServer : RoyalManagementEndpointModuleCommandBase
    {
        public static readonly string MODULE_COMMAND_RestartServer = "1015";




        public override string Name
        {
            get
            {
                return RoyalMGModuleTerminalServices.MODULE_COMMAND_RestartServer;
            }
        }




        /// <summary>
        /// This argument's value is used only as the threading flag in HandleRequest.
        /// </summary>
        private static readonly string ARG_RESPONSE = "Close Processes?";




        public ModuleCommand_RestartServer()
        {
            Arguments.Add(new RoyalManagementEndpointModuleCommandArgument(ARG_RESPONSE, CassiaExtensions.STRING_UNKNOWN, false, "", true));
        }




        public override void HandleRequest(DraroTecRequest request, ResponseBuilder _response)
        {
            var threaded = true;
            // threaded stays true when no argument matches, and becomes false when the parsed
            // value cannot be converted to Boolean.
            foreach (var arg in Arguments)
            {
                if (arg.Name == ARG_RESPONSE)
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


            var _title = request.DisplayMessage.Title;
            var msg = request.DisplayMessage.Body;
            var reason = request.Reason;
            // Only an empty body gets the default text; title and reason pass through unchanged.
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
                        ShutdownSystem(request.ServerName);
                    }), _title, msg, reason);
                }
                else
                {
                    ShutdownSystem(request.ServerName);
                }
            }
            catch
            {
                // The replacement exception does not carry the original error.
                if(threaded == false)
                {
                    throw new Exception("Shutdown command invalid, thread may have gotten killed");
                }


                StaThreadRunner.Instance.StartSTAThread(new Action(() =>
                {
                    ShutdownSystem(request.ServerName);
                }), _title, msg, reason);
            }
        }




        private void ShutdownSystem(string serverid)
        {
            // Open a connection to the terminal server.
            var mgr = new Cassia.TerminalServicesManager();
            var server = mgr.GetServer(serverid);
            try
            {
                // Open must succeed before the reboot request is sent.
                server.Open();
                // Requests a reboot through Cassia.ShutdownType.Reboot rather than a power-off.
                server.ShutdownSystem(Cassia.ShutdownType.Reboot);
            }
            finally
            {
                // The server is disposed even when Open or the reboot request throws.
                if (server != null)
                {
                    server.Dispose();
                }
            }
        }
    }
}
