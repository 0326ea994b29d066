namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// Constants of the OPC DA specification: access rights bits (OPC_READABLE, OPC_WRITEABLE)
    /// and the namespace types (OPCNAMESPACETYPE).
    /// </summary>
    internal static class OpcDaConstants
    {
        public const int OPC_READABLE = 0x1;
        public const int OPC_WRITEABLE = 0x2;

        public const int OPC_NS_HIERARCHIAL = 1;
        public const int OPC_NS_FLAT = 2;
    }
}
