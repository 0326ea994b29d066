/*
 * Mutable holder for an error code and an array of item properties.
 */
namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal struct OpcItemPropertiesInternal
    {
        public OpcError Error { get; set; }
        public OpcItemPropertyInternal[] ItemProperties { get; set; }
    }
}
