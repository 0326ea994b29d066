using System;
using System.Runtime.InteropServices;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public struct OpcItemDef
    {
        public string ItemId;                       // Item Identifier used in the server
        public bool Active;                         // Whether to make this item subscription active
        public uint ClientHandle;                   // The client handle assigned to the item
        /// <summary>
        /// Carries the client's requested type in both COM variant and .NET TypeCode form.
        /// </summary>
        public VarEnum RequestedVariantType;        // The variant type requested by the client
        public TypeCode RequestedDataType;  // The data type requested by the client
    }
}
