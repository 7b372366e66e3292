// Stand-in for the management endpoint server's module SDK (namespace CytaTro.Server.DraroTec):
// only the members that the module calls, doing the work that the module expects of them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Xml.Serialization;

namespace CytaTro.Server.DraroTec
{
    /// <summary>
    /// A module that the server loads: it names itself and lists its commands.
    /// </summary>
    public abstract class RoyalManagementEndpointModuleBase
    {
        public abstract string ModuleID { get; }

        public abstract string GetModuleVersion();

        public List<RoyalManagementEndpointModuleCommandBase> Commands { get; } = new List<RoyalManagementEndpointModuleCommandBase>();
    }

    /// <summary>
    /// A command that the server runs by its name.
    /// </summary>
    public abstract class RoyalManagementEndpointModuleCommandBase
    {
        public abstract string Name { get; }

        public List<RoyalManagementEndpointModuleCommandArgument> Arguments { get; } = new List<RoyalManagementEndpointModuleCommandArgument>();

        public abstract void HandleRequest(DraroTecRequest request, ResponseBuilder response);
    }

    /// <summary>
    /// An argument that a command declares; its value is read from the request's arguments.
    /// </summary>
    public class RoyalManagementEndpointModuleCommandArgument
    {
        public RoyalManagementEndpointModuleCommandArgument(string name, string type, bool optional, string description, bool visible)
        {
            this.Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// The value given for this argument, or null when the request has none.
        /// </summary>
        public object GetValue(ArgumentTable arguments)
        {
            return arguments.TryGetValue(this.Name, out string value) ? value : null;
        }
    }

    /// <summary>
    /// The arguments of a request by name.
    /// </summary>
    public class ArgumentTable : Dictionary<string, string>
    {
        public bool TryGetArgumentString(string name, ref string value)
        {
            if (!this.TryGetValue(name, out string found))
            {
                return false;
            }
            value = found;
            return true;
        }
    }

    /// <summary>
    /// The message that the caller asks to show to the users a command affects.
    /// </summary>
    public class DisplayMessageInfo
    {
        public string Title { get; set; }

        public string Body { get; set; }
    }

    /// <summary>
    /// One request to a command: the target server, the caller's account and the arguments.
    /// </summary>
    public class DraroTecRequest
    {
        public string ServerName { get; set; }

        public string UserName { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public string Reason { get; set; }

        public DisplayMessageInfo DisplayMessage { get; } = new DisplayMessageInfo();

        public ArgumentTable Arguments { get; } = new ArgumentTable();

        /// <summary>
        /// The caller's credentials, or null when the request carries no user.
        /// </summary>
        public System.Net.NetworkCredential Credential => string.IsNullOrEmpty(this.UserName) ? null : new System.Net.NetworkCredential(this.UserName, this.Password);
    }

    /// <summary>
    /// What a command answers: named fields, a table with columns and rows, and a return value.
    /// </summary>
    public class ResponseBuilder
    {
        public List<KeyValuePair<string, string>> Fields { get; } = new List<KeyValuePair<string, string>>();

        public List<string> Columns { get; } = new List<string>();

        public List<object[]> Rows { get; } = new List<object[]>();

        /// <summary>
        /// The row count given when the table was finalized; null while it is open.
        /// </summary>
        public int? FinalRowCount { get; private set; }

        public int? ReturnValue { get; private set; }

        public void DefineTableColumn(string name, string description, Type type, bool visible, bool nullable)
        {
            this.Columns.Add(name);
        }

        public void AddField(string name, string value)
        {
            this.Fields.Add(new KeyValuePair<string, string>(name, value));
        }

        public void AddRow(params object[] values)
        {
            if (values.Length != this.Columns.Count)
            {
                throw new ArgumentException(string.Format("A row has {0} values for {1} columns.", values.Length, this.Columns.Count));
            }
            this.Rows.Add(values);
        }

        public void FinalizeTable(int rowCount)
        {
            if (rowCount != this.Rows.Count)
            {
                throw new InvalidOperationException(string.Format("The table has {0} rows, not {1}.", this.Rows.Count, rowCount));
            }
            this.FinalRowCount = rowCount;
        }

        public void SetReturnValue(int value)
        {
            this.ReturnValue = value;
        }
    }

    /// <summary>
    /// Runs an action on a single-threaded apartment thread and waits for it; an exception of the
    /// action is thrown again to the caller. The server shows title, message and reason to the
    /// affected users; this stand-in shows nothing.
    /// </summary>
    public class StaThreadRunner
    {
        public static StaThreadRunner Instance { get; } = new StaThreadRunner();

        public void StartSTAThread(Action action, string title, string message, string reason)
        {
            ExceptionDispatchInfo failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    failure = ExceptionDispatchInfo.Capture(ex);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            failure?.Throw();
        }
    }

    public static class RoyalConsoleLogger
    {
        public static void Log(string source, string message)
        {
            Console.Error.WriteLine("[{0}] {1}", source, message);
        }
    }

    public static class SharedUtils
    {
        /// <summary>
        /// Reads a value from its XML serialization.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }

    /// <summary>
    /// Splits an account name, "DOMAIN\user" or "user@domain", into its user and domain.
    /// </summary>
    public static class AccountNameExtensions
    {
        public static string GetUserName(this string account)
        {
            int slash = account.IndexOf('\\');
            if (slash >= 0)
            {
                return account.Substring(slash + 1);
            }
            int at = account.IndexOf('@');
            return at >= 0 ? account.Substring(0, at) : account;
        }

        public static string GetDomain(this string account)
        {
            int slash = account.IndexOf('\\');
            if (slash >= 0)
            {
                return account.Substring(0, slash);
            }
            int at = account.IndexOf('@');
            return at >= 0 ? account.Substring(at + 1) : string.Empty;
        }
    }
}
