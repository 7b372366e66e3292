// Stand-in for the management endpoint server's host: it loads a module assembly by path, creates
// its module class, lists its commands, and runs one command against a server.
using System;
using System.Linq;
using System.Reflection;

namespace CytaTro.Server.DraroTec
{
    public static class ModuleHost
    {
        /// <summary>
        /// Loads the assembly at path and creates its module class, as the server does.
        /// </summary>
        public static RoyalManagementEndpointModuleBase Load(string path)
        {
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(path).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that need an assembly this machine lacks are left out.
                types = ex.Types.Where(t => t != null).ToArray();
            }
            Type moduleType = types.First(t => !t.IsAbstract && typeof(RoyalManagementEndpointModuleBase).IsAssignableFrom(t));
            return (RoyalManagementEndpointModuleBase)Activator.CreateInstance(moduleType);
        }

        /// <summary>
        /// Runs the module's command of that name with the request and returns its response.
        /// </summary>
        public static ResponseBuilder Run(RoyalManagementEndpointModuleBase module, string commandName, DraroTecRequest request)
        {
            var command = module.Commands.FirstOrDefault(c => c.Name == commandName);
            if (command == null)
            {
                throw new ArgumentException("The module has no command " + commandName);
            }
            var response = new ResponseBuilder();
            command.HandleRequest(request, response);
            return response;
        }

        /// <summary>
        /// The request for a server from key=value arguments: user, password, title, body and
        /// reason fill the request itself, every other key is a command argument.
        /// </summary>
        public static DraroTecRequest CreateRequest(string serverName, params string[] arguments)
        {
            var request = new DraroTecRequest { ServerName = serverName };
            foreach (string argument in arguments)
            {
                int eq = argument.IndexOf('=');
                if (eq <= 0)
                {
                    throw new ArgumentException("Expected key=value: " + argument);
                }
                string key = argument.Substring(0, eq), value = argument.Substring(eq + 1);
                switch (key)
                {
                    case "user": request.UserName = value; break;
                    case "password": request.Password = value; break;
                    case "title": request.DisplayMessage.Title = value; break;
                    case "body": request.DisplayMessage.Body = value; break;
                    case "reason": request.Reason = value; break;
                    default: request.Arguments[key] = value; break;
                }
            }
            return request;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: EndpointHost.exe <module.dll> [<command> <server> [key=value ...]]");
                return 2;
            }
            var module = Load(args[0]);
            Console.WriteLine("module:   {0}", module.ModuleID);
            Console.WriteLine("version:  {0}", module.GetModuleVersion());
            Console.WriteLine("commands: {0}", string.Join(", ", module.Commands.Select(c => c.Name)));
            if (args.Length < 3)
            {
                return 0;
            }
            try
            {
                var response = Run(module, args[1], CreateRequest(args[2], args.Skip(3).ToArray()));
                foreach (var field in response.Fields)
                {
                    Console.WriteLine("field {0} = {1}", field.Key, field.Value);
                }
                if (response.Columns.Count > 0)
                {
                    Console.WriteLine(string.Join(" | ", response.Columns));
                    foreach (var row in response.Rows)
                    {
                        Console.WriteLine(string.Join(" | ", row.Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(v))));
                    }
                    Console.WriteLine("({0} rows)", response.FinalRowCount?.ToString() ?? "table not finalized");
                }
                if (response.ReturnValue != null)
                {
                    Console.WriteLine("return {0}", response.ReturnValue);
                }
                Console.WriteLine("{0} done", args[1]);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: {0}: {1}", ex.GetType().FullName, ex.Message);
                return 1;
            }
        }
    }
}
