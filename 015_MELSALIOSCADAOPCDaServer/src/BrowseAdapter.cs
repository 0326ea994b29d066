using System;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da205;

namespace MELSALIO.SCADA.OPC.DaServer
{
	/// <summary>
	/// 
	/// The BrowseAdapter is used by both OPCDA 2.05a and OPCDA 3.0 browse implementations. It adapts the .NET 
	/// IBrowse interface implementation to the corresponding COM interface (IEnumOPCItemAttributes or IOPCBrowseServerAddressSpace).
	/// 
	/// </summary>
	internal class BrowseAdapter : IBrowse
	{
		private IBrowseInternal _browseManager;

		/// <summary>
		/// Constructor of the browse COMM connection adapter
		/// </summary>
		/// <param name="browseManager">The browse API implementation</param>
		public BrowseAdapter(IBrowseInternal browseManager)
		{
			_browseManager = browseManager;
		}

		#region IBrowse Members

		/// <summary>
		/// Changes the browse position to a parent or peer branch
		/// </summary>
		/// <param name="browseDirection">Indicates the direction to move from the current branch (up, down or to the specified end branch)</param>
		/// <param name="stringInput">
		/// If OPC_BROWSE_TO is specified in dwBrowseDirection, then the contents of szInput specifies 
		/// the destination branch name. This can either be an absolute branch name 
		/// (as returned by IOPCItemProperties ::LookupItemIDs), or it can just be 
		/// the name of the destination branch.
		/// </param>
		/// <returns>
		/// Returns S_OK on successful execution
		/// Returns E_INVALIDARG if any of the arguments is invalid
		/// Returns E_FAIL if this function call fails for an unspecified reason
		/// Returns E_BADTYPE if the client does not support the required object.
		/// </returns>
		public uint ChangeBrowsePosition(int browseDirection, string stringInput)
		{
			// Rejects codes outside BrowseDirection before the cast, since casting an int to an
			// enum never fails and an undefined value would otherwise reach the browse manager.
			if (!Enum.IsDefined(typeof(BrowseDirection), browseDirection))
			{
				return OpcErrorCode.E_INVALIDARG;
			}
			return (uint)_browseManager.ChangeBrowsePosition((BrowseDirection)browseDirection, stringInput);
		}

		/// <summary>
		/// Initializes an enumerator used to browse OPC item IDs
		/// </summary>
		/// <param name="browseFilterType">Indicates which elements should be returned in the enumerator</param>
		/// <param name="filterCriteria">
		/// If szFilterCriteria is NULL, no 'pattern matching' will be used. Otherwise szFilterCriteria can 
		/// contain filters such as "> 10", "x*", and so forth.
		/// </param>
		/// <param name="dwAccessRightsFilter">
		/// Specifies how to filter the enumerator by access rights. The dwAccessRightsFilter parameter is 
		/// a bitmask consisting of the following values (These values can be combined with a bitwise OR):
		///	OPC_READABLE - 1 - Include items that can be read;
		/// OPC_WRITEABLE - 2 - Include items that can be written
		/// </param>
		/// <param name="items">OPC item identifiers</param>
		/// <returns>
		/// Returns S_OK on successful execution
		/// Returns E_INVALIDARG if any of the arguments is invalid
		/// Returns E_FAIL if this function call fails for an unspecified reason
		/// Returns E_BADTYPE if the client does not support the required object.
		/// </returns>
		public uint BrowseOPCItemIDs(int browseFilterType, string filterCriteria, int dwAccessRightsFilter, out string[] items)
		{
			// Undefined filter codes are rejected here because the later cast to BrowseFilterType
			// would accept any int.
			if (!Enum.IsDefined(typeof(BrowseFilterType), browseFilterType))
			{
				items = null;
				return OpcErrorCode.E_INVALIDARG;
			}
			// The largest accepted mask is both bits set (1 | 2 = 3); zero is also accepted.
			const int maximumAccessRights = OpcDaConstants.OPC_READABLE | OpcDaConstants.OPC_WRITEABLE;
			// The access rights filter is only range checked and is not passed to the browse
			// manager, so values 0 to 3 all give the same browse result.
			if (dwAccessRightsFilter < 0 || dwAccessRightsFilter > maximumAccessRights)
			{
				items = null;
				return OpcErrorCode.E_INVALIDARG;
			}
			// The out items array is whatever the browse manager returns, including null.
			return (uint)_browseManager.BrowseOpcItemIDs((BrowseFilterType)browseFilterType, filterCriteria, out items);
		}

		/// <summary>
		/// Returns the fully qualified opc item identifier of the specified item data identifier
		/// </summary>
		/// <param name="itemDataID">opc item data identifier</param>
		/// <param name="itemID">opc item identifier</param>
		/// <returns>
		/// Returns S_OK on successful execution
		/// Returns E_INVALIDARG if any of the arguments is invalid
		/// Returns E_FAIL if this function call fails for an unspecified reason
		/// Returns E_BADTYPE if the client does not support the required object.
		/// </returns>
		public uint GetItemID(string itemDataID, out string itemID)
		{
			// No argument check here; a null itemDataID goes straight to the browse manager.
			return (uint)_browseManager.GetItemID(itemDataID, out itemID);
		}

		/// <summary>
		/// Indicates how the SCADA namespace is organised (for the specified server). 
		/// The organization is shared by all namespace clients.
		/// </summary>
		/// <returns>
		/// Returns the hierarchy type - 0x1: OPC_NS_HIERARCHIAL, 0x2: OPC_NS_FLAT
		/// </returns>
		public int QueryOrganization()
		{
			// Any hierarchy other than Hierarchy is reported as flat.
			ScadaBrowseHierarchy browseHierarchy = _browseManager.QueryOrganization();
			if (browseHierarchy == ScadaBrowseHierarchy.Hierarchy)
			{
				return OpcDaConstants.OPC_NS_HIERARCHIAL;
			}
			return OpcDaConstants.OPC_NS_FLAT;
		}

		/// <summary>
		/// Returns the list of properties that are available for an opc item. 
		/// </summary>
		/// <param name="itemID">opc item identifier</param>
		/// <param name="propertyIDs">Property identifiers for each available property</param>
		/// <param name="descriptions">Property descriptions for each available property</param>
		/// <param name="dataTypes">
		/// Data types supported by the server. The data type of the VARIANT type that is used to 
		/// return the property can be found at http://www.opcfoundation.org/Default.aspx/01_about/ 
		/// 01_history.asp?MID=AboutOPC#vt
		/// </param>
		/// <returns>
		/// Returns S_OK on successful execution, Returns E_INVALIDARG if any of the arguments is invalid, 
		/// Returns E_FAIL if this function call fails for an unspecified reason, Returns E_BADTYPE if the client 
		/// does not support the required object.
		/// </returns>
		public uint QueryAvailableProperties(string itemID, out uint[] propertyIDs, out string[] descriptions, out ushort[] dataTypes)
		{
			// Null is rejected but an empty item ID is passed on to the browse manager.
			if (itemID == null)
			{
				propertyIDs = null;
				descriptions = null;
				dataTypes = null;
				return OpcErrorCode.E_INVALIDARG;
			}

			OpcItemPropertyInternal[] properties;
			var error = _browseManager.QueryAvailableProperties(itemID, out properties);
			// A null result gives three null arrays, whatever error code came back, so the caller
			// must check the returned code rather than the arrays.
			if (properties == null)
			{
				propertyIDs = null;
				descriptions = null;
				dataTypes = null;
			}
			else
			{
				// The three arrays are parallel: index i in each describes the same property.
				propertyIDs = new uint[properties.Length];
				descriptions = new string[properties.Length];
				dataTypes = new ushort[properties.Length];
				for (int i = 0; i < properties.Length; i++)
				{
					propertyIDs[i] = (uint)properties[i].PropertyID;
					descriptions[i] = properties[i].PropertyInfo.Description;
					dataTypes[i] = (ushort)properties[i].PropertyInfo.DataType;
				}
			}
			return (uint)error;
		}

		/// <summary>
		/// Returns the requested properties for the specified OPC item
		/// </summary>
		/// <param name="itemID">opc item identifier</param>
		/// <param name="propertyIDs">Requested property ids</param>
		/// <param name="values">Property values</param>
		/// <param name="errors">Errors for each requested property</param>
		/// <returns>
		/// 
		/// Possible HRESULT values are:
		/// S_OK - All requested properties were returned successfully.
		/// OPC_E_INVALIDPID - All of the properties failed due to invalid property IDs.
		/// OPC_E_UNKNOWNITEMID - The item ID passed in szItemID in invalid
		/// or does not exist.
		/// OPC_S_UNKNOWNITEMID - The item ID passed in szItemID in invalid
		/// or does not exist.
		/// S_FALSE - Some of the properties failed to be returned. Each
		/// returned in the _Item element is actually an
		/// HRESULT will state the exact reason for failure
		/// E_INVALIDARG - One or more of the pdwPropertyIDs is invalid
		///				 or the szItemID is NULL
		/// </returns>
		public uint GetItemProperties(string itemID, uint[] propertyIDs, out object[] values, out uint[] errors)
		{
			// An empty property ID list counts as invalid, as well as a null one.
			if (itemID == null || propertyIDs == null || propertyIDs.Length == 0)
			{
				values = null;
				errors = null;
				return OpcErrorCode.E_INVALIDARG;
			}

			// Casting uint to PropertyIDEnum keeps unknown IDs rather than rejecting them, so
			// per-property errors for bad IDs come from the browse manager.
			var ids = Array.ConvertAll(propertyIDs, target => (PropertyIDEnum)target);

			OpcItemPropertyInternal[] properties;
			OpcError result = _browseManager.GetItemProperties(itemID, ids, out properties);

			if (properties == null)
			{
				values = null;
				errors = null;
			}
			else
			{
				// Output length follows the returned properties, not the requested IDs, so the two
				// are only aligned if the browse manager keeps one entry per requested ID.
				values = new object[properties.Length];
				errors = new uint[properties.Length];
				for (int i = 0; i < properties.Length; i++)
				{
					values[i] = properties[i].Value;
					errors[i] = (uint)properties[i].Error;
				}
			}
			return (uint)result;
		}

		/// <summary>
		/// Returns the item ids for the specified properties of the specified item
		/// </summary>
		/// <param name="itemID">opc item id</param>
		/// <param name="propertyIDs">opc property ids</param>
		/// <param name="itemIDs">item ids for each successfully retrieved property id</param>
		/// <param name="errors">error codes for the properties that failed</param>
		/// <returns>
		/// 
		/// Possible HRESULT values are:
		/// S_OK on successful execution or Returns S_FALSE if some of the properties failed to return item IDs
		/// E_INVALIDARG if any of the input parameters or pointers is invalid
		/// E_FAIL if this function call fails for an unspecified reason
		/// OPC_E_INVALIDITEMID	- if The item ID passed in szItemID is invalid or does not exist
		/// </returns>
		public uint LookupItemIDs(string itemID, uint[] propertyIDs, out string[] itemIDs, out uint[] errors)
		{
			// Same argument rules as GetItemProperties: null item, null or empty ID list give
			// E_INVALIDARG.
			if (itemID == null || propertyIDs == null || propertyIDs.Length == 0)
			{
				itemIDs = null;
				errors = null;
				return OpcErrorCode.E_INVALIDARG;
			}

			var ids = Array.ConvertAll(propertyIDs, target => (PropertyIDEnum)target);

			OpcItemPropertyInternal[] properties;
			var result = _browseManager.LookupItemIDs(itemID, ids, out properties);

			// When no properties come back, both outputs are null and only the returned code tells
			// what happened.
			if (properties == null)
			{
				itemIDs = null;
				errors = null;
			}
			else
			{
				itemIDs = new string[properties.Length];
				errors = new uint[properties.Length];
				for (int i = 0; i < properties.Length; i++)
				{
					itemIDs[i] = properties[i].PropertyItemID;
					errors[i] = (uint)properties[i].Error;
				}
			}
			return (uint)result;
		}

		/// <summary>
		/// Returns the elements of an item branch in the server's address space
		/// </summary>
		/// <param name="itemID">The sub branch or leaf (empty string if root branch) to browse</param>
		/// <param name="continuationPoint">
		/// Used when the browse operation is client driven browsing. Specifies the continuation point indicating where 
		/// the browse stopped previously. (The specified element is not included - only items after this are returned.)
		/// </param>
		/// <param name="maxElementsReturned">Maxumum number of elements to return</param>
		/// <param name="browseFilter">
		/// Used to filter the elements returned: 1 - OPC_BRANCH - Branches only, 
		/// 2 - OPC_LEAF - Leaves only, 3 - OPC_FLAT - Items represented by leaves
		/// </param>
		/// <param name="elementNameFilter">
		/// Indicates the filter that will be applied to the element's name. See Footnote 3.
		/// </param>
		/// <param name="vendorFilter">A vendor-specific case-insensitive string used to filter the returned elements.</param>
		/// <param name="returnAllProperties">Indicates whether all properties for all elements will be otherwise values are specified 
		/// for each individual element in the OPCBROWSEELEMENT2 structure. Properties indicated by propertyIDs will only be returned for non-leaf elements .</param>
		/// <param name="returnPropertyValues">
		/// Indicates if the properties contain the actual value (take the time to obtain the value), or only the property descriptions and datatype.
		/// If FALSE, the parameter OPCItemProperties.ppPropertyValues is undefined.
		/// </param>
		/// <param name="propertyIDs">Indicates the property ids that are returned for each element (only for non-leaf elements).</param>
		/// <param name="moreElements">
		/// Indicates if there are more items available (but not returned because maxElementsReturned was reached)
		/// TRUE - There are more items available
		/// FALSE -	There are no more items available
		/// </param>
		/// <param name="browseElements">
		/// Element names for each element returned
		/// </param>
		/// <returns>
		/// Possible HRESULT values are:
		/// S_OK   on successful execution
		/// E_INVALIDARG    if any of the input parameters or pointers is invalid
		/// E_BADTYPE	   if the client does not support the COM interface required
		/// E_FAIL		   if this function call fails for an unspecified reason
		/// E_OUTOFMEMORY   if there was insufficient memory to complete the operation
		/// OPC_E_INVALIDBRANCH	- Indicates that the item ID passed in szItemID does not point to a branch
		/// OPC_E_INVALIDCONTINUATIONPOINT		- Indicates that the value in szContinuationPoint is not valid
		/// </returns>
		public uint Browse(
			string itemID,
			ref string continuationPoint,
			uint maxElementsReturned,
			int browseFilter,
			string elementNameFilter,
			string vendorFilter,
			bool returnAllProperties,
			bool returnPropertyValues,
			uint[] propertyIDs,
			out bool moreElements,
			out OpcBrowseElement[] browseElements)
		{
			// Set first so it holds a value on every return path, including the early
			// invalid-argument exit.
			moreElements = false;
			// Verify browse filter
			if (!Enum.IsDefined(typeof(OpcBrowseFilter), browseFilter))
			{
				// On an invalid filter the client's continuation point is cleared, so a retry
				// starts from the beginning.
				continuationPoint = null;
				browseElements = null;
				return OpcErrorCode.E_INVALIDARG;
			}

			// A null property ID list stays null rather than becoming empty, so the browse manager
			// can tell "none given" from "empty".
			PropertyIDEnum[] convertedPropertyIDs = null;
			if (propertyIDs != null)
			{
				convertedPropertyIDs = Array.ConvertAll(propertyIDs, target => (PropertyIDEnum)target);
			}

			BrowseOutput browseOutput;
			var error = _browseManager.Browse(
				itemID,
				continuationPoint,
				maxElementsReturned,
				(OpcBrowseFilter)browseFilter,
				elementNameFilter,
				vendorFilter,
				returnAllProperties,
				returnPropertyValues,
				convertedPropertyIDs,
				out browseOutput);


			// The continuation point is always overwritten, with null if there is no output, so
			// the client never keeps a stale one.
			if (browseOutput != null)
			{
				continuationPoint = browseOutput.ContinuationPoint;
				browseElements = ConvertBrowseElementOutput(browseOutput.BrowseElements);
			}
			else
			{
				continuationPoint = null;
				browseElements = null;
			}
			return (uint)error;
		}

		/// <summary>
		/// Returns properties for an opc itemID of a specified item id
		/// </summary>
		/// <param name="itemIDs">item identifiers for which to obtain the properties</param>
		/// <param name="bReturnPropertyValues">
		/// Indicates if the properties contain the actual value (take the time to obtain the value), or only the property descriptions and datatype.
		/// If FALSE, the parameter OPCItemProperties.ppPropertyValues is undefined.
		/// </param>
		/// <param name="propertyIDs">The property ids to return</param>
		/// <param name="itemProperties">
		///	Array of OPCITEMPROPERTIES structures in the same sequence in which IDs were received on input.
		///	hrErrorID field of these structures indicates the error status when reading properties for each OPC item:
		///		OPC_S_UNKNOWNITEMID - Specified OPC item ID is unknown.
		///		S_OK - Successful operation
		///	hrErrorID is the same for all properties of an OPC item
		///	Individual hrErrorID fields are only filled for browsing of properties from items on which they are defined.
		///	If an item has no properties or no item ids were sent, ppItemProperties is NULL.
		/// </param>
		/// <returns>
		///	Possible HRESULT values are:
		/// S_OK - for successful operation
		/// S_FALSE - for an unsuccessful operation
		/// E_INVALIDARG - if any of the input parameters or pointers is invalid
		/// E_FAIL - if this function call fails for an unspecified reason
		/// OPC_E_UNKNOWNITEMID - if the item ID passed in szItemID is invalid or does not exist
		/// </returns>
		public uint GetProperties(string[] itemIDs, bool bReturnPropertyValues, uint[] propertyIDs, out OpcItemProperties[] itemProperties)
		{
			// An empty item list is invalid, but a null property ID list is allowed and passed on
			// as null.
			if (itemIDs == null || itemIDs.Length == 0)
			{
				itemProperties = null;
				return OpcErrorCode.E_INVALIDARG;
			}

			PropertyIDEnum[] convertedPropertyIDs = null;
			if (propertyIDs != null)
			{
				convertedPropertyIDs = Array.ConvertAll(propertyIDs, target => (PropertyIDEnum)target);
			}

			OpcItemPropertiesInternal[] itemPropertiesArray;
			var error = _browseManager.GetProperties(itemIDs, bReturnPropertyValues, convertedPropertyIDs, out itemPropertiesArray);
			// A null internal array becomes a null output array.
			itemProperties = ConvertItemPropertiesOutput(itemPropertiesArray);
			return (uint)error;
		}

		/// <summary>
		/// Releases operation state
		/// </summary>
		public void ReleaseBrowse()
		{
			_browseManager.ReleaseBrowse();
		}
		#endregion IBrowse Members

		private OpcItemProperties[] ConvertItemPropertiesOutput(OpcItemPropertiesInternal[] itemPropertiesInternal)
		{
			// Preserves order and length, so entry i matches item ID i of the request as far as
			// the browse manager keeps that order.
			return itemPropertiesInternal == null ? null :
				Array.ConvertAll(itemPropertiesInternal, input => new OpcItemProperties
				{
					hrErrorID = (uint)input.Error,
					itemProperties = ConvertOpcItemPropertyOutput(input.ItemProperties)
				});
		}

		private OpcBrowseElement[] ConvertBrowseElementOutput(OpcBrowseElementInternal[] browseElementsInternal)
		{
			// ItemProperties of each element is read without a null check; the nested initializer
			// sets fields on the element's existing itemProperties member.
			return browseElementsInternal == null ? null :
				Array.ConvertAll(browseElementsInternal, input => new OpcBrowseElement
				{
					szName = input.Name,
					szItemID = input.ItemID,
					dwFlagValue = (uint)input.FlagValue,
					itemProperties =
					{
						hrErrorID = (uint)input.ItemProperties.Error,
						itemProperties = ConvertOpcItemPropertyOutput(input.ItemProperties.ItemProperties)
					}

				});
		}

		private OpcItemProperty[] ConvertOpcItemPropertyOutput(OpcItemPropertyInternal[] itemPropertiesInternal)
		{
			return itemPropertiesInternal == null ? null :
				Array.ConvertAll(itemPropertiesInternal, inputItemProperty =>
				{
					var outputItemProperty = new OpcItemProperty
					{
						hrErrorID = (uint)inputItemProperty.Error,
						dwPropertyID = (uint)inputItemProperty.PropertyID,
					};
					// some values only valid when hrErrorID is zero
					if (outputItemProperty.hrErrorID == OpcErrorCode.S_OK)
					{
						outputItemProperty.vtDataType = (ushort)inputItemProperty.PropertyInfo.DataType;
						outputItemProperty.szItemID = inputItemProperty.PropertyItemID;
						outputItemProperty.szDescription = inputItemProperty.PropertyInfo.Description;
						outputItemProperty.vValue = inputItemProperty.Value;
					}
					return outputItemProperty;
				});
		}
	}
}
