namespace RemoteViewing.Vnc
{
    /// <summary>
    /// Dictates the various reasons by which a VNC client might fail.
    /// </summary>
    public enum VncFailureReason
    {
        /// <summary>
        /// A sentinel value indicating no failure has occurred.
        /// </summary>
        Unknown,

        /// <summary>
        /// The other end doesn't appear to be talking RFB.
        /// </summary>
        WrongKindOfServer,

        /// <summary>
        /// The other end requested a protocol version we don't understand.
        /// </summary>
        UnsupportedProtocolVersion,

        /// <summary>
        /// Server doesn't offer any authentication methods.
        /// </summary>
        ServerOfferedNoAuthenticationMethods,

        /// <summary>
        /// The client was unable to agree with the server on an authentication method.
        /// </summary>
        NoSupportedAuthenticationMethods,

        /// <summary>
        /// The server requires a password, but the client could not provide one in-time.
        /// </summary>
        PasswordRequired,

        /// <summary>
        /// The server requires a password, but the client failed authentication.
        /// </summary>
        AuthenticationFailed,

        /// <summary>
        /// The requested pixel format cannot be supported.
        /// </summary>
        UnsupportedPixelFormat,

        /// <summary>
        /// A network error occurred during communication.
        /// </summary>
        NetworkError,

        /// <summary>
        /// The remote end sent bad data.
        /// </summary>
        SanityCheckFailed,

        /// <summary>
        /// The remote end failed to respond to a request well-formed request with data it understands.
        /// </summary>
        UnrecognizedProtocolElement,
    }
}
