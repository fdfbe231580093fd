using System.Linq;

namespace RemoteViewing.Vnc.Server
{
    /// <summary>
    /// Caches Frontbuffer framebuffer posted from the host, and responds
    /// to client requests with a snapshot of the cache.
    /// </summary>
    public interface IVncFramebufferCache
    {
        /// <summary>
        /// Gets the current frontbuffer.
        /// </summary>
        VncFramebuffer Framebuffer { get; }

        /// <summary>
        /// Responds to a client update request with the current framebuffer.
        /// </summary>
        /// <param name="session">The session initiating the request.</param>
        /// <returns>True if an update was generated in response to the request; otherwise false.</returns>
        bool RespondToUpdateRequest(IVncServerSession session);
    }
}
