/*
 * Groups the properties returned for one item with an overall error code for that item.
 */
namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300
{
    public struct OpcItemProperties
    {
        public uint hrErrorID;
        public OpcItemProperty[] itemProperties;
    }
}
