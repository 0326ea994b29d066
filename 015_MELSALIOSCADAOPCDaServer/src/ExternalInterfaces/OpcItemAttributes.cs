using System;
using System.Runtime.InteropServices;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public struct OpcItemAttributes
    {
        public string ItemID;                       // Item id of the item
        public bool Active;                         // Whether the item is active or not
        public uint ClientHandle;                   // The client handle given to the item
        public uint ServerHandle;                   // The server handle given to the item
        /// <summary>
        /// Stored as flag values, so 3 means readable and writable. The comment on this field does
        /// not match the enum.
        /// </summary>
        public AccessRights AccessRights;          // The access rights of the item. 0,1 or 2 for read only, write only or both
        public TypeCode DataType;           // The canonical datatype of the item
        /// <summary>
        /// The variant type the client requested; DataType holds the canonical type.
        /// </summary>
        public VarEnum RequestedVariantType;        // The variant type of the item
        public TypeCode RequestedDataType;  // The canonical datatype of the item
    }
}
