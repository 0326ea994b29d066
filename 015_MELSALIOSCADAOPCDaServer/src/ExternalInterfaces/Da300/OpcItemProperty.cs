/*
 * Describes one item property: its variant type code, numeric id, linked item id, description,
 * value and a per-property error code.
 */
using System;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300
{
    public struct OpcItemProperty
    {
        public ushort vtDataType;
        public uint dwPropertyID;
        public string szItemID; /* Item ID associated with the property */
        public string szDescription;
        public object vValue;
        public UInt32 hrErrorID;
    }
}
