namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    /// <summary>
    /// Special max age values for a read
    /// </summary>
    public enum MaxAge : uint
    {
        /// <summary>
        /// All bits set means any cached value is acceptable, while 0 forces a fresh read from the
        /// device.
        /// </summary>
        ReadFromCache = 0xFFFFFFFF,
        ReadFromDevice = 0
    }
}
