/*
 * Mutable record of one item property: its ID, descriptive info, property item ID, value and error
 * code.
 */
namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal struct OpcItemPropertyInternal
    {
        public PropertyIDEnum PropertyID { get; set; }
        public OPCTagPropertyInfo PropertyInfo { get; set; }
        public string PropertyItemID { get; set; }
        public object Value { get; set; }
        public OpcError Error { get; set; }
    }
}
