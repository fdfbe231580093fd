using System;
using System.Linq;

namespace RemoteViewing.Vnc.Server
{
    /// <summary>
    /// Host-side source of the screen shown to VNC clients. SetDesktopSize throws for invalid sizes
    /// but reports other refusals through its returned status, so callers must handle both paths.
    /// </summary>
    public interface IVncFramebufferSource
    {
        /// <summary>
        /// Gets whether the server supports resizing to request different
        /// resolutions from the client.  This in turn depends on whether
        /// the host operating system supports resizable VMs.
        /// </summary>
        bool SupportsResizing { get; }

        /// <summary>
        /// Capture the contents of the framebuffer.
        /// </summary>
        /// <returns>Captured frame.</returns>
        VncFramebuffer Capture();

        /// <summary>
        /// Adjust the size of the views to the requested desktop dimensions.
        /// </summary>
        /// <param name="width">The desired width in pixels.</param>
        /// <param name="height">The desired height in pixels.</param>
        /// <returns>The status of the resize operation.</returns>
        /// <exception cref="ArgumentException">
        /// The requested desktop size is invalid.
        /// </exception>
        ExtendedDesktopSizeStatus SetDesktopSize(int width, int height);

        /// <summary>
        /// Ensures the cached display information is up-to-date.
        /// </summary>
        void UpdateDisplayInfo();
    }
}
