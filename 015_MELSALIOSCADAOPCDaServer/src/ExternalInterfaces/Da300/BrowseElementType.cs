using System;
using System.Linq;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300
{
    /// <summary>
    /// Enumeration of flags that the ElementType output parameter can return
    /// from the browse call
    /// </summary>
    [Flags]
    public enum BrowseElementType : uint
    {
        /// <summary>
        /// Zero means no flags are set. An empty branch is therefore identified by the absence of
        /// flags, not by testing for a flag.
        /// </summary>
        OPC_BROWSE_EMPTY_BRANCH = 0,   // 0x00000000
        OPC_BROWSE_HASCHILDREN = 1,    // 0x00000001
        OPC_BROWSE_ISITEM = 2          // 0x00000002
    }
}
