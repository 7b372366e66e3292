/*
 * Opens CIM sessions from a request's server name and credentials, and runs queries and method
 * calls through them, passing integer return codes to a response builder. CreateCimSession is the
 * shared entry point. Each Invoke method creates its own session, uses it for one call and
 * disposes it before returning, while QueryInstanceSync works on a session the caller already
 * holds. InvokeMethod and InvokeMethodAsync first fetch one concrete instance by key properties
 * and then call the method on it, and InvokeMethodAsync blocks on a CimOperation_CustomAwaiter
 * until the operation ends. Failures in the Invoke methods are rethrown as a plain Exception whose
 * message carries the original exception text.
 */
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using CytaTro.Server.DraroTec;
using DraroTec.Modules.Helper.CIM;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Security;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    public class CimManager
    {
        /// <summary>
        /// Default WMI namespace offered to callers; the methods in this class take their namespace
        /// as a parameter instead of reading this field.
        /// </summary>
        public static readonly string MANAGEMENT_NAMESPACE = @"root\cimv2";
        /// <summary>
        /// Query language sent with every QueryInstanceSync call, so the query strings passed there
        /// must be WQL.
        /// </summary>
        private static string queryDialect = "WQL";
        /// <summary>
        /// App settings key that UseCIMByDefault reads.
        /// </summary>
        public static readonly string USE_CIM_BY_DEFAULT = "UseCIMByDefault";

        /// <summary>
        /// Creates and returns a CIM session.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static CimSession CreateCimSession(DraroTecRequest request)
        {
            string remoteComputerName = request.ServerName;
            string userNameFull = request.UserName;
            string password = request.Password;

            CimSession session;
            // Credentials are attached only when both user name and password differ from the empty
            // string; otherwise the session is created without session options, under the identity
            // of the current process.
            if (userNameFull != String.Empty && password != String.Empty)
            {
                // local user account cannot be fully referenced!
                if (string.IsNullOrEmpty(userNameFull.GetDomain()))
                {
                    // A name without a domain part is prefixed with .\, the Windows notation for
                    // the local machine, e.g. admin becomes .\admin before domain and user name
                    // are split off below.
                    userNameFull = string.Format(@".\{0}", userNameFull);
                }
                string domain = userNameFull.GetDomain();
                // CimCredential accepts the password here only as a SecureString, so the plain
                // string is copied into one character by character.
                SecureString pwd = new SecureString();
                foreach (Char chr in password)
                {
                    pwd.AppendChar(chr);
                }
                string userName = userNameFull.GetUserName();
                CimCredential nwccrdt = new CimCredential(PasswordAuthenticationMechanism.Negotiate, domain, userName, pwd);
                // The credential travels in WS-Management session options, so the session uses
                // WinRM with Negotiate authentication.
                WSManSessionOptions sessopt = new WSManSessionOptions();
                sessopt.AddDestinationCredentials(nwccrdt);
                session = CimSession.Create(remoteComputerName, sessopt);
            }
            else
            {
                session = CimSession.Create(remoteComputerName);
            }
            return session;
        }

        /// <summary>
        /// Some request GUID handler for CIM queries.
        /// </summary>
        public class RequestGuidCreator
        {
            /// <summary>
            /// Makes a new request GUID instance holding the GUID split into two 64 bit parts.
            /// </summary>
            /// <returns></returns>
            public static CimInstance CreateRequestGuid()
            {
                const string RequestGUIDKey = "RequestGUID";
                const string LowPartKey = "LowPart";
                const string HighPartKey = "HighPart";
                // Builds a RequestGUID instance whose HighPart and LowPart UInt64 properties
                // together hold the 16 bytes of a new random GUID.
                var guid = Guid.NewGuid();
                // GUID has 16 bytes. So each partial value has a length of 8.
                byte[] guidbuf = guid.ToByteArray();
                ulong low = 0, high = 0;
                // Walks i from 7 down to 0, shifting each accumulator left by one byte before
                // adding the next, so low reads bytes 0 to 7 and high reads bytes 8 to 15 as
                // little-endian numbers. For example, if byte 0 is 0x01 and bytes 1 to 7 are zero,
                // low is 1, and byte 15 ends up as the top byte of high after seven shifts.
                for (int i = guidbuf.Length / 2 - 1; i >= 0; i--)
                {
                    if (i < 7)
                    {
                        low <<= 8;
                        high <<= 8;
                    }
                    low |= guidbuf[i];
                    high |= guidbuf[i + 8];
                }
                // The instance exists only locally; nothing in this method sends it to a server.
                var inst = new CimInstance(RequestGUIDKey, @"root\cimv2");
                inst.CimInstanceProperties.Add(CimProperty.Create(HighPartKey, high, CimType.UInt64, CimFlags.None));
                inst.CimInstanceProperties.Add(CimProperty.Create(LowPartKey, low, CimType.UInt64, CimFlags.None));

                return inst;
            }
        }

        /// <summary>
        /// Queries instances synchronous using the given query expression.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="queryNamespace"></param>
        /// <param name="queryString"></param>
        /// <returns></returns>
        public static IEnumerable<CimInstance> QueryInstanceSync(CimSession session, string queryNamespace, string queryString)
        {
            // The session belongs to the caller and is not disposed here; keep it open until the
            // returned sequence has been read.
            var queryInstances = session.QueryInstances(queryNamespace, queryDialect, queryString);
            return queryInstances;
        }

        /// <summary>
        /// Invokes the static method.
        /// </summary>
        /// <param name="queryClassClass"></param>
        /// <param name="classNamespace"></param>
        /// <param name="methodName"></param>
        /// <param name="request"></param>
        /// <param name="response"></param>
        /// <param name="methodParameters"></param>
        public static void InvokeStaticMethod(string queryClassClass, string classNamespace, string methodName, DraroTecRequest request, ResponseBuilder response,
                                              CimMethodParametersCollection methodParameters = null)
        {
            try
            {
                // A new session is created for each call and disposed when it returns.
                using var session = CreateCimSession(request);
                // Calls methodName on the class itself rather than on an instance of it.
                var result = session.InvokeMethod(classNamespace, queryClassClass, methodName, methodParameters);

                // The return value goes through its string form, so any integral CIM type is
                // accepted. For example, a UInt32 0 becomes "0" and then 0, while a value above
                // Int32.MaxValue throws OverflowException, which the catch below wraps.
                int retObj = int.Parse(result.ReturnValue.Value.ToString());
                response.SetReturnValue(retObj);
            }
            catch (Exception ex)
            {
                // The new exception keeps only the text of the original one, including its stack
                // trace, inside its message.
                throw new Exception(string.Format("Exception invoking static {0} method on {1} Resource ({2})", methodName, queryClassClass, ex.ToString()));
            }
        }

        /// <summary>
        /// Invokes a WMI CIM query.
        /// </summary>
        /// <param name="queryClassClass"></param>
        /// <param name="classNamespace"></param>
        /// <param name="methodName"></param>
        /// <param name="request"></param>
        /// <param name="response"></param>
        /// <param name="methodParameters"></param>
        /// <param name="targetDestination"></param>
        public static void InvokeMethod(string queryClassClass, string classNamespace, string methodName, DraroTecRequest request, ResponseBuilder response,
                                        CimMethodParametersCollection methodParameters = null, CimMethodParametersCollection targetDestination = null)
        {
            try
            {
                using var session = CreateCimSession(request);
                // Each entry of methodParameters becomes a key property with its name and value,
                // and GetInstance then looks up the full instance by those keys, so the entries
                // must identify one instance of the class.
                var queryInstance = new CimInstance(queryClassClass);
                if (methodParameters != null)
                {
                    foreach (var parm in methodParameters)
                    {
                        queryInstance.CimInstanceProperties.Add(CimProperty.Create(parm.Name, parm.Value, CimFlags.Key));
                    }
                }
                var instance = session.GetInstance(classNamespace, queryInstance);
                // targetDestination is passed as the in-parameters of the method call on the
                // fetched instance.
                var result = session.InvokeMethod(instance, methodName, targetDestination);
                int retObj = int.Parse(result.ReturnValue.Value.ToString());
                response.SetReturnValue(retObj);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Exception invoking {0} method on {1} Win32_Process ({2})", methodName, queryClassClass, ex.ToString()));
            }
        }

        /// <summary>
        /// Invokes a WMI CIM query.
        /// </summary>
        /// <param name="queryClassClass"></param>
        /// <param name="classNamespace"></param>
        /// <param name="methodName"></param>
        /// <param name="request"></param>
        /// <param name="methodParameters"></param>
        /// <param name="targetDestination"></param>
        public static void InvokeMethodAsync(string queryClassClass, string classNamespace, string methodName, DraroTecRequest request,
                                             CimMethodParametersCollection methodParameters = null, CimMethodParametersCollection targetDestination = null)
        {
            try
            {
                using var session = CreateCimSession(request);
                var queryInstance = new CimInstance(queryClassClass);
                if (methodParameters != null)
                {
                    foreach (var parm in methodParameters)
                    {
                        queryInstance.CimInstanceProperties.Add(CimProperty.Create(parm.Name, parm.Value, CimFlags.Key));
                    }
                }
                var instance = session.GetInstance(classNamespace, queryInstance);
                // Result streaming lets the provider deliver output as CimMethodStreamedResult
                // items, which the awaiter collects when their parameter is ResultValue.
                var asyncOpts = new CimOperationOptions() { EnableMethodResultStreaming = true };
                var oper = session.InvokeMethodAsync(classNamespace, instance, methodName, targetDestination, asyncOpts);
                var allResults = new List<CimInstance>();
                var queryResult = DraroTec.Modules.Helper.CIM.RequestStateEnum.Failed;
                // Synchronously block other calls during execution of the async method.
                CimOperation_CustomAwaiter customCimAwaiterCb = new CimOperation_CustomAwaiter();
                using (oper.Subscribe(customCimAwaiterCb))
                {
                    // Block other calls on purpose.
                    customCimAwaiterCb.GetResultsAndEvents(out allResults, out queryResult);
                }
            }
            catch (CimException e)
            {
                // A CimException thrown here is rewrapped with its status code, native error code,
                // error data, message ID and source. Errors the operation delivers through OnError
                // are only logged by the awaiter and reach neither catch block.
                throw new Exception(string.Format("Exception invoking {0} method on {1} {2} ({3}, {4}, {5} {6} {7}",
                        methodName, queryClassClass, e, e.StatusCode, e.NativeErrorCode, e.ErrorData, e.MessageId, e.ErrorSource));
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Exception invoking static {0} method on {1} Resource ({2})", methodName, queryClassClass, ex.ToString()));
            }
        }

        /// <summary>
        /// Reads from the application settings whether the module is configured to use CIM
        /// instead of the legacy built in methods.
        /// </summary>
        /// <returns></returns>
        public static bool UseCIMByDefault()
        {
            // Any failure yields false: a missing key becomes an empty string, which
            // Convert.ToBoolean rejects with FormatException. "true" or "TRUE" gives true, and
            // "yes" falls back to false.
            bool useCIMByDefault = false;
            try
            {
                string option = ConfigurationManager.AppSettings[USE_CIM_BY_DEFAULT] ?? "";
                useCIMByDefault = Convert.ToBoolean(option);
            }
            catch (Exception)
            {
                // do nothing
            }

            return useCIMByDefault;
        }

        /// <summary>
        /// Routes message, progress, error and prompt callbacks to CimOperationCallbacks. Because
        /// WriteError and PromptUser both answer Yes, an operation run with these options continues
        /// past errors and accepts every prompt.
        /// </summary>
        internal static CimOperationOptions CreateOperationOptions()
        {
            var cooptPTR = new CimOperationOptions();
            cooptPTR.WriteMessage = CimOperationCallbacks.WriteMessage;
            cooptPTR.WriteProgress = CimOperationCallbacks.WriteProgress;
            cooptPTR.WriteError = CimOperationCallbacks.WriteError;
            cooptPTR.PromptUser = CimOperationCallbacks.PromptUser;
            return cooptPTR;
        }

    }
}
