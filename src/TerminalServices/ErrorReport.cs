using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// The error capture that the native helper's catches call before their throw;, and the report
    /// that ExportDialog tests and exports. Capture records the failing frame's values in the
    /// exception's Data, one entry a frame, innermost first.
    /// </summary>
    internal static class ErrorReport
    {
        /// <summary>
        /// The name the dialog shows.
        /// </summary>
        internal static string ModuleName = RoyalMGModuleTerminalServices.MODULE_ID_TerminalServices;

        /// <summary>
        /// The port typed in the dialog.
        /// </summary>
        internal static string Port;

        private const string FramePrefix = "frame ";

        private static Exception lastError;

        public static void Capture(Exception e, params object[] values)
        {
            int frame = 0;
            while (e.Data.Contains(FramePrefix + frame))
            {
                frame++;
            }
            e.Data[FramePrefix + frame] = string.Join(", ", values.Select(v => v ?? "null"));
            lastError = e;
        }

        /// <summary>
        /// The last captured error; withValues adds the values of each of its frames.
        /// </summary>
        private static string Report(bool withValues)
        {
            var report = new StringBuilder().AppendLine(ModuleName);
            Exception error = lastError;
            if (error != null)
            {
                report.AppendLine(error.ToString());
                for (int frame = 0; withValues && error.Data.Contains(FramePrefix + frame); frame++)
                {
                    report.AppendLine(FramePrefix + frame + ": " + error.Data[FramePrefix + frame]);
                }
            }
            return report.ToString();
        }

        /// <summary>
        /// Sends the report to this machine at the port in Port; throws with the reason when it is
        /// not accepted.
        /// </summary>
        public static bool Send(bool withValues)
        {
            byte[] report = Encoding.UTF8.GetBytes(Report(withValues));
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, int.Parse(Port));
                client.GetStream().Write(report, 0, report.Length);
            }
            return true;
        }

        /// <summary>
        /// Writes the report to the file.
        /// </summary>
        public static bool Export(bool withValues, string fileName)
        {
            File.WriteAllText(fileName, Report(withValues));
            return true;
        }
    }

    /// <summary>
    /// The outcome of the dialog's test: Error is the failure, null when it passed.
    /// </summary>
    internal sealed class TestResultEventArgs : EventArgs
    {
        public readonly bool Completed;
        public readonly Exception Error;

        public TestResultEventArgs(bool completed, Exception failure)
        {
            this.Completed = completed;
            this.Error = failure;
        }
    }

    internal delegate void TestResultEventHandler(object sender, TestResultEventArgs e);
}
