using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Cassia;
using Cassia.Impl;
using DomainEventArgsEditorTable = Cassia.Impl.WINSTATIONINFORMATIONW;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    /// <summary>
    /// Static wrappers over calls made through DeploymentEditorTable. Every catch passes the
    /// arguments and locals to AssistantOptionsEditorTable and then rethrows with throw;, so the
    /// original exception and its stack trace reach the caller.
    /// </summary>
    internal static class PluginInfoEditorTable
    {
        /// <summary>
        /// Reads a ConnectionState for session previousGenerator through the generic reader below,
        /// with a converter that reads only from the start of the buffer and ignores the byte
        /// count.
        /// </summary>
        public static ConnectionState IncreaseReference(ITerminalServerHandle reason, int previousGenerator)
        {
            NetworkCollectionEditorTable<ConnectionState> factory = null;
            ConnectionState reference = default(ConnectionState);
            try
            {
                // factory is always null at this point, so the ?? always builds the lambda.
                factory = factory ?? ((mem, count) => (ConnectionState) AssistantConverterEditorTable.IncreaseReference(mem));
                reference = IncreaseReference<ConnectionState>(reason, previousGenerator, (WTS_INFO_CLASS) TextFileTypeEditorTable.IncreaseReference(0x30), factory);
                return reference;
            }
            catch (Exception e)
            {
                AssistantOptionsEditorTable.Reduce(e, reason, previousGenerator, factory, reference);
                throw;
            }
        }

        /// <summary>
        /// On success the returned buffer goes to container and is then released. On failure it
        /// throws whatever PathConverterEditorTable returns. The converter must copy what it needs,
        /// because the buffer is freed as soon as it returns.
        /// </summary>
        private static reason IncreaseReference<reason>(ITerminalServerHandle e, int previousGenerator, WTS_INFO_CLASS childAddress, NetworkCollectionEditorTable<reason> container)
        {
            int reference = default(int);
            IntPtr oldAddr = default(IntPtr);
            bool flag = default(bool);
            reason local = default(reason);
            try
            {
                // oldAddr and reference are filled by this call; when flag is false the buffer is
                // never read or freed here.
                flag = DeploymentEditorTable.IncreaseReference(QueueConverterEditorTable.IncreaseReference(e), previousGenerator, childAddress, out oldAddr, out reference);
                if (flag)
                {
                    try
                    {
                        local = container(oldAddr, reference);
                        return local;
                    }
                    finally
                    {
                        // Runs even when the converter throws, so the buffer is released on every
                        // path after a successful call.
                        DeploymentEditorTable.IncreaseReference(oldAddr);
                    }
                }
                // Reached only when the call above reported failure.
                throw PathConverterEditorTable.IncreaseReference();
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.BatchBuildTemplate(exception, e, previousGenerator, childAddress, container, reference, oldAddr, flag, local);
                throw;
            }
        }

        /// <summary>
        /// String variant of the generic reader; the byte count passed to the converter is not
        /// used.
        /// </summary>
        public static string IncreaseReference(ITerminalServerHandle reason, int previousGenerator, WTS_INFO_CLASS childAddress)
        {
            NetworkCollectionEditorTable<string> local = null;
            string local2 = default(string);
            try
            {
                local = local ?? ((mem, count) => IconDictionaryEditorTable.IncreaseReference(mem));
                local2 = IncreaseReference<string>(reason, previousGenerator, childAddress, local);
                return local2;
            }
            catch (Exception e)
            {
                AssistantOptionsEditorTable.FormatDirectory(e, reason, previousGenerator, childAddress, local, local2);
                throw;
            }
        }

        /// <summary>
        /// Fills a DomainEventArgsEditorTable passed by ref; its size goes in as the byte count
        /// taken from EmulatorSetEditorTable.
        /// </summary>
        public static DomainEventArgsEditorTable ec(ITerminalServerHandle reason, int previousGenerator)
        {
            int reference = default(int);
            DomainEventArgsEditorTable local = default(DomainEventArgsEditorTable);
            bool flag = default(bool);
            DomainEventArgsEditorTable local2 = default(DomainEventArgsEditorTable);
            try
            {
                reference = TextFileTypeEditorTable.IncreaseReference(0x34);
                EmulatorCollectionEditorTable.IncreaseReference(ref local);
                // The comparison is unsigned, so a result that would be negative as an int counts
                // as larger than the threshold.
                flag = ((uint) DeploymentEditorTable.IncreaseReference(QueueConverterEditorTable.IncreaseReference(reason), previousGenerator, TextFileTypeEditorTable.IncreaseReference(0x38), ref local, CommandLoaderEditorTable.IncreaseReference(ImageLoaderEditorTable.IncreaseReference(EmulatorSetEditorTable.IncreaseReference())), ref reference)) > (uint) TextFileTypeEditorTable.IncreaseReference(0x3c);
                if (flag)
                {
                    local2 = local;
                }
                else
                {
                    throw PathConverterEditorTable.IncreaseReference();
                }
                return local2;
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.InsertPage(exception, reason, previousGenerator, reference, local, flag, local2);
                throw;
            }
        }

        /// <summary>
        /// Converts a FILETIME to DateTime?, giving null for the values singled out by flag.
        /// </summary>
        public static DateTime? IncreaseReference(System.Runtime.InteropServices.ComTypes.FILETIME reason)
        {
            long left = default(long);
            bool flag = default(bool);
            DateTime? local = default(DateTime?);
            DateTime? local2 = default(DateTime?);
            try
            {
                // With a nonzero high word, flag depends only on a constant; otherwise it depends
                // on whether the low word equals a second constant.
                flag = (reason.dwHighDateTime != 0) ? (TextFileTypeEditorTable.IncreaseReference(0x44) != 0) : (reason.dwLowDateTime == TextFileTypeEditorTable.IncreaseReference(0x40));
                if (flag)
                {
                    LineContextEditorTable.IncreaseReference(ref local);
                    local2 = local;
                }
                else
                {
                    // The low word goes through uint before widening, so a value with its top bit
                    // set is not sign-extended: -1 becomes 4294967295, not -1.
                    left = (((long) reason.dwHighDateTime) << TextFileTypeEditorTable.IncreaseReference(0x48)) + (long) (uint) reason.dwLowDateTime;
                    local2 = new DateTime?(FunctionTreeEditorTable.IncreaseReference(left));
                }
                return local2;
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.FormatDirectory(exception, reason, left, flag, local, local2);
                throw;
            }
        }

        /// <summary>
        /// Lists sessions for the server handle; the native buffer is always released after it is
        /// read.
        /// </summary>
        public static IList<WTS_SESSION_INFO> IncreaseReference(ITerminalServerHandle reason)
        {
            IntPtr local = default(IntPtr);
            int reference = default(int);
            bool flag = default(bool);
            IList<WTS_SESSION_INFO> local2 = default(IList<WTS_SESSION_INFO>);
            try
            {
                // flag true means the call failed, and no buffer is read or freed in that case.
                flag = (DeploymentEditorTable.IncreaseReference(QueueConverterEditorTable.IncreaseReference(reason), TextFileTypeEditorTable.IncreaseReference(0x4c), TextFileTypeEditorTable.IncreaseReference(80), out local, out reference) == TextFileTypeEditorTable.IncreaseReference(0x54)) ? true : false;
                if (flag)
                {
                    throw PathConverterEditorTable.IncreaseReference();
                }
                try
                {
                    local2 = IncreaseReference<WTS_SESSION_INFO>(local, reference);
                }
                finally
                {
                    // Runs whether or not reading the elements succeeds.
                    DeploymentEditorTable.IncreaseReference(local);
                }
                return local2;
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.FormatDirectory(exception, reason, local, reference, flag, local2);
                throw;
            }
        }

        public static void IncreaseReference(ITerminalServerHandle reason, int previousGenerator, bool childAddress)
        {
            bool flag = default(bool);
            try
            {
                flag = (DeploymentEditorTable.IncreaseReference(QueueConverterEditorTable.IncreaseReference(reason), previousGenerator, childAddress) == TextFileTypeEditorTable.IncreaseReference(0x58)) ? true : false;
                if (flag)
                {
                    throw PathConverterEditorTable.IncreaseReference();
                }
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.Reduce(exception, reason, previousGenerator, childAddress, flag);
                throw;
            }
        }

        public static void ListSymbol(ITerminalServerHandle reason, int previousGenerator, bool childAddress)
        {
            bool flag = default(bool);
            try
            {
                flag = (DeploymentEditorTable.ListSymbol(QueueConverterEditorTable.IncreaseReference(reason), previousGenerator, childAddress) == TextFileTypeEditorTable.IncreaseReference(0x5c)) ? true : false;
                if (flag)
                {
                    throw PathConverterEditorTable.IncreaseReference();
                }
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.Reduce(exception, reason, previousGenerator, childAddress, flag);
                throw;
            }
        }

        /// <summary>
        /// Null title or text is replaced by an empty string before lengths are taken, so the call
        /// never receives null.
        /// </summary>
        public static RemoteMessageBoxResult IncreaseReference(ITerminalServerHandle reason, int previousGenerator, string childAddress, string container, int parentFilter, int outputHandle, bool nameID)
        {
            RemoteMessageBoxResult local = default(RemoteMessageBoxResult);
            bool flag = default(bool);
            RemoteMessageBoxResult local2 = default(RemoteMessageBoxResult);
            try
            {
                string local3 = childAddress;
                if (childAddress == null)
                {
                    local3 = String.Empty;
                }
                childAddress = local3;
                container = container ?? string.Empty;
                // Lengths are passed in bytes: a count of 5 from SymbolProviderEditorTable with a
                // char size of 2 gives 10.
                flag = (DeploymentEditorTable.IncreaseReference(QueueConverterEditorTable.IncreaseReference(reason), previousGenerator, childAddress, SymbolProviderEditorTable.IncreaseReference(childAddress) * Marshal.SystemDefaultCharSize, container, SymbolProviderEditorTable.IncreaseReference(container) * Marshal.SystemDefaultCharSize, parentFilter, outputHandle, out local, nameID) == TextFileTypeEditorTable.IncreaseReference(0x60)) ? true : false;
                if (flag)
                {
                    throw PathConverterEditorTable.IncreaseReference();
                }
                local2 = local;
                return local2;
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.FreeNetwork(exception, reason, previousGenerator, childAddress, container, parentFilter, outputHandle, nameID, local, flag, local2);
                throw;
            }
        }

        /// <summary>
        /// Same pattern as the session list, but keyed by a string and returning
        /// DeviceSetEditorTable elements.
        /// </summary>
        public static IList<DeviceSetEditorTable> IncreaseReference(string reason)
        {
            IntPtr local = default(IntPtr);
            int reference = default(int);
            bool flag = default(bool);
            IList<DeviceSetEditorTable> local2 = default(IList<DeviceSetEditorTable>);
            try
            {
                flag = (DeploymentEditorTable.IncreaseReference(reason, TextFileTypeEditorTable.IncreaseReference(100), TextFileTypeEditorTable.IncreaseReference(0x68), out local, out reference) == TextFileTypeEditorTable.IncreaseReference(0x6c)) ? true : false;
                if (flag)
                {
                    throw PathConverterEditorTable.IncreaseReference();
                }
                try
                {
                    local2 = IncreaseReference<DeviceSetEditorTable>(local, reference);
                }
                finally
                {
                    DeploymentEditorTable.IncreaseReference(local);
                }
                return local2;
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.FormatDirectory(exception, reason, local, reference, flag, local2);
                throw;
            }
        }

        /// <summary>
        /// Reads previousGenerator consecutive structs starting at e; the stride is the marshaled
        /// size of reason.
        /// </summary>
        private static IList<reason> IncreaseReference<reason>(IntPtr e, int previousGenerator) where reason : struct
        {
            List<reason> local = default(List<reason>);
            long number = default(long);
            int reference = default(int);
            int local2 = default(int);
            reason local3 = default(reason);
            bool local4 = default(bool);
            IList<reason> local5 = default(IList<reason>);
            try
            {
                local = new List<reason>();
                // The address is held as a long so it can be advanced byte by byte on both 32-bit
                // and 64-bit processes.
                number = ToolbarAttributeEditorTable.IncreaseReference(ref e);
                reference = CommandLoaderEditorTable.IncreaseReference(ImageLoaderEditorTable.IncreaseReference(typeof(reason).TypeHandle));
                local2 = TextFileTypeEditorTable.IncreaseReference(0x70);
                while ((local4 = local2 < previousGenerator))
                {
                    local3 = (reason) NodeListEditorTable.IncreaseReference(new IntPtr(number), ImageLoaderEditorTable.IncreaseReference(typeof(reason).TypeHandle));
                    local.Add(local3);
                    // With a 12-byte struct, elements are read at e, e+12, e+24 and so on.
                    number += reference;
                    local2 += TextFileTypeEditorTable.IncreaseReference(0x74);
                }
                local5 = local;
                return local5;
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.QuoteAspect(exception, e, previousGenerator, local, number, reference, local2, local3, local4, local5);
                throw;
            }
        }

        /// <summary>
        /// Enumerates processes and invokes previousGenerator only for those whose ProcessId,
        /// compared as unsigned, exceeds a constant.
        /// </summary>
        public static void IncreaseReference(ITerminalServerHandle reason, DockingPaneListEditorTable previousGenerator)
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
                flag = (DeploymentEditorTable.ListSymbol(QueueConverterEditorTable.IncreaseReference(reason), TextFileTypeEditorTable.IncreaseReference(120), TextFileTypeEditorTable.IncreaseReference(0x7c), out local, out reference) == TextFileTypeEditorTable.IncreaseReference(0x80)) ? true : false;
                if (flag)
                {
                    throw PathConverterEditorTable.IncreaseReference();
                }
                try
                {
                    local2 = IncreaseReference<WTS_PROCESS_INFO>(local, reference);
                    local3 = DeviceQueueEditorTable.IncreaseReference(local2);
                    try
                    {
                        while (DockingPaneDesignerEditorTable.IncreaseReference(local3))
                        {
                            local4 = IconEditorEditorTable.IncreaseReference(local3);
                            flag2 = (((uint) local4.ProcessId) > (uint) TextFileTypeEditorTable.IncreaseReference(0x84)) ? true : false;
                            if (flag2)
                            {
                                SelectionInfoEditorTable.IncreaseReference(previousGenerator, local4);
                            }
                        }
                    }
                    finally
                    {
                        // The inner finally runs first, so the enumerator is released before the
                        // native buffer.
                        if (local3 != null) ProjectCollectionEditorTable.IncreaseReference(local3);
                    }
                }
                finally
                {
                    DeploymentEditorTable.IncreaseReference(local);
                }
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.QuoteAspect(exception, reason, previousGenerator, local, reference, flag, local2, local3, local4, flag2);
                throw;
            }
        }

        public static void IncreaseReference(ITerminalServerHandle reason, int previousGenerator, int childAddress)
        {
            bool flag = default(bool);
            try
            {
                flag = (DeploymentEditorTable.IncreaseReference(QueueConverterEditorTable.IncreaseReference(reason), previousGenerator, childAddress) == TextFileTypeEditorTable.IncreaseReference(0x88)) ? true : false;
                if (flag)
                {
                    throw PathConverterEditorTable.IncreaseReference();
                }
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.Reduce(exception, reason, previousGenerator, childAddress, flag);
                throw;
            }
        }

        public static int ed(ITerminalServerHandle reason, int previousGenerator)
        {
            NetworkCollectionEditorTable<int> local = null;
            int local2 = default(int);
            try
            {
                local = local ?? ((mem, count) => AssistantConverterEditorTable.IncreaseReference(mem));
                local2 = IncreaseReference<int>(reason, previousGenerator, (WTS_INFO_CLASS) TextFileTypeEditorTable.IncreaseReference(0x8c), local);
                return local2;
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.Reduce(exception, reason, previousGenerator, local, local2);
                throw;
            }
        }

        public static void ee(ITerminalServerHandle reason, int previousGenerator)
        {
            bool flag = default(bool);
            try
            {
                flag = (DeploymentEditorTable.IncreaseReference(QueueConverterEditorTable.IncreaseReference(reason), previousGenerator) == TextFileTypeEditorTable.IncreaseReference(0x90)) ? true : false;
                if (flag)
                {
                    throw PathConverterEditorTable.IncreaseReference();
                }
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.ListSymbol(exception, reason, previousGenerator, flag);
                throw;
            }
        }

        /// <summary>
        /// Converts a raw long to DateTime?; a value equal to the constant gives null instead of a
        /// date.
        /// </summary>
        public static DateTime? IncreaseReference(long reason)
        {
            bool flag = default(bool);
            DateTime? local = default(DateTime?);
            DateTime? local2 = default(DateTime?);
            try
            {
                flag = reason == TextFileTypeEditorTable.IncreaseReference(0x94);
                if (flag)
                {
                    LineContextEditorTable.IncreaseReference(ref local);
                    local2 = local;
                }
                else
                {
                    local2 = new DateTime?(FunctionTreeEditorTable.IncreaseReference(reason));
                }
                return local2;
            }
            catch (Exception exception)
            {
                AssistantOptionsEditorTable.Reduce(exception, reason, flag, local, local2);
                throw;
            }
        }

        /// <summary>
        /// Reads a struct of session information through the generic reader above.
        /// </summary>
        public static T QuerySessionInformationForStruct<T>(ITerminalServerHandle server, int sessionId, WTS_INFO_CLASS infoClass) where T : struct
        {
            return IncreaseReference<T>(server, sessionId, infoClass, (mem, count) => (T) NodeListEditorTable.IncreaseReference(mem, typeof(T)));
        }

        /// <summary>
        /// Callback invoked once per process that passes the ProcessId check.
        /// </summary>
        public delegate void DockingPaneListEditorTable(WTS_PROCESS_INFO processInfo);
        /// <summary>
        /// Receives the native buffer and its byte count; the pointer is not valid after the
        /// converter returns.
        /// </summary>
        private delegate reason NetworkCollectionEditorTable<reason>(IntPtr mem, int returnedBytes);
    }
}
