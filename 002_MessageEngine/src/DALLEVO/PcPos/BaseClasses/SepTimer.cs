using System.Timers;
using DALLEVO.PcPos.Infrastructure;

namespace DALLEVO.PcPos.BaseClasses
{
    /// <summary>
    /// One-shot countdown in seconds. When it runs out, EndofTimer turns true and ALDEFENPosTimeout
    /// is raised (Sync callers poll the flag, Async ones take the event).
    /// </summary>
    internal class SepTimer
    {
        private Timer _timer;
        private int _seconds;

        internal AsyncType AsyncType { get; set; }

        internal bool EndofTimer { get; private set; }

        internal event PcPos.ALDEFENPosTimeoutDelegate ALDEFENPosTimeout;

        internal void InitTimer()
        {
            _timer = new Timer { AutoReset = false };
            _timer.Elapsed += (sender, e) =>
            {
                EndofTimer = true;
                ALDEFENPosTimeout?.Invoke();
            };
        }

        /// <summary>
        /// Starts the countdown afresh. A positive value becomes the new length in seconds; 0 keeps
        /// the length set before, and with none set there is nothing to count.
        /// </summary>
        internal void SetTimer(int seconds)
        {
            if (seconds > 0)
                _seconds = seconds;
            _timer.Stop();
            EndofTimer = false;
            if (_seconds > 0)
            {
                _timer.Interval = _seconds * 1000.0;
                _timer.Start();
            }
        }

        internal void UnSetTimer()
        {
            _timer.Stop();
            EndofTimer = false;
        }

        /// <summary>
        /// Starts a running countdown over again, as when the terminal shows it is still busy.
        /// </summary>
        internal void ResetTimer()
        {
            if (_timer.Enabled)
            {
                _timer.Stop();
                _timer.Start();
            }
        }
    }
}
