using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Cassia;
using Cassia.Impl;
using DraroTec.ManagementEndpoint.Module.TerminalServices;
using Xunit;

namespace Security.Tests
{
    public class ErrorReportTests : TerminalServerTest
    {
        /// <summary>
        /// A query on an unknown session, as the Cassia session makes it.
        /// </summary>
        private static Win32Exception FailANativeCall()
        {
            using (var server = new TerminalServicesManager().GetServer("TS01"))
            {
                server.Open();
                return Assert.Throws<Win32Exception>(() => NativeMethodsHelper.QuerySessionInformationForString(server.Handle, 99, WTS_INFO_CLASS.WTSClientName));
            }
        }

        [Fact]
        public void AFailingNativeCallReachesTheCallerAsTheOriginalErrorWithTheValuesOfEachFrame()
        {
            var error = FailANativeCall();

            Assert.Equal(7022, error.NativeErrorCode);
            Assert.Contains("NativeMethodsHelper.QuerySessionInformation[T]", error.StackTrace);
            Assert.StartsWith("Cassia.Impl.TerminalServerHandle, 99, WTSClientName, ", (string)error.Data["frame 0"]);
            Assert.EndsWith(", 0, 0, False, null", (string)error.Data["frame 0"]);
            Assert.StartsWith("Cassia.Impl.TerminalServerHandle, 99, WTSClientName, ", (string)error.Data["frame 1"]);
            Assert.False(error.Data.Contains("frame 2"));
        }

        [Fact]
        public void TheExportWritesTheLastErrorAndTheValuesOfItsFramesWhenAsked()
        {
            var error = FailANativeCall();
            string withValues = StatePath + ".report", withoutValues = StatePath + ".short";

            Assert.True(ErrorReport.Export(true, withValues));
            Assert.True(ErrorReport.Export(false, withoutValues));

            string report = File.ReadAllText(withValues);
            File.Delete(withValues);
            Assert.StartsWith("DraroTec.ManagementEndpoint.Module.TerminalServices" + Environment.NewLine + error, report);
            Assert.Contains("frame 0: " + error.Data["frame 0"], report);
            Assert.Contains("frame 1: " + error.Data["frame 1"], report);
            Assert.DoesNotContain("frame 0", File.ReadAllText(withoutValues));
            File.Delete(withoutValues);
        }

        private static T Field<T>(ExportDialog dialog, string name)
        {
            return (T)typeof(ExportDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
        }

        /// <summary>
        /// Opens the dialog, types the port and clicks its test button; answers what the test label
        /// shows once the test is over, and whether the test button is there to try again. Closing
        /// the dialog then starts no other test.
        /// </summary>
        private static (string shown, bool canRetry) TestFromTheDialog(int port)
        {
            ExportDialog dialog = null;
            var loaded = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                dialog = new ExportDialog { Settings = new ExportSettings() };
                dialog.Load += (s, e) => loaded.Set();
                Application.Run(dialog);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(loaded.Wait(60000));

            dialog.Invoke(new Action(() =>
            {
                Field<TextBox>(dialog, "textBoxIntPort").Text = port.ToString();
                Field<Button>(dialog, "btnOk").PerformClick();
            }));
            var test = Field<Thread>(dialog, "testThread");
            Assert.True(test.Join(20000));
            var result = ((string, bool))dialog.Invoke(new Func<(string, bool)>(() => (Field<Label>(dialog, "labelTest").Text, Field<Button>(dialog, "btnOk").Visible)));

            dialog.Invoke(new Action(() => dialog.Close()));
            Assert.True(ui.Join(20000));
            Assert.Same(test, Field<Thread>(dialog, "testThread"));
            return result;
        }

        [Fact]
        public void TheDialogsTestSendsTheReportToAListenerAndShowsWhyAClosedPortFailed()
        {
            var error = FailANativeCall();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string received = null;
            var accepting = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    received = new StreamReader(client.GetStream()).ReadToEnd();
                }
            });
            accepting.Start();

            // A passed test shows the result text, which is a hidden string: empty here.
            Assert.Equal((string.Empty, false), TestFromTheDialog(port));
            Assert.True(accepting.Join(20000));
            Assert.StartsWith("DraroTec.ManagementEndpoint.Module.TerminalServices", received);
            Assert.Contains(error.Message, received);

            listener.Stop();
            var refused = Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
            Assert.Equal((refused.Message, true), TestFromTheDialog(port));
        }
    }
}
