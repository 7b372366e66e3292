using System;
using System.Collections.Generic;
using System.ComponentModel;
using DraroTec.ManagementEndpoint.Module.TerminalServices;

namespace Cassia.Impl
{
    /// <summary>
    /// The connection to a terminal server, as the native calls take it.
    /// </summary>
    public interface ITerminalServerHandle
    {
        IntPtr Handle { get; }
    }

    public class TerminalServerHandle : ITerminalServerHandle
    {
        private readonly string _serverName;
        private IntPtr _handle;

        public TerminalServerHandle(string serverName)
        {
            _serverName = serverName;
        }

        public IntPtr Handle
        {
            get { return _handle; }
        }

        public void Open()
        {
            if (_handle != IntPtr.Zero)
            {
                return;
            }
            _handle = WtsNativeMethods.WTSOpenServer(_serverName);
            if (_handle == IntPtr.Zero)
            {
                throw new Win32Exception();
            }
        }

        public void Close()
        {
            if (_handle != IntPtr.Zero)
            {
                WtsNativeMethods.WTSCloseServer(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    public class TerminalServer : ITerminalServer
    {
        private readonly TerminalServerHandle _handle;

        public TerminalServer(TerminalServerHandle handle)
        {
            _handle = handle;
        }

        public ITerminalServerHandle Handle
        {
            get { return _handle; }
        }

        public void Open()
        {
            _handle.Open();
        }

        public ITerminalServicesSession GetSession(int sessionId)
        {
            return new TerminalServicesSession(this, sessionId);
        }

        public IList<ITerminalServicesSession> GetSessions()
        {
            var sessions = new List<ITerminalServicesSession>();
            foreach (WTS_SESSION_INFO sessionInfo in NativeMethodsHelper.GetSessionInfos(_handle))
            {
                sessions.Add(new TerminalServicesSession(this, sessionInfo));
            }
            return sessions;
        }

        public IList<ITerminalServicesProcess> GetProcesses()
        {
            var processes = new List<ITerminalServicesProcess>();
            NativeMethodsHelper.ForEachProcessInfo(_handle, processInfo => processes.Add(new TerminalServicesProcess(processInfo)));
            return processes;
        }

        public void ShutdownSystem(ShutdownType type)
        {
            NativeMethodsHelper.ShutdownSystem(_handle, (int)type);
        }

        public void Dispose()
        {
            _handle.Close();
        }
    }

    public class TerminalServicesProcess : ITerminalServicesProcess
    {
        private readonly int _sessionId;

        public TerminalServicesProcess(WTS_PROCESS_INFO processInfo)
        {
            _sessionId = processInfo.SessionId;
        }

        public int SessionId
        {
            get { return _sessionId; }
        }
    }

    public class ClientDisplay : IClientDisplay
    {
        private readonly WTS_CLIENT_DISPLAY _display;

        public ClientDisplay(WTS_CLIENT_DISPLAY display)
        {
            _display = display;
        }

        public int HorizontalResolution
        {
            get { return _display.HorizontalResolution; }
        }

        public int VerticalResolution
        {
            get { return _display.VerticalResolution; }
        }

        public int ColorDepth
        {
            get { return _display.ColorDepth; }
        }
    }

    /// <summary>
    /// A value read by its loader on first use and kept from then on.
    /// </summary>
    public class LazyLoadedProperty<T>
    {
        private readonly Func<T> _loader;
        private bool _loaded;
        private T _value;

        public LazyLoadedProperty(Func<T> loader)
        {
            _loader = loader;
        }

        public T Value
        {
            get
            {
                if (!_loaded)
                {
                    _value = _loader();
                    _loaded = true;
                }
                return _value;
            }
        }
    }
}
