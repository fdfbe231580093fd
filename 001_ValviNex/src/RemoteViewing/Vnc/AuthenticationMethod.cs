namespace RemoteViewing.Vnc
{
    /// <summary>
    /// Indicates an authentication scheme between the server and the client.
    /// </summary>
    public enum AuthenticationMethod
    {
        /// <summary>
        /// These match the RFB security type numbers and must not be renumbered.
        /// </summary>
        None = 1,
        Password = 2,
    }
}
