namespace RemoteViewing.Vnc
{
    /// <summary>
    /// Status code for an extended desktop get operation.
    /// </summary>
    public enum ExtendedDesktopSizeStatus
    {
        /// <summary>
        /// The requested operation completed successfully.
        /// </summary>
        Success = 0,

        /// <summary>
        /// The extended desktop size change has prohibited by the server configuration.
        /// </summary>
        Prohibited = 1,

        /// <summary>
        /// The server does not have enough resources to complete the requested client operation.
        /// </summary>
        OutOfResources = 2,

        /// <summary>
        /// The screen layout requested by the client is invalid.
        /// </summary>
        InvalidScreenLayout = 3,
    }
}
