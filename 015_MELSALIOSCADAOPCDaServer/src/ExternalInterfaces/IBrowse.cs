using System.Linq;
using System.Runtime.InteropServices;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da205;


namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    /// <summary>
    /// IBrowse is the public interface of the Browse class. This class contains all the operations that can be called on an Opc Browse
    /// </summary>
    public interface IBrowse
    {
    #region Interface Members

        /// <summary>
        /// Changes the position in the server address space. This is used to navigate through an address space
        /// </summary>
        /// <param name="browseDirection">The direction in which to navigate through the tree</param>
        /// <param name="stringInput">The node to navigate to</param>
        /// <returns>Returns an error code which signifies successor failure</returns>
        uint ChangeBrowsePosition(int browseDirection, string stringInput);

        /// <summary>
        /// Browses the item id's of the server 
        /// </summary>
        /// <param name="browseFilterType">Determines whether to return branches only, leaves only or all item id's</param>
        /// <param name="filterCriteria">This defines which item id's to be returned that match the 
        /// filter. Filter can contain the ?/ * wildcard characters</param>
        /// <param name="dwAccessRightsFilter">Determines what wether or not to return item id's which have a specific access modifier</param>
        /// <param name="items">The item id's returned from the browse</param>
        /// <returns>Returns an error code which signifies successor failure</returns>
        uint BrowseOPCItemIDs(int browseFilterType, string filterCriteria, int dwAccessRightsFilter, out string[] items);
        
        /// <summary>
        /// Gets the fully qualified opc item id given a browse name
        /// </summary>
        /// <param name="itemDataID">Item id to be fully qualified</param>
        /// <param name="itemID">The fully qualified item id</param>
        /// <returns>Returns an error code which signifies successor failure</returns>
        uint GetItemID(string itemDataID, out string itemID);


        /// <summary>
        /// Determines whether the given opc server is a FLAT or a HIERARCHIAL namespace.
        /// </summary>
        /// <returns>Returns an integer corresponding to an OPCNAMESPACETYPE enumeration type</returns>
        int QueryOrganization();

        /// <summary>
        /// Provides information about the properties that are available for a specific item ID
        /// </summary>
        /// <param name="itemID">The item to query for available properties</param>
        /// <param name="propertyIDs">An out parameter, which corresponds to an array of property ID's that the item supports</param>
        /// <param name="descriptions">An array of property descriptions that correspond 1:1 to each property ID in the propertyIDs array</param>
        /// <param name="dataTypes">An array of property data types that correspond 1:1 to each property ID in the propertyIDs array</param>
        /// <returns>Returns an error code which signifies successor failure</returns>
        uint QueryAvailableProperties(string itemID, out uint[] propertyIDs, out string[] descriptions, out ushort[] dataTypes);

        /// <summary>
        /// Gets both the property value and item ID for a specific property of a specific item ID.
        /// </summary>
        /// <param name="itemID">The item to query for available properties</param>
        /// <param name="propertyIDs">An array of property ID's that the item supports. The 
        /// array is contains the propertyID's to return values for</param>
        /// <param name="values">An out parameter, corresponds to the property values returned from the browse and the property ID array passed in</param>
        /// <param name="errors">An out parameter. errors is an array of Hresults returned for each of the item properties</param>
        /// <returns>Returns an error code which signifies successor failure</returns>
        uint GetItemProperties(string itemID, uint[] propertyIDs, out object[] values, out uint[] errors);

        /// <summary>
        /// Returns the fully qualified item Id's for a list of property ID's for a specific item ID 
        /// </summary>
        /// <param name="itemID">The item with properties to be fully qualified into item id's</param>
        /// <param name="propertyIDs">An array of property ID's that the item supports. The public interface will convert the par_Value property ID's to
        /// FIELD, DEFAULTVALUE and AVALUE.
        /// </param>
        /// <param name="itemIDs">An out parameter, An array of fully qualified items id corresponding to the input list of property ID's</param>
        /// <param name="errors">An out parameter. errors is an array of Hresults returned for each of the item properties</param>
        /// <returns>Returns an error code which signifies successor failure</returns>
        uint LookupItemIDs(string itemID,uint[] propertyIDs,out string[] itemIDs,out uint[] errors);

        /// <summary>
        /// Obtains a list of accessible fully qualified item ID and browse name pairs that exist directly beneath a specified branch.
        /// Optional item properties can also be returned with each browsed element.
        /// </summary>
        /// <param name="itemID">The item or branch that has elements that are values or other branches</param>
        /// <param name="continuationPoint">An in/out parameter. If maxElementsReturned is less than the number of elements matching the filter, 
        /// this is used to return a pointer to the next browse element. Should be empty or NULL value on first call.</param>
        /// <param name="maxElementsReturned">The maximum number of browse elements to return per call</param>
        /// <param name="browseFilter">A filter for the browse so that only certain types of elements are returned</param>
        /// <param name="elementNameFilter">Filters the return values of the browse call based on the element names</param>
        /// <param name="vendorFilter">The vendor specific filter associated with the browse</param>
        /// <param name="returnAllProperties">If true, all the properties of the iotems returned by the browse will be returned</param>
        /// <param name="returnPropertyValues">If returnAllProperties is true, then this bool determines whether or not to return the values of the returned 
        /// properties as well as the property names</param>
        /// <param name="propertyIDs">A list of property ID's to return properties for, these are the only properties that will be returned</param>
        /// <param name="moreElements">An out parameter that determines whether there are more browse elements to return</param>
        /// <param name="browseElements">An out parameter that is an array of OPCBrowseElement objects</param>
        /// <returns>Returns an error code which signifies successor failure</returns>
        uint Browse(string itemID, ref string continuationPoint, uint maxElementsReturned,
                                    int browseFilter, string elementNameFilter, string vendorFilter,
                                    bool returnAllProperties, bool returnPropertyValues,
                                    uint[] propertyIDs,out bool moreElements, out OpcBrowseElement[] browseElements);

        /// <summary>
        /// Allows to retrieve a certain set of of properties of a list of tags.
        /// </summary>
        /// <param name="itemIDs">The list of itemId's to query.</param>
        /// <param name="bReturnPropertyValues">Whether or not to return the property value with the properties</param>
        /// <param name="propertyIDs">A list of property IDs specifying the properties to return for each specified item.</param>
        /// <param name="itemPropertiesArray">An out parameter, An array of OPCBrowseElement objects</param>
        /// <returns>Returns an error code which signifies successor failure</returns>
        uint GetProperties(string[] itemIDs, bool bReturnPropertyValues, uint[] propertyIDs, out OpcItemProperties[] itemPropertiesArray);


        /// <summary>
        /// This function is used to release the browser object on the server side.
        /// </summary>
        void ReleaseBrowse();

        #endregion
    }
}
