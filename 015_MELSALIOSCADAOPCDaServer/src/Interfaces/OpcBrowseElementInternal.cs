/*
 * Immutable record of one browse result: its name, item ID, element-type flag and the item's
 * properties, all fixed by the constructor. ItemProperties is a struct, so the record holds its
 * own copy of that struct.
 */
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal class OpcBrowseElementInternal
    {
        public string Name { get; private set; }
        public string ItemID { get; private set; }
        public BrowseElementType FlagValue { get; private set; }
        public OpcItemPropertiesInternal ItemProperties { get; private set; }

        public OpcBrowseElementInternal(string name, string itemID, BrowseElementType flagValue,
            OpcItemPropertiesInternal itemProperties)
        {
            Name = name;
            ItemID = itemID;
            FlagValue = flagValue;
            ItemProperties = itemProperties;
        }
    }
}
