/*
 * Internal browse contracts. A factory produces separate DA 2.05 and DA 3.0 browsers whose calls
 * return Task results that pair an OpcError with a value, while IBrowseInternal offers the same
 * operations as plain calls with out parameters. Where the public IBrowse takes raw ints and uint
 * arrays, these signatures take typed enums such as BrowseFilterType, BrowseDirection,
 * OpcBrowseFilter and PropertyIDEnum, and they return OpcError instead of uint. Browse here takes
 * the continuation point by value and returns a BrowseOutput instead of ref and out parameters.
 */
using Torleren.Platform.PSI;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da205;
using Torleren.Platform.PSI.Client;


namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    /// <summary>
    /// Interface for browse factory
    /// </summary>
    internal interface IBrowseFactoryInternal
    {
        IDa205Browse CreateDa205Browse();
        IDa300Browse CreateDa300Browse();
    }

    /// <summary>
    /// Internal Interface for browse for 300 Browse
    /// </summary>
    internal interface IDa300Browse
    {
        /// <summary>
        /// The continuation point goes in by value; the next one and the elements come back inside
        /// BrowseOutput.
        /// </summary>
        Task<OpcError, BrowseOutput> Browse(string itemID, string continuationPoint, uint maxElementsReturned,
                                    OpcBrowseFilter browseFilter, string elementNameFilter, string vendorFilter,
                                    bool returnAllProperties, bool returnPropertyValues,
                                    PropertyIDEnum[] propertyIDs);
        Task<OpcError, OpcItemPropertiesInternal[]> GetProperties(string[] itemIDs, PropertyIDEnum[] propertyIDs,bool bReturnPropertyValues);
        /// <summary>
        /// Releasing is itself a Task, so callers can wait for it to finish.
        /// </summary>
        Task Release();
    }

    /// <summary>
    /// Internal Interface for Browse Of Da205
    /// </summary>
    internal interface IDa205Browse
    {
        Task<OpcError, string[]> BrowseOpcItemIDs(BrowseFilterType browseFilterType, string filterCriteria);
        Task<OpcError, string> GetItemID(string itemDataID);
        /// <summary>
        /// Only moves the browse position, so the result carries no value beyond the error.
        /// </summary>
        Task<OpcError> ChangeBrowsePosition(BrowseDirection browseDirection, string stringInput);
        /// <summary>
        /// All three property queries return the same OpcItemPropertyInternal array type.
        /// </summary>
        Task<OpcError, OpcItemPropertyInternal[]> QueryAvailableProperties(string itemID);
        Task<OpcError, OpcItemPropertyInternal[]> GetItemProperties(string itemID, PropertyIDEnum[] propertyIDs);
        Task<OpcError, OpcItemPropertyInternal[]> LookupItemIDs(string itemID, PropertyIDEnum[] propertyIDs);
        Task Release();
    }

    /// <summary>
    /// Internal interface for browse
    /// </summary>
    internal interface IBrowseInternal
    {
        #region Interface Members

        OpcError BrowseOpcItemIDs(BrowseFilterType browseFilterType, string filterCriteria, out string[] items);
        OpcError GetItemID(string itemDataID, out string itemID);
        OpcError ChangeBrowsePosition(BrowseDirection browseDirection, string stringInput);
        /// <summary>
        /// Returns the configured hierarchy kind directly, with no error code.
        /// </summary>
        ScadaBrowseHierarchy QueryOrganization();
        OpcError QueryAvailableProperties(string itemID, out OpcItemPropertyInternal[] itemPropertiesInternal);
        OpcError GetItemProperties(string itemID, PropertyIDEnum[] propertyIDs, out OpcItemPropertyInternal[] itemPropertiesInternal);
        OpcError LookupItemIDs(string itemID, PropertyIDEnum[] propertyIDs, out OpcItemPropertyInternal[] itemPropertiesInternal);
        OpcError Browse(string itemID, string continuationPoint, uint maxElementsReturned,
                                    OpcBrowseFilter browseFilter, string elementNameFilter, string vendorFilter,
                                    bool returnAllProperties, bool returnPropertyValues,
                                    PropertyIDEnum[] propertyIDs,
                                    out BrowseOutput browseOutput);
        OpcError GetProperties(string[] itemIDs, bool bReturnPropertyValues, PropertyIDEnum[] propertyIDs, out OpcItemPropertiesInternal[] itemPropertiesArray);
        /// <summary>
        /// Unlike the Da205 and Da300 Release methods, this is a plain call and returns no Task.
        /// </summary>
        void ReleaseBrowse();

        #endregion
    }

}
