namespace RemoteViewing.Vnc
{
    /// <summary>
    /// Reason code for an extended desktop change operation.
    /// </summary>
    public enum ExtendedDesktopSizeReason
    {
        /// <summary>
        /// The local server has altered the dimensions itself, e.g., in response to some other source of extended display information.
        /// </summary>
        External = 0,

        /// <summary>
        /// The client has set its frame buffer to a different size.
        /// </summary>
        Client = 1,

        /// <summary>
        /// The server has altered the framebuffer size for some reason unrelated to a client request, e.g., local resolution change.
        /// </summary>
        OtherClient = 2,
    }
}
