namespace RalriFen.Client
{
    /// <summary>
    /// Indicates the communication protocol used by a <see cref="Connection"/> instance.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Indicates a standard RalriFen client-server protocol configuration is used.
        /// </summary>
        Standard = 0,

        /// <summary>
        /// Indicates a HTTP tunneling protocol configuration is used.
        /// </summary>
        Http = 1,
    }
}
