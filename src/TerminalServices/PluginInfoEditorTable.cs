using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Cassia;
using Cassia.Impl;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// Static wrappers over calls made through WtsNativeMethods. Every catch passes the
    /// arguments and locals to ErrorReport and then rethrows with throw;, so the
    /// original exception and its stack trace reach the caller.
    /// </summary>
    internal static class NativeMethodsHelper
    {
        /// <summary>
        /// Reads a ConnectionState for session sessionId through the generic reader below,
        /// with a converter that reads only from the start of the buffer and ignores the byte
        /// count.
        /// </summary>
        public static ConnectionState QuerySessionInformationForConnectState(ITerminalServerHandle server, int sessionId)
        {
            BufferConverter<ConnectionState> factory = null;
            ConnectionState reference = default(ConnectionState);
            try
            {
                // factory is always null at this point, so the ?? always builds the lambda.
                factory = factory ?? ((mem, count) => (ConnectionState) Marshal.ReadInt32(mem));
                reference = QuerySessionInformation<ConnectionState>(server, sessionId, (WTS_INFO_CLASS) TextFileTypeEditorTable.IncreaseReference(0x30), factory);
                return reference;
            }
            catch (Exception e)
            {
                ErrorReport.Capture(e, server, sessionId, factory, reference);
                throw;
            }
        }

        /// <summary>
        /// On success the returned buffer goes to converter and is then released. On failure it
        /// throws a Win32Exception of the last error. The converter must copy what it needs,
        /// because the buffer is freed as soon as it returns.
        /// </summary>
        private static T QuerySessionInformation<T>(ITerminalServerHandle server, int sessionId, WTS_INFO_CLASS infoClass, BufferConverter<T> converter)
        {
            int reference = default(int);
            IntPtr oldAddr = default(IntPtr);
            bool flag = default(bool);
            T local = default(T);
            try
            {
                // oldAddr and reference are filled by this call; when flag is false the buffer is
                // never read or freed here.
                flag = WtsNativeMethods.WTSQuerySessionInformation(server.Handle, sessionId, infoClass, out oldAddr, out reference);
                if (flag)
                {
                    try
                    {
                        local = converter(oldAddr, reference);
                        return local;
                    }
                    finally
                    {
                        // Runs even when the converter throws, so the buffer is released on every
                        // path after a successful call.
                        WtsNativeMethods.WTSFreeMemory(oldAddr);
                    }
                }
                // Reached only when the call above reported failure.
                throw new Win32Exception();
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, infoClass, converter, reference, oldAddr, flag, local);
                throw;
            }
        }

        /// <summary>
        /// String variant of the generic reader; the byte count passed to the converter is not
        /// used.
        /// </summary>
        public static string QuerySessionInformationForString(ITerminalServerHandle server, int sessionId, WTS_INFO_CLASS infoClass)
        {
            BufferConverter<string> local = null;
            string local2 = default(string);
            try
            {
                local = local ?? ((mem, count) => Marshal.PtrToStringAuto(mem));
                local2 = QuerySessionInformation<string>(server, sessionId, infoClass, local);
                return local2;
            }
            catch (Exception e)
            {
                ErrorReport.Capture(e, server, sessionId, infoClass, local, local2);
                throw;
            }
        }

        /// <summary>
        /// Fills a WINSTATIONINFORMATIONW passed by ref; its size goes in as the byte count
        /// of its marshaled size.
        /// </summary>
        public static WINSTATIONINFORMATIONW GetWinStationInformation(ITerminalServerHandle server, int sessionId)
        {
            int reference = default(int);
            WINSTATIONINFORMATIONW local = default(WINSTATIONINFORMATIONW);
            bool flag = default(bool);
            WINSTATIONINFORMATIONW local2 = default(WINSTATIONINFORMATIONW);
            try
            {
                reference = TextFileTypeEditorTable.IncreaseReference(0x34);
                local = new WINSTATIONINFORMATIONW();
                // The comparison is unsigned, so a result that would be negative as an int counts
                // as larger than the threshold.
                flag = ((uint) WtsNativeMethods.WinStationQueryInformationW(server.Handle, sessionId, TextFileTypeEditorTable.IncreaseReference(0x38), ref local, Marshal.SizeOf(typeof(WINSTATIONINFORMATIONW)), ref reference)) > (uint) TextFileTypeEditorTable.IncreaseReference(0x3c);
                if (flag)
                {
                    local2 = local;
                }
                else
                {
                    throw new Win32Exception();
                }
                return local2;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, reference, local, flag, local2);
                throw;
            }
        }

        /// <summary>
        /// Converts a FILETIME to DateTime?, giving null for the values singled out by flag.
        /// </summary>
        public static DateTime? FileTimeToDateTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            long left = default(long);
            bool flag = default(bool);
            DateTime? local = default(DateTime?);
            DateTime? local2 = default(DateTime?);
            try
            {
                // With a nonzero high word, flag depends only on a constant; otherwise it depends
                // on whether the low word equals a second constant.
                flag = (fileTime.dwHighDateTime != 0) ? (TextFileTypeEditorTable.IncreaseReference(0x44) != 0) : (fileTime.dwLowDateTime == TextFileTypeEditorTable.IncreaseReference(0x40));
                if (flag)
                {
                    local = null;
                    local2 = local;
                }
                else
                {
                    // The low word goes through uint before widening, so a value with its top bit
                    // set is not sign-extended: -1 becomes 4294967295, not -1.
                    left = (((long) fileTime.dwHighDateTime) << TextFileTypeEditorTable.IncreaseReference(0x48)) + (long) (uint) fileTime.dwLowDateTime;
                    local2 = new DateTime?(DateTime.FromFileTimeUtc(left));
                }
                return local2;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, fileTime, left, flag, local, local2);
                throw;
            }
        }

        /// <summary>
        /// Lists sessions for the server handle; the native buffer is always released after it is
        /// read.
        /// </summary>
        public static IList<WTS_SESSION_INFO> GetSessionInfos(ITerminalServerHandle server)
        {
            IntPtr local = default(IntPtr);
            int reference = default(int);
            bool flag = default(bool);
            IList<WTS_SESSION_INFO> local2 = default(IList<WTS_SESSION_INFO>);
            try
            {
                // flag true means the call failed, and no buffer is read or freed in that case.
                flag = WtsNativeMethods.WTSEnumerateSessions(server.Handle, TextFileTypeEditorTable.IncreaseReference(0x4c), TextFileTypeEditorTable.IncreaseReference(80), out local, out reference) == TextFileTypeEditorTable.IncreaseReference(0x54);
                if (flag)
                {
                    throw new Win32Exception();
                }
                try
                {
                    local2 = PtrToStructureList<WTS_SESSION_INFO>(local, reference);
                }
                finally
                {
                    // Runs whether or not reading the elements succeeds.
                    WtsNativeMethods.WTSFreeMemory(local);
                }
                return local2;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, local, reference, flag, local2);
                throw;
            }
        }

        public static void LogoffSession(ITerminalServerHandle server, int sessionId, bool wait)
        {
            bool flag = default(bool);
            try
            {
                flag = WtsNativeMethods.WTSLogoffSession(server.Handle, sessionId, wait) == TextFileTypeEditorTable.IncreaseReference(0x58);
                if (flag)
                {
                    throw new Win32Exception();
                }
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, wait, flag);
                throw;
            }
        }

        public static void DisconnectSession(ITerminalServerHandle server, int sessionId, bool wait)
        {
            bool flag = default(bool);
            try
            {
                flag = WtsNativeMethods.WTSDisconnectSession(server.Handle, sessionId, wait) == TextFileTypeEditorTable.IncreaseReference(0x5c);
                if (flag)
                {
                    throw new Win32Exception();
                }
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, wait, flag);
                throw;
            }
        }

        /// <summary>
        /// Null title or text is replaced by an empty string before lengths are taken, so the call
        /// never receives null.
        /// </summary>
        public static RemoteMessageBoxResult SendMessage(ITerminalServerHandle server, int sessionId, string title, string message, int style, int timeout, bool wait)
        {
            RemoteMessageBoxResult local = default(RemoteMessageBoxResult);
            bool flag = default(bool);
            RemoteMessageBoxResult local2 = default(RemoteMessageBoxResult);
            try
            {
                title = title ?? string.Empty;
                message = message ?? string.Empty;
                // Lengths are passed in bytes: a length of 5 with a
                // char size of 2 gives 10.
                flag = WtsNativeMethods.WTSSendMessage(server.Handle, sessionId, title, title.Length * Marshal.SystemDefaultCharSize, message, message.Length * Marshal.SystemDefaultCharSize, style, timeout, out local, wait) == TextFileTypeEditorTable.IncreaseReference(0x60);
                if (flag)
                {
                    throw new Win32Exception();
                }
                local2 = local;
                return local2;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, title, message, style, timeout, wait, local, flag, local2);
                throw;
            }
        }

        /// <summary>
        /// Same pattern as the session list, but keyed by a string and returning
        /// WTS_SERVER_INFO elements.
        /// </summary>
        public static IList<WTS_SERVER_INFO> EnumerateServers(string domainName)
        {
            IntPtr local = default(IntPtr);
            int reference = default(int);
            bool flag = default(bool);
            IList<WTS_SERVER_INFO> local2 = default(IList<WTS_SERVER_INFO>);
            try
            {
                flag = WtsNativeMethods.WTSEnumerateServers(domainName, TextFileTypeEditorTable.IncreaseReference(100), TextFileTypeEditorTable.IncreaseReference(0x68), out local, out reference) == TextFileTypeEditorTable.IncreaseReference(0x6c);
                if (flag)
                {
                    throw new Win32Exception();
                }
                try
                {
                    local2 = PtrToStructureList<WTS_SERVER_INFO>(local, reference);
                }
                finally
                {
                    WtsNativeMethods.WTSFreeMemory(local);
                }
                return local2;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, domainName, local, reference, flag, local2);
                throw;
            }
        }

        /// <summary>
        /// Reads count consecutive structs starting at pointer; the stride is the marshaled size
        /// of T.
        /// </summary>
        private static IList<T> PtrToStructureList<T>(IntPtr pointer, int count) where T : struct
        {
            List<T> local = default(List<T>);
            long number = default(long);
            int reference = default(int);
            int local2 = default(int);
            T local3 = default(T);
            bool local4 = default(bool);
            IList<T> local5 = default(IList<T>);
            try
            {
                local = new List<T>();
                // The address is held as a long so it can be advanced byte by byte on both 32-bit
                // and 64-bit processes.
                number = pointer.ToInt64();
                reference = Marshal.SizeOf(typeof(T));
                local2 = TextFileTypeEditorTable.IncreaseReference(0x70);
                while ((local4 = local2 < count))
                {
                    local3 = (T) Marshal.PtrToStructure(new IntPtr(number), typeof(T));
                    local.Add(local3);
                    // With a 12-byte struct, elements are read at pointer, pointer+12, pointer+24 and so on.
                    number += reference;
                    local2 += TextFileTypeEditorTable.IncreaseReference(0x74);
                }
                local5 = local;
                return local5;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, pointer, count, local, number, reference, local2, local3, local4, local5);
                throw;
            }
        }

        /// <summary>
        /// Enumerates processes and invokes callback only for those whose ProcessId,
        /// compared as unsigned, exceeds a constant.
        /// </summary>
        public static void ForEachProcessInfo(ITerminalServerHandle server, ProcessCallback callback)
        {
            IntPtr local = default(IntPtr);
            int reference = default(int);
            bool flag = default(bool);
            IList<WTS_PROCESS_INFO> local2 = default(IList<WTS_PROCESS_INFO>);
            IEnumerator<WTS_PROCESS_INFO> local3 = default(IEnumerator<WTS_PROCESS_INFO>);
            WTS_PROCESS_INFO local4 = default(WTS_PROCESS_INFO);
            bool flag2 = default(bool);
            try
            {
                flag = WtsNativeMethods.WTSEnumerateProcesses(server.Handle, TextFileTypeEditorTable.IncreaseReference(120), TextFileTypeEditorTable.IncreaseReference(0x7c), out local, out reference) == TextFileTypeEditorTable.IncreaseReference(0x80);
                if (flag)
                {
                    throw new Win32Exception();
                }
                try
                {
                    local2 = PtrToStructureList<WTS_PROCESS_INFO>(local, reference);
                    local3 = local2.GetEnumerator();
                    try
                    {
                        while (local3.MoveNext())
                        {
                            local4 = local3.Current;
                            flag2 = ((uint) local4.ProcessId) > (uint) TextFileTypeEditorTable.IncreaseReference(0x84);
                            if (flag2)
                            {
                                callback(local4);
                            }
                        }
                    }
                    finally
                    {
                        // The inner finally runs first, so the enumerator is released before the
                        // native buffer.
                        if (local3 != null) local3.Dispose();
                    }
                }
                finally
                {
                    WtsNativeMethods.WTSFreeMemory(local);
                }
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, callback, local, reference, flag, local2, local3, local4, flag2);
                throw;
            }
        }

        public static void TerminateProcess(ITerminalServerHandle server, int processId, int exitCode)
        {
            bool flag = default(bool);
            try
            {
                flag = WtsNativeMethods.WTSTerminateProcess(server.Handle, processId, exitCode) == TextFileTypeEditorTable.IncreaseReference(0x88);
                if (flag)
                {
                    throw new Win32Exception();
                }
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, processId, exitCode, flag);
                throw;
            }
        }

        public static int GetClientBuildNumber(ITerminalServerHandle server, int sessionId)
        {
            BufferConverter<int> local = null;
            int local2 = default(int);
            try
            {
                local = local ?? ((mem, count) => Marshal.ReadInt32(mem));
                local2 = QuerySessionInformation<int>(server, sessionId, (WTS_INFO_CLASS) TextFileTypeEditorTable.IncreaseReference(0x8c), local);
                return local2;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, local, local2);
                throw;
            }
        }

        public static void ShutdownSystem(ITerminalServerHandle server, int shutdownFlag)
        {
            bool flag = default(bool);
            try
            {
                flag = WtsNativeMethods.WTSShutdownSystem(server.Handle, shutdownFlag) == TextFileTypeEditorTable.IncreaseReference(0x90);
                if (flag)
                {
                    throw new Win32Exception();
                }
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, shutdownFlag, flag);
                throw;
            }
        }

        /// <summary>
        /// Converts a raw long to DateTime?; a value equal to the constant gives null instead of a
        /// date.
        /// </summary>
        public static DateTime? FileTimeToDateTime(long fileTime)
        {
            bool flag = default(bool);
            DateTime? local = default(DateTime?);
            DateTime? local2 = default(DateTime?);
            try
            {
                flag = fileTime == TextFileTypeEditorTable.IncreaseReference(0x94);
                if (flag)
                {
                    local = null;
                    local2 = local;
                }
                else
                {
                    local2 = new DateTime?(DateTime.FromFileTimeUtc(fileTime));
                }
                return local2;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, fileTime, flag, local, local2);
                throw;
            }
        }

        /// <summary>
        /// Reads a struct of session information through the generic reader above.
        /// </summary>
        public static T QuerySessionInformationForStruct<T>(ITerminalServerHandle server, int sessionId, WTS_INFO_CLASS infoClass) where T : struct
        {
            return QuerySessionInformation<T>(server, sessionId, infoClass, (mem, count) => (T) Marshal.PtrToStructure(mem, typeof(T)));
        }

        /// <summary>
        /// Callback invoked once per process that passes the ProcessId check.
        /// </summary>
        public delegate void ProcessCallback(WTS_PROCESS_INFO processInfo);
        /// <summary>
        /// Receives the native buffer and its byte count; the pointer is not valid after the
        /// converter returns.
        /// </summary>
        private delegate T BufferConverter<T>(IntPtr mem, int returnedBytes);
    }
}
