namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// State of a connector/cluster instance.
    /// </summary>
    public enum RedundancyConnectorState
    {
        /// <summary>
        /// Order runs from no connection, to one node connected, to a redundant pair.
        /// </summary>
        Disconnected,

        Connected,

        Redundant,

        // The names the connection manager uses for no open server.
        Unknown = Disconnected,
        Disabled = Disconnected,
        AllClosed = Disconnected,
        AllDisconnected = Disconnected
    }
}
