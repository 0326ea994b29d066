using System;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    /// <summary>
    /// Access rights of an item
    /// </summary>
    [Flags]
    public enum AccessRights : uint
    {
        /// <summary>
        /// Flag values, so 3 means readable and writable.
        /// </summary>
        OpcReadable = 1,
        OpcWritable = 2
    }

    /// <summary>
    /// Access rights filter used when browsing item id's
    /// </summary>
    [Flags]
    public enum AccessRightsFilter
    {
        OPC_READABLE = 1,
        OPC_WRITEABLE = 2
    }
}
