namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    /// <summary>
    /// The reason an item update callback was raised
    /// </summary>
    public enum OnDataChangeCallbackType
    {
        /// <summary>
        /// Update is 0, the default, for a callback that comes from a subscription.
        /// </summary>
        Update = 0,
        Refresh = 1,
        Read = 2,
        Write = 3
    }
}
