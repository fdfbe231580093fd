using System;

namespace RemoteViewing.Vnc.Server
{
    /// <summary>
    /// Mouse event flags for framebuffer updates (server).
    /// </summary>
    [Flags]
    public enum X11MouseEventFlags : byte
    {
        /// <summary>
        /// Left mouse button.
        /// </summary>
        LEFTDOWN = 0x01,

        /// <summary>
        /// Middle mouse button.
        /// </summary>
        MIDDLEDOWN = 0x02,

        /// <summary>
        /// Right mouse button.
        /// </summary>
        RIGHTDOWN = 0x04,

        /// <summary>
        /// Scroll down.
        /// </summary>
        SCROLLDOWN = 0x10,

        /// <summary>
        /// Scroll up.
        /// </summary>
        SCROLLUP = 0x08,
    }
}
