namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300
{
    /// <summary>
    /// Enumeration of browse filter types that can be used in a browse
    /// </summary>
    public enum OpcBrowseFilter
    {
        /// <summary>
        /// These numbers follow OPC DA 3.0 and start at 1.
        /// </summary>
        OPC_BROWSE_FILTER_ALL = 1, // No browse filter
        OPC_BROWSE_FILTER_BRANCHES = 2, // Filter based on branches only. no items will be returned
        OPC_BROWSE_FILTER_ITEMS = 3 // Filter based only on items, no branch will be returned
    }
}
