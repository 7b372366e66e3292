using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DraroTec.ManagementEndpoint.Module.Helper
{
    internal static class NativeMethods
    {
        internal enum LogonType
        {
            NewCredentials = 9
        }

        internal enum LogonProvider
        {
            WinNT50 = 3
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool LogonUser(string userName, string domain, string password, LogonType logonType, LogonProvider logonProvider, out SafeAccessTokenHandle token);
    }
}
