// Stand-in for Windows' Microsoft.Win32.SystemEvents: the events, their args, enums and delegates
// that the agent uses (PowerModeChanged, SessionSwitch). There is no Windows session here to raise
// them, so they never fire and a handler added to them is not kept.
using System;

namespace Microsoft.Win32
{
    public enum PowerModes
    {
        Resume = 1,
    }

    public enum SessionSwitchReason
    {
        SessionLock = 7,
        SessionUnlock = 8,
    }

    public class PowerModeChangedEventArgs : EventArgs
    {
        public PowerModeChangedEventArgs(PowerModes mode)
        {
            Mode = mode;
        }

        public PowerModes Mode { get; }
    }

    public class SessionSwitchEventArgs : EventArgs
    {
        public SessionSwitchEventArgs(SessionSwitchReason reason)
        {
            Reason = reason;
        }

        public SessionSwitchReason Reason { get; }
    }

    public delegate void PowerModeChangedEventHandler(object sender, PowerModeChangedEventArgs e);

    public delegate void SessionSwitchEventHandler(object sender, SessionSwitchEventArgs e);

    public sealed class SystemEvents
    {
        private SystemEvents()
        {
        }

        public static event PowerModeChangedEventHandler PowerModeChanged { add { } remove { } }

        public static event SessionSwitchEventHandler SessionSwitch { add { } remove { } }
    }
}
