using System;
using System.ComponentModel;
using System.Linq;
using Cassia;
using Cassia.Impl;
using Xunit;

namespace Security.Tests
{
    public class CassiaSessionTests : TerminalServerTest
    {
        private readonly ITerminalServer server = new TerminalServicesManager().GetServer("TS01");

        public CassiaSessionTests()
        {
            server.Open();
        }

        private TerminalServicesSession Session(int id) => (TerminalServicesSession)server.GetSession(id);

        [Fact]
        public void MessageBoxSendsTheMessageToTheSession()
        {
            Session(2).MessageBox("Server restarts at noon", "Notice");

            Assert.Contains("message server=TS01 session=2 style=0 timeout=0 wait=0 title=\"Notice\" text=\"Server restarts at noon\"", State);
        }

        [Fact]
        public void DisconnectMarksTheSessionAndLogoffRemovesItWithItsProcesses()
        {
            Session(2).Disconnect();
            Assert.Equal(ConnectionState.Disconnected, Session(2).ConnectionState);

            Session(4).Logoff();
            Assert.DoesNotContain(" id=4 ", State);
            Assert.DoesNotContain("session=4 ", State);
            Assert.Throws<Win32Exception>(() => server.GetSession(4));
        }

        [Fact]
        public void GetProcessesKeepsTheSessionsOwnAndTheServerLeavesOutTheIdleProcess()
        {
            Assert.Equal(4, server.GetProcesses().Count);
            Assert.Equal(new[] { 2, 2 }, Session(2).GetProcesses().Select(p => p.SessionId));
            Assert.Empty(Session(3).GetProcesses());
        }

        [Fact]
        public void ClientValuesAreReadOnFirstUseOnly()
        {
            var read = Session(2);
            Assert.Equal(19041, read.ClientBuildNumber);
            var unread = Session(2);

            Session(2).Logoff();

            Assert.Equal(19041, read.ClientBuildNumber);
            Assert.Equal("ALICE-PC", unread.ClientName);
            Assert.Throws<Win32Exception>(() => unread.ClientDisplay);
        }

        [Fact]
        public void UserAccountIsTheSessionsOwnWhoeverAsks()
        {
            Assert.Equal(@"CORP\alice", Session(2).UserAccount.Value);
        }

        public override void Dispose()
        {
            server.Dispose();
            base.Dispose();
        }
    }
}
