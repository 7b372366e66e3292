using System;
using System.IO;
using CytaTro.Server.DraroTec;
using DraroTec.ManagementEndpoint.Module.TerminalServices;
using Xunit;

// The terminal server stand-in reads the state file named by a process-wide variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Each test gets its own copy of the sample state, and the module as the host loads it.
    /// </summary>
    public abstract class TerminalServerTest : IDisposable
    {
        protected static readonly string OutputDirectory = AppDomain.CurrentDomain.BaseDirectory;

        protected static readonly RoyalManagementEndpointModuleBase Module =
            ModuleHost.Load(Path.Combine(OutputDirectory, "DraroTec.ManagementEndpoint.Module.TerminalServices.dll"));

        protected readonly string StatePath = Path.GetTempFileName();

        protected TerminalServerTest()
        {
            File.Copy(Path.Combine(OutputDirectory, "sample.state"), StatePath, true);
            Environment.SetEnvironmentVariable("WTS_STATE_FILE", StatePath);
        }

        protected string State => File.ReadAllText(StatePath);

        protected static ResponseBuilder Run(string command, string server, params string[] arguments)
        {
            return ModuleHost.Run(Module, command, ModuleHost.CreateRequest(server, arguments));
        }

        public virtual void Dispose()
        {
            File.Delete(StatePath);
        }
    }
}
