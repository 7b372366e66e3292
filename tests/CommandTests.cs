using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using CytaTro.Server.DraroTec;
using Xunit;

namespace Security.Tests
{
    public class CommandTests : TerminalServerTest
    {
        private static DateTime Utc(int day, int hour, int minute, int second) => new DateTime(2026, 12, day, hour, minute, second, DateTimeKind.Utc);

        [Fact]
        public void GetSessionsListsEverySessionButTheListener()
        {
            var response = Run("GetSessions", "TS01");

            Assert.Equal(3, response.FinalRowCount);
            Assert.Equal(new object[] { "CORP", "alice", "Active", Utc(14, 8, 0, 5), Utc(14, 9, 15, 0), Utc(14, 8, 0, 0), Utc(15, 10, 20, 30), null,
                                        "ALICE-PC", 19041, "192.168.1.20", "1 days, 1h, 5m", "RDP-Tcp#0", 2, 1920, 1080, 8, "TS01" }, response.Rows[0]);
            var bob = response.Rows[1];
            Assert.Equal(new object[] { "bob", "Disconnected", Utc(13, 12, 0, 0), "10.0.0.7", "1 days, 22h, 22m", 3 }, new[] { bob[1], bob[2], bob[7], bob[10], bob[11], bob[13] });
            // A client that is not IPv4 has no address, and no idle time gives no text.
            var carol = response.Rows[2];
            Assert.Equal(new object[] { "carol", "", "", 4 }, new[] { carol[1], carol[10], carol[11], carol[13] });
        }

        [Fact]
        public void GetSessionsNamesEveryConnectionState()
        {
            string[] states = { "Active", "Connected", "ConnectQuery", "Shadowing", "Disconnected", "Idle", "Listening", "Reset", "Down", "Initializing" };
            File.WriteAllLines(StatePath, new[] { "server name=TS09" }.Concat(states.Select((state, i) =>
                $"session server=TS09 id={i} station=S{i} state={state} user=u domain=d client=c build=1 family=2 address=10.0.0.1 display=1x1x1 connect=- disconnect=- lastinput=- logon=- current=-")));

            Assert.Equal(states, Run("GetSessions", "TS09").Rows.Select(row => row[2]));
        }

        [Fact]
        public void GetSessionsOnAServerWithNoSessionsRetriesAndAnswersAnEmptyTable()
        {
            var response = Run("GetSessions", "TS02");

            Assert.Equal("True", response.Fields.Single(f => f.Key == "error").Value);
            Assert.Equal(0, response.FinalRowCount);
        }

        [Fact]
        public void GetSessionsOnAnUnknownServerFailsAfterItsRetry()
        {
            var response = new ResponseBuilder();
            var command = Module.Commands.Single(c => c.Name == "GetSessions");

            var error = Assert.Throws<Win32Exception>(() => command.HandleRequest(ModuleHost.CreateRequest("NOPE"), response));

            Assert.Equal(1722, error.NativeErrorCode);
            Assert.Equal("True", response.Fields.Single(f => f.Key == "error").Value);
            Assert.Empty(response.Rows);
            Assert.Null(response.FinalRowCount);
        }

        [Fact]
        public void ResetSessionsLogsOffTheParsableIdsAndSkipsTheRest()
        {
            Run("ResetSessions", "TS01", "sessions=3,x,,4,99");

            Assert.DoesNotContain(" id=3 ", State);
            Assert.DoesNotContain(" id=4 ", State);
            Assert.Equal(new object[] { 2 }, Run("GetSessions", "TS01").Rows.Select(row => row[13]));
        }

        [Fact]
        public void RestartServerRebootsTheNamedServer()
        {
            Run("RestartServer", "TS02", "Close Processes?=true");

            Assert.Contains("restart server=TS02 flag=4", State);
        }

        [Fact]
        public void RestartServerRunsInlineWhenTheCallerDeclinesToCloseProcesses()
        {
            // Inline, a failed reboot is not retried on a thread of its own.
            var error = Assert.Throws<Exception>(() => Run("RestartServer", "NOPE", "Close Processes?=false"));

            Assert.Equal("Shutdown command invalid, thread may have gotten killed", error.Message);
        }

        [Fact]
        public void SendMessageChecksItsSessionIdsThenNeedsWindowsToImpersonate()
        {
            var error = Assert.Throws<Exception>(() => Run("SendMessage", "TS01", "SessionIDs=x,,"));
            Assert.StartsWith("No session id(s) given in SessionIds argument x,,.", error.Message);

            Assert.Throws<PlatformNotSupportedException>(() => Run("SendMessage", "TS01", "SessionIDs=2", "Message=Hello", "user=CORP\\admin", "password=secret"));
            Assert.DoesNotContain("message ", State);
        }
    }
}
