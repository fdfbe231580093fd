using System.Runtime.InteropServices;

namespace ValviNex.Helpers
{
    /// <summary>
    /// Arms a waitable timer that wakes the machine from hibernation or sleep at the given time.
    /// The timer lives as long as its handle, so the handle is kept for the life of the process; a
    /// new time replaces the previous one.
    /// </summary>
    public class WakeUP
    {
        private static IntPtr _timerHandle = IntPtr.Zero;

        [DllImport("kernel32.dll", EntryPoint = "CreateWaitableTimerW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
        private static extern IntPtr CreateWaitableTimer(IntPtr lpTimerAttributes, bool bManualReset, string lpTimerName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(IntPtr hTimer, [In] ref long pDueTime, int lPeriod, IntPtr pfnCompletionRoutine, IntPtr lpArgToCompletionRoutine, bool fResume);

        public void SetWakeUpTime(DateTime time)
        {
            if (_timerHandle == IntPtr.Zero)
            {
                _timerHandle = CreateWaitableTimer(IntPtr.Zero, true, "ValviNexWakeUpTimer");
                if (_timerHandle == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            // A positive due time is an absolute UTC time in 100 ns units since 1601; fResume asks
            // the system to wake when it comes.
            long dueTime = time.ToFileTimeUtc();
            if (!SetWaitableTimer(_timerHandle, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, true))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
