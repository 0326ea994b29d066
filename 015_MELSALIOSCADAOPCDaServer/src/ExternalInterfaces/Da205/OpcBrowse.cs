using System.Linq;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da205
{
    /// <summary>
    /// Values for filterType member called on browse. Determines whether branches and/or items are 
    /// returned by the browse
    /// </summary>
    public enum BrowseFilterType
    {
        /// <summary>
        /// These numbers follow the OPC DA 2.05 interface, so they must not be renumbered.
        /// </summary>
        OPC_BRANCH = 1, // Return list of branches only in browse response
        OPC_LEAF = 2,   // Return list of items only in browse response
        OPC_FLAT = 3    // Return list of items and branches in browse response
    }

    /// <summary>
    /// Values for the browseDirection method called on a browse. Determines the direction of navigation in the server.
    /// </summary>
    public enum BrowseDirection
    {
        OPC_BROWSE_UP = 1, // up toward the root of the hierarchy tree
        OPC_BROWSE_DOWN = 2, // Down toward a leaf of the hierarchy tree
        OPC_BROWSE_TO = 3,    // Where to go next from this position
    }

    /// <summary>
    /// Values for namespace type member from call of queryOrganization on the OPCServer
    /// </summary>
    public enum OpcNamespaceType
    {
        /// <summary>
        /// The numbers follow OPC; the member name is used as it stands.
        /// </summary>
        OPCOPC_NS_HIERARCHIAL = 1, // Return a hierarchial namespace
        OPC_NS_FLAT = 2   // return a flat namespace
    }
}
