using System;
using System.Linq;
using Xunit;

namespace Security.Tests
{
    public class HostTests : TerminalServerTest
    {
        [Fact]
        public void TheHostFindsTheFourCommandsUnderTheNamesTheModuleAdvertises()
        {
            Assert.Equal("DraroTec.ManagementEndpoint.Module.TerminalServices", Module.ModuleID);
            Assert.Equal(new[] { "GetSessions", "ResetSessions", "RestartServer", "SendMessage" }, Module.Commands.Select(c => c.Name));
        }

        [Fact]
        public void ResetSessionsWithNoValidSessionIdFails()
        {
            var error = Assert.Throws<Exception>(() => Run("ResetSessions", "TS01", "sessions=x,,"));
            Assert.Equal("No valid session IDs were given: 'x,,'", error.Message);
        }
    }
}
