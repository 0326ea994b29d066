namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public struct OpcWriteItemResult
    {
        public uint ClientHandle;               // The client handle of the item being written too
        /// <summary>
        /// The result of the write for this item, identified by its client handle.
        /// </summary>
        public OpcError Error;                  // The result of the write call
    }
}
