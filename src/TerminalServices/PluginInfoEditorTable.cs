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
            ConnectionState state = default(ConnectionState);
            try
            {
                // factory is always null at this point, so the ?? always builds the lambda.
                factory = factory ?? ((mem, count) => (ConnectionState) Marshal.ReadInt32(mem));
                state = QuerySessionInformation<ConnectionState>(server, sessionId, (WTS_INFO_CLASS) TextFileTypeEditorTable.IncreaseReference(0x30), factory);
                return state;
            }
            catch (Exception e)
            {
                ErrorReport.Capture(e, server, sessionId, factory, state);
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
            int bytesReturned = default(int);
            IntPtr buffer = default(IntPtr);
            bool succeeded = default(bool);
            T result = default(T);
            try
            {
                // buffer and bytesReturned are filled by this call; when succeeded is false the
                // buffer is never read or freed here.
                succeeded = WtsNativeMethods.WTSQuerySessionInformation(server.Handle, sessionId, infoClass, out buffer, out bytesReturned);
                if (succeeded)
                {
                    try
                    {
                        result = converter(buffer, bytesReturned);
                        return result;
                    }
                    finally
                    {
                        // Runs even when the converter throws, so the buffer is released on every
                        // path after a successful call.
                        WtsNativeMethods.WTSFreeMemory(buffer);
                    }
                }
                // Reached only when the call above reported failure.
                throw new Win32Exception();
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, infoClass, converter, bytesReturned, buffer, succeeded, result);
                throw;
            }
        }

        /// <summary>
        /// String variant of the generic reader; the byte count passed to the converter is not
        /// used.
        /// </summary>
        public static string QuerySessionInformationForString(ITerminalServerHandle server, int sessionId, WTS_INFO_CLASS infoClass)
        {
            BufferConverter<string> converter = null;
            string text = default(string);
            try
            {
                converter = converter ?? ((mem, count) => Marshal.PtrToStringAuto(mem));
                text = QuerySessionInformation<string>(server, sessionId, infoClass, converter);
                return text;
            }
            catch (Exception e)
            {
                ErrorReport.Capture(e, server, sessionId, infoClass, converter, text);
                throw;
            }
        }

        /// <summary>
        /// Fills a WINSTATIONINFORMATIONW passed by ref; its size goes in as the byte count
        /// of its marshaled size.
        /// </summary>
        public static WINSTATIONINFORMATIONW GetWinStationInformation(ITerminalServerHandle server, int sessionId)
        {
            int returnedLength = default(int);
            WINSTATIONINFORMATIONW buffer = default(WINSTATIONINFORMATIONW);
            bool succeeded = default(bool);
            WINSTATIONINFORMATIONW information = default(WINSTATIONINFORMATIONW);
            try
            {
                returnedLength = TextFileTypeEditorTable.IncreaseReference(0x34);
                buffer = new WINSTATIONINFORMATIONW();
                // The comparison is unsigned, so a result that would be negative as an int counts
                // as larger than the threshold.
                succeeded = ((uint) WtsNativeMethods.WinStationQueryInformationW(server.Handle, sessionId, TextFileTypeEditorTable.IncreaseReference(0x38), ref buffer, Marshal.SizeOf(typeof(WINSTATIONINFORMATIONW)), ref returnedLength)) > (uint) TextFileTypeEditorTable.IncreaseReference(0x3c);
                if (succeeded)
                {
                    information = buffer;
                }
                else
                {
                    throw new Win32Exception();
                }
                return information;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, returnedLength, buffer, succeeded, information);
                throw;
            }
        }

        /// <summary>
        /// Converts a FILETIME to DateTime?, giving null for the values singled out by noTime.
        /// </summary>
        public static DateTime? FileTimeToDateTime(System.Runtime.InteropServices.ComTypes.FILETIME fileTime)
        {
            long ticks = default(long);
            bool noTime = default(bool);
            DateTime? nullTime = default(DateTime?);
            DateTime? result = default(DateTime?);
            try
            {
                // With a nonzero high word, noTime depends only on a constant; otherwise it depends
                // on whether the low word equals a second constant.
                noTime = (fileTime.dwHighDateTime != 0) ? (TextFileTypeEditorTable.IncreaseReference(0x44) != 0) : (fileTime.dwLowDateTime == TextFileTypeEditorTable.IncreaseReference(0x40));
                if (noTime)
                {
                    nullTime = null;
                    result = nullTime;
                }
                else
                {
                    // The low word goes through uint before widening, so a value with its top bit
                    // set is not sign-extended: -1 becomes 4294967295, not -1.
                    ticks = (((long) fileTime.dwHighDateTime) << TextFileTypeEditorTable.IncreaseReference(0x48)) + (long) (uint) fileTime.dwLowDateTime;
                    result = new DateTime?(DateTime.FromFileTimeUtc(ticks));
                }
                return result;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, fileTime, ticks, noTime, nullTime, result);
                throw;
            }
        }

        /// <summary>
        /// Lists sessions for the server handle; the native buffer is always released after it is
        /// read.
        /// </summary>
        public static IList<WTS_SESSION_INFO> GetSessionInfos(ITerminalServerHandle server)
        {
            IntPtr buffer = default(IntPtr);
            int count = default(int);
            bool failed = default(bool);
            IList<WTS_SESSION_INFO> sessions = default(IList<WTS_SESSION_INFO>);
            try
            {
                // A failed call leaves no buffer to read or free.
                failed = WtsNativeMethods.WTSEnumerateSessions(server.Handle, TextFileTypeEditorTable.IncreaseReference(0x4c), TextFileTypeEditorTable.IncreaseReference(80), out buffer, out count) == TextFileTypeEditorTable.IncreaseReference(0x54);
                if (failed)
                {
                    throw new Win32Exception();
                }
                try
                {
                    sessions = PtrToStructureList<WTS_SESSION_INFO>(buffer, count);
                }
                finally
                {
                    // Runs whether or not reading the elements succeeds.
                    WtsNativeMethods.WTSFreeMemory(buffer);
                }
                return sessions;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, buffer, count, failed, sessions);
                throw;
            }
        }

        public static void LogoffSession(ITerminalServerHandle server, int sessionId, bool wait)
        {
            bool failed = default(bool);
            try
            {
                failed = WtsNativeMethods.WTSLogoffSession(server.Handle, sessionId, wait) == TextFileTypeEditorTable.IncreaseReference(0x58);
                if (failed)
                {
                    throw new Win32Exception();
                }
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, wait, failed);
                throw;
            }
        }

        public static void DisconnectSession(ITerminalServerHandle server, int sessionId, bool wait)
        {
            bool failed = default(bool);
            try
            {
                failed = WtsNativeMethods.WTSDisconnectSession(server.Handle, sessionId, wait) == TextFileTypeEditorTable.IncreaseReference(0x5c);
                if (failed)
                {
                    throw new Win32Exception();
                }
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, wait, failed);
                throw;
            }
        }

        /// <summary>
        /// Null title or text is replaced by an empty string before lengths are taken, so the call
        /// never receives null.
        /// </summary>
        public static RemoteMessageBoxResult SendMessage(ITerminalServerHandle server, int sessionId, string title, string message, int style, int timeout, bool wait)
        {
            RemoteMessageBoxResult response = default(RemoteMessageBoxResult);
            bool failed = default(bool);
            RemoteMessageBoxResult result = default(RemoteMessageBoxResult);
            try
            {
                title = title ?? string.Empty;
                message = message ?? string.Empty;
                // Lengths are passed in bytes: a length of 5 with a
                // char size of 2 gives 10.
                failed = WtsNativeMethods.WTSSendMessage(server.Handle, sessionId, title, title.Length * Marshal.SystemDefaultCharSize, message, message.Length * Marshal.SystemDefaultCharSize, style, timeout, out response, wait) == TextFileTypeEditorTable.IncreaseReference(0x60);
                if (failed)
                {
                    throw new Win32Exception();
                }
                result = response;
                return result;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, title, message, style, timeout, wait, response, failed, result);
                throw;
            }
        }

        /// <summary>
        /// Same pattern as the session list, but keyed by a string and returning
        /// WTS_SERVER_INFO elements.
        /// </summary>
        public static IList<WTS_SERVER_INFO> EnumerateServers(string domainName)
        {
            IntPtr buffer = default(IntPtr);
            int count = default(int);
            bool failed = default(bool);
            IList<WTS_SERVER_INFO> servers = default(IList<WTS_SERVER_INFO>);
            try
            {
                failed = WtsNativeMethods.WTSEnumerateServers(domainName, TextFileTypeEditorTable.IncreaseReference(100), TextFileTypeEditorTable.IncreaseReference(0x68), out buffer, out count) == TextFileTypeEditorTable.IncreaseReference(0x6c);
                if (failed)
                {
                    throw new Win32Exception();
                }
                try
                {
                    servers = PtrToStructureList<WTS_SERVER_INFO>(buffer, count);
                }
                finally
                {
                    WtsNativeMethods.WTSFreeMemory(buffer);
                }
                return servers;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, domainName, buffer, count, failed, servers);
                throw;
            }
        }

        /// <summary>
        /// Reads count consecutive structs starting at pointer; the stride is the marshaled size
        /// of T.
        /// </summary>
        private static IList<T> PtrToStructureList<T>(IntPtr pointer, int count) where T : struct
        {
            List<T> list = default(List<T>);
            long address = default(long);
            int size = default(int);
            int index = default(int);
            T item = default(T);
            bool more = default(bool);
            IList<T> result = default(IList<T>);
            try
            {
                list = new List<T>();
                // The address is held as a long so it can be advanced byte by byte on both 32-bit
                // and 64-bit processes.
                address = pointer.ToInt64();
                size = Marshal.SizeOf(typeof(T));
                index = TextFileTypeEditorTable.IncreaseReference(0x70);
                while ((more = index < count))
                {
                    item = (T) Marshal.PtrToStructure(new IntPtr(address), typeof(T));
                    list.Add(item);
                    // With a 12-byte struct, elements are read at pointer, pointer+12, pointer+24 and so on.
                    address += size;
                    index += TextFileTypeEditorTable.IncreaseReference(0x74);
                }
                result = list;
                return result;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, pointer, count, list, address, size, index, item, more, result);
                throw;
            }
        }

        /// <summary>
        /// Enumerates processes and invokes callback only for those whose ProcessId,
        /// compared as unsigned, exceeds a constant.
        /// </summary>
        public static void ForEachProcessInfo(ITerminalServerHandle server, ProcessCallback callback)
        {
            IntPtr buffer = default(IntPtr);
            int count = default(int);
            bool failed = default(bool);
            IList<WTS_PROCESS_INFO> processes = default(IList<WTS_PROCESS_INFO>);
            IEnumerator<WTS_PROCESS_INFO> enumerator = default(IEnumerator<WTS_PROCESS_INFO>);
            WTS_PROCESS_INFO processInfo = default(WTS_PROCESS_INFO);
            bool included = default(bool);
            try
            {
                failed = WtsNativeMethods.WTSEnumerateProcesses(server.Handle, TextFileTypeEditorTable.IncreaseReference(120), TextFileTypeEditorTable.IncreaseReference(0x7c), out buffer, out count) == TextFileTypeEditorTable.IncreaseReference(0x80);
                if (failed)
                {
                    throw new Win32Exception();
                }
                try
                {
                    processes = PtrToStructureList<WTS_PROCESS_INFO>(buffer, count);
                    enumerator = processes.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            processInfo = enumerator.Current;
                            included = ((uint) processInfo.ProcessId) > (uint) TextFileTypeEditorTable.IncreaseReference(0x84);
                            if (included)
                            {
                                callback(processInfo);
                            }
                        }
                    }
                    finally
                    {
                        // The inner finally runs first, so the enumerator is released before the
                        // native buffer.
                        if (enumerator != null) enumerator.Dispose();
                    }
                }
                finally
                {
                    WtsNativeMethods.WTSFreeMemory(buffer);
                }
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, callback, buffer, count, failed, processes, enumerator, processInfo, included);
                throw;
            }
        }

        public static void TerminateProcess(ITerminalServerHandle server, int processId, int exitCode)
        {
            bool failed = default(bool);
            try
            {
                failed = WtsNativeMethods.WTSTerminateProcess(server.Handle, processId, exitCode) == TextFileTypeEditorTable.IncreaseReference(0x88);
                if (failed)
                {
                    throw new Win32Exception();
                }
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, processId, exitCode, failed);
                throw;
            }
        }

        public static int GetClientBuildNumber(ITerminalServerHandle server, int sessionId)
        {
            BufferConverter<int> converter = null;
            int buildNumber = default(int);
            try
            {
                converter = converter ?? ((mem, count) => Marshal.ReadInt32(mem));
                buildNumber = QuerySessionInformation<int>(server, sessionId, (WTS_INFO_CLASS) TextFileTypeEditorTable.IncreaseReference(0x8c), converter);
                return buildNumber;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, sessionId, converter, buildNumber);
                throw;
            }
        }

        public static void ShutdownSystem(ITerminalServerHandle server, int shutdownFlag)
        {
            bool failed = default(bool);
            try
            {
                failed = WtsNativeMethods.WTSShutdownSystem(server.Handle, shutdownFlag) == TextFileTypeEditorTable.IncreaseReference(0x90);
                if (failed)
                {
                    throw new Win32Exception();
                }
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, server, shutdownFlag, failed);
                throw;
            }
        }

        /// <summary>
        /// Converts a raw long to DateTime?; a value equal to the constant gives null instead of a
        /// date.
        /// </summary>
        public static DateTime? FileTimeToDateTime(long fileTime)
        {
            bool noTime = default(bool);
            DateTime? nullTime = default(DateTime?);
            DateTime? result = default(DateTime?);
            try
            {
                noTime = fileTime == TextFileTypeEditorTable.IncreaseReference(0x94);
                if (noTime)
                {
                    nullTime = null;
                    result = nullTime;
                }
                else
                {
                    result = new DateTime?(DateTime.FromFileTimeUtc(fileTime));
                }
                return result;
            }
            catch (Exception exception)
            {
                ErrorReport.Capture(exception, fileTime, noTime, nullTime, result);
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
