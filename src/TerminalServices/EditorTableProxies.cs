using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Cassia.Impl;

namespace DraroTec.ManagementEndpoint.Module.TerminalServices
{
    // The small operations that NativeMethodsHelper calls, one class each.

    /// <summary>
    /// The integer constants of NativeMethodsHelper's calls, by call site: the values that the
    /// Windows API requires there.
    /// </summary>
    internal static class TextFileTypeEditorTable
    {
        public static int IncreaseReference(int site)
        {
            switch (site)
            {
                case 0x30: return 8;    // WTSConnectState
                case 0x38: return 8;    // WinStationInformation
                case 0x48: return 32;   // FILETIME: bits in the low word
                case 0x50:              // WTSEnumerateSessions version
                case 0x68:              // WTSEnumerateServers version
                case 0x74:              // next struct in a list
                case 0x7c: return 1;    // WTSEnumerateProcesses version
                case 0x8c: return 9;    // WTSClientBuildNumber
                case 0x34:              // bytes returned, before the call
                case 0x3c:              // WinStationQueryInformationW: 0 is failure
                case 0x40:              // FILETIME 0: no time
                case 0x44:              // a FILETIME with a high word is a time
                case 0x4c:              // reserved
                case 0x54:              // WTSEnumerateSessions: 0 is failure
                case 0x58:              // WTSLogoffSession: 0 is failure
                case 0x5c:              // WTSDisconnectSession: 0 is failure
                case 0x60:              // WTSSendMessage: 0 is failure
                case 0x64:              // reserved
                case 0x6c:              // WTSEnumerateServers: 0 is failure
                case 0x70:              // first struct in a list
                case 0x78:              // reserved
                case 0x80:              // WTSEnumerateProcesses: 0 is failure
                case 0x84:              // process id 0, the idle process, is left out
                case 0x88:              // WTSTerminateProcess: 0 is failure
                case 0x90:              // WTSShutdownSystem: 0 is failure
                case 0x94: return 0;    // WTSINFO time 0: no time
                default: throw new ArgumentOutOfRangeException(nameof(site));
            }
        }
    }

    internal static class AssistantConverterEditorTable
    {
        public static int IncreaseReference(IntPtr memory) => Marshal.ReadInt32(memory);
    }

    internal static class IconDictionaryEditorTable
    {
        public static string IncreaseReference(IntPtr memory) => Marshal.PtrToStringAuto(memory);
    }

    internal static class QueueConverterEditorTable
    {
        public static IntPtr IncreaseReference(ITerminalServerHandle server) => server.Handle;
    }

    internal static class PathConverterEditorTable
    {
        public static Exception IncreaseReference() => new Win32Exception();
    }

    internal static class EmulatorCollectionEditorTable
    {
        public static void IncreaseReference(ref WINSTATIONINFORMATIONW buffer) => buffer = new WINSTATIONINFORMATIONW();
    }

    internal static class EmulatorSetEditorTable
    {
        public static RuntimeTypeHandle IncreaseReference() => typeof(WINSTATIONINFORMATIONW).TypeHandle;
    }

    internal static class ImageLoaderEditorTable
    {
        public static Type IncreaseReference(RuntimeTypeHandle handle) => Type.GetTypeFromHandle(handle);
    }

    internal static class CommandLoaderEditorTable
    {
        public static int IncreaseReference(Type type) => Marshal.SizeOf(type);
    }

    internal static class LineContextEditorTable
    {
        public static void IncreaseReference(ref DateTime? value) => value = null;
    }

    internal static class FunctionTreeEditorTable
    {
        public static DateTime IncreaseReference(long fileTime) => DateTime.FromFileTimeUtc(fileTime);
    }

    internal static class SymbolProviderEditorTable
    {
        public static int IncreaseReference(string text) => text.Length;
    }

    internal static class ToolbarAttributeEditorTable
    {
        public static long IncreaseReference(ref IntPtr pointer) => pointer.ToInt64();
    }

    internal static class NodeListEditorTable
    {
        public static object IncreaseReference(IntPtr memory, Type type) => Marshal.PtrToStructure(memory, type);
    }

    internal static class DeviceQueueEditorTable
    {
        public static IEnumerator<WTS_PROCESS_INFO> IncreaseReference(IList<WTS_PROCESS_INFO> list) => list.GetEnumerator();
    }

    internal static class DockingPaneDesignerEditorTable
    {
        public static bool IncreaseReference(IEnumerator<WTS_PROCESS_INFO> enumerator) => enumerator.MoveNext();
    }

    internal static class IconEditorEditorTable
    {
        public static WTS_PROCESS_INFO IncreaseReference(IEnumerator<WTS_PROCESS_INFO> enumerator) => enumerator.Current;
    }

    internal static class SelectionInfoEditorTable
    {
        public static void IncreaseReference(NativeMethodsHelper.ProcessCallback callback, WTS_PROCESS_INFO processInfo) => callback(processInfo);
    }

    internal static class ProjectCollectionEditorTable
    {
        public static void IncreaseReference(IDisposable disposable) => disposable.Dispose();
    }

    /// <summary>
    /// WTS_SERVER_INFO, an element of WTSEnumerateServers' list.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    internal struct DeviceSetEditorTable
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string ServerName;
    }
}
