/*
 * Holds one element returned by a DA 3.0 browse: its display name, item id, a flag word and the
 * item's properties.
 */
using System;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300
{
    public struct OpcBrowseElement
    {
        public string szName;
        public string szItemID;
        public UInt32 dwFlagValue;
        public OpcItemProperties itemProperties;
    }
}
