using System;
using System.Collections.Generic;
using System.Text;

using Torleren.Platform.Tasks;
using Torleren.Platform.PSI.Client.Interfaces;

using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da205;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;

namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// OPC Data Access 2.05A browsing proxy class.
    /// </summary>
    internal class Da205BrowseProxy : BrowseProxyBase, IDa205Browse
	{
		#region Private

		#region Inner Types

		/// <summary>
		/// Represents the state of the cache.
		/// </summary>
		private enum BrowseCacheState
		{
			/// <summary>
			/// Indicates that cache is invalidated.
			/// </summary>
			Invalid,
			/// <summary>
			/// Indicates that cache is busy updating.
			/// </summary>
			Busy,
			/// <summary>
			/// Indicates that cache is up-to-date.
			/// </summary>
			Valid
		}

		/// <summary>
		/// Delegate for the event <see cref="CachingCompleted"/>.
		/// </summary>
		/// <param name="success">True indicates cache succeeded while false indicates cache failed.</param>
		private delegate void CachingCompletedEventHandler(bool success);

		/// <summary>
		/// Represents a filter for getting the properties.
		/// </summary>
		private enum GetItemPropertiesMode
		{
			/// <summary>
			/// Indicates that the function should be returning item ID and error. LookupItemIDs.
			/// </summary>
			ReturnValues,
			/// <summary>
			/// Indicates that the function should be returned item IDs and error. QueryItemProperties and GetItemProperties.
			/// </summary>
			ReturnItemIDs
		}
		#endregion
		
		/// <summary>
		/// Field backing <see cref="_browsePosition"/>.
		/// </summary>
		private BrowsePosition _browsePosition;

		/// <summary>
		/// Field backing <see cref="_hierarchyCache"/>.
		/// </summary>
		private OpcTagHierarchy _hierarchyCache;

		/// <summary>
		/// Field backing <see cref="_tagCache"/>.
		/// </summary>
		private OPCTag[] _tagCache;

		/// <summary>
		/// Field backing <see cref="_tagCacheNameLookup"/>.
		/// </summary>
		private Dictionary<string, List<OPCTag>> _tagCacheNameLookup;

		/// <summary>
		/// Field backing <see cref="_cacheState"/>.
		/// </summary>
		private BrowseCacheState _cacheState;

		/// <summary>
		/// The IO context to keep track of asynchronous communications.
		/// Any results receive for an older context will be ignored/discarded.
		/// </summary>
		private ulong _currentIOContext;

		/// <summary>
		/// Raised when the caching of tags has completed.
		/// </summary>
		private event CachingCompletedEventHandler CachingCompleted;
		#endregion

		#region Protected

		/// <summary>
		/// Gets the category to use when logging using the logging macros.
		/// </summary>
		protected override string LoggingCategory
		{
			get { return "OpcDaBrowse205"; }
		}
		#endregion

		#region Public

		/// <summary>
		/// Initializes a new instance of the <see cref="Da205BrowseProxy"/> class with the specified task queue, tag browser factory, configuration and PSI client.
		/// </summary>
		/// <param name="taskQueue">The task queue that owns this <see cref="Da205BrowseProxy"/> and execute asynchronous OPC functions in a queued and serial order.</param>
		/// <param name="tagBrowseFactory">The tag browser factory used to create <see cref="ITagBrowser"/> in order to browse tags from WinPSI.</param>
		/// <param name="configuration">Represents the configuration of the server instance that owns this Da205BrowseProxy.</param>
		/// <param name="clientProxy">The client proxy that represent the server instance on connecting Winnpsi.</param>
		public Da205BrowseProxy(ITaskQueue taskQueue, ITagBrowseFactory tagBrowseFactory, IServerConfiguration configuration, IClientProxy clientProxy)
			: base(taskQueue, tagBrowseFactory, configuration, clientProxy)
		{
			_browsePosition = BrowsePosition.Root;
		}

		/// <summary>
		/// Finalises an instance of the <see cref="Da205BrowseProxy"/> class.
		/// </summary>
		~Da205BrowseProxy()
		{
		}

		/// <summary>
		/// Executes the OPC function IOPCBrowse2.BrowseOPCItemIDs asynchronously.
		/// If the <paramref name="browseFilterType"/> is OPC_BRANCH and this <see cref="Da205Browse"/> is OPC_BROWSE_FLAT, then S_OK will be returned with an empty list.
		/// If the <paramref name="filterCriteria"/> is empty string (string.Empty) or white-space or '*', then this function will return the full set of results, caching tags in case they are still up to date (in case they already in cached).
		/// </summary>
		/// <remarks>GetItemID must be called to obtain the fully qualified item ID to use when adding an item to an OPC Group.</remarks>
		/// <returns>A task that represents the progress of this function. Upon completion, <see cref="Task.Prop1"/> will contain the error result (<see cref="OpcError"/>), and <see cref="Task.Prop2"/> will contain the array of item data IDs (string[]) </returns>
		public Task<OpcError, string[]> BrowseOpcItemIDs(BrowseFilterType browseFilterType, string filterCriteria)
		{
            Task<OpcError, string[]> browseOpcItemIDsTask = new Task<OpcError, string[]>(OpcBrowseTaskQueue,
                delegate(Task<OpcError, string[]> browseOpcItemTask)
                {
                    if (IsReleased())
                    {
                        LogError("BrowseOpcItemIDs", "The function has been executed after Release.");
                        browseOpcItemTask.Prop1 = OpcError.E_FAIL;
                        browseOpcItemTask.Prop2 = null;
                        browseOpcItemTask.Complete();
                        return;
                    }

					// Hierarchy mode handles every filter type. In flat mode there are no
					// branches, so OPC_BRANCH falls through to an empty S_OK result and every
					// other filter type returns the flat tag list.
					if (Configuration.BrowseHierarchy == ScadaBrowseHierarchy.Hierarchy)
					{
						BrowseOpcItemIDsHierarchy(browseOpcItemTask, browseFilterType, filterCriteria);
					}
					else if (browseFilterType != BrowseFilterType.OPC_BRANCH)
					{
						BrowseOpcItemIDsFlat(browseOpcItemTask, filterCriteria);
					}
					else
					{
						browseOpcItemTask.Prop1 = OpcError.S_OK;
						browseOpcItemTask.Prop2 = new string[] { };
						browseOpcItemTask.Complete();
					}
                } );
            // The task is finished by Complete() in each branch or in an inner completion handler,
            // not when the delegate returns, because most paths wait on an inner browse first.
            browseOpcItemIDsTask.CompleteManually = true;
            return browseOpcItemIDsTask;
		}

		/// <summary>
		/// Executes the OPC function IOPCBrowse2.GetItemID asynchronously.
		/// The <paramref name="itemDataID"/> is expected to be a full item data ID (obtained from <see cref="BrowseOpcItemIDs"/>), not the bit you have appended to the branch with <see cref="ChangeBrowsePosition"/>.
		/// </summary>
		/// <returns>A task that represents the progress of this function. Upon completion, <see cref="Task.Prop1"/> will contain the error result (<see cref="OpcError"/>), and <see cref="Task.Prop2"/> will contain the fully qualified item ID (string).</returns>
		public Task<OpcError, string> GetItemID(string itemDataID)
		{
            Task<OpcError, string> itemIDTask = new Task<OpcError, string>(OpcBrowseTaskQueue,
                delegate(Task<OpcError, string> getItemIDTask)
                {
                    if (IsReleased())
                    {
                        LogError("GetItemID", "The function has been executed after Release.");
                        getItemIDTask.Prop1 = OpcError.E_FAIL;
                        getItemIDTask.Prop2 = string.Empty;
                        getItemIDTask.Complete();
                        return;
                    }
					if (Configuration.BrowseHierarchy == ScadaBrowseHierarchy.Hierarchy)
					{
						GetItemIDHierarchy(getItemIDTask, itemDataID);
					}
					else
					{
						GetItemIDFlat(getItemIDTask, itemDataID);
					}
                } );
            itemIDTask.CompleteManually = true;
            return itemIDTask;
		}

		/// <summary>
		/// Executes the OPC function IOPCBrowse2.ChangeBrowsePosition asynchronously.
		/// If browseDirection is OPC_BROWSE_TO and stringInput is empty (string.Empty) or white-space, then it reset browse position to the root.
		/// </summary>
		/// <returns>A task that represents the progress of this function. Upon completion, <see cref="Task.Prop1"/> will contain the error result (<see cref="OpcError"/>).</returns>
		public Task<OpcError> ChangeBrowsePosition(BrowseDirection browseDirection, string stringInput)
		{
            Task<OpcError> browsePositionTask = new Task<OpcError>(OpcBrowseTaskQueue,
                delegate(Task<OpcError> changeBrowsePositionTask)
                {
                    if (IsReleased())
                    {
                        LogError("ChangeBrowsePosition", "The function has been executed after Release.");
                        changeBrowsePositionTask.Prop1 = OpcError.E_FAIL;
                        changeBrowsePositionTask.Complete();
                        return;
                    }
					if (Configuration.BrowseHierarchy == ScadaBrowseHierarchy.Hierarchy)
					{
						switch (browseDirection)
						{
							case BrowseDirection.OPC_BROWSE_UP:
								BrowsePositionUp(changeBrowsePositionTask);
								break;
							case BrowseDirection.OPC_BROWSE_DOWN:
								BrowsePositionDown(changeBrowsePositionTask, stringInput);
								break;
							case BrowseDirection.OPC_BROWSE_TO:
								BrowsePositionTo(changeBrowsePositionTask, stringInput);
								break;
							default:
								changeBrowsePositionTask.Prop1 = OpcError.E_INVALIDARG;
								LogError("ChangeBrowsePosition", string.Format(
									"Invalid BrowseDirection={0}", changeBrowsePositionTask.Prop1.ToString()));
								changeBrowsePositionTask.Complete();
								break;
						}
					}
					else
					{
						changeBrowsePositionTask.Prop1 = OpcError.E_FAIL;
						LogError("ChangeBrowsePosition", string.Format(
							"ChangeBrowsePosition is not supported in FLAT namespace: Error={0}", changeBrowsePositionTask.Prop1.ToString()));
						changeBrowsePositionTask.Complete();
					}
				} );
            browsePositionTask.CompleteManually = true;
            return browsePositionTask;
		}

		/// <summary>
		/// Executes the OPC function IOPCItemProperties.QueryAvailableProperties asynchronously.
		/// </summary>
		/// <returns>A task that represents the progress of this function. Upon completion, <see cref="Task.Prop1"/> will contain the error result (<see cref="OpcError"/>), and <see cref="Task.Prop2"/> on success the array of item property (<see cref="OpcItemPropertyInternal"/>) that specified by the item whose <see cref="OpcItemPropertyInternal.PropertyID"/> is returned and the corresponding <see cref="OpcItemPropertyInternal.PropertyInfo"/> containes human-readable description of the property.</returns>
		public Task<OpcError, OpcItemPropertyInternal[]> QueryAvailableProperties(string itemID)
		{
			Task<OpcError, OpcItemPropertyInternal[]> availablePropertiesTask = new Task<OpcError, OpcItemPropertyInternal[]>(OpcBrowseTaskQueue,
				delegate(Task<OpcError, OpcItemPropertyInternal[]> queryAvailablePropertiesTask)
				{
					if (IsReleased())
					{
						LogError("QueryAvailableProperties", "The function has been executed after Release");
						queryAvailablePropertiesTask.Prop1 = OpcError.E_FAIL;
                        queryAvailablePropertiesTask.Prop2 = null;
						queryAvailablePropertiesTask.Complete();
						return;
					}
					QueryAvailableProperties(queryAvailablePropertiesTask, itemID);
				});
			availablePropertiesTask.CompleteManually = true;
			return availablePropertiesTask;
		}

		/// <summary>
		/// Executes the OPC function IOPCItemProperties.GetItemProperties asynchronously.
		/// </summary>
		/// <returns>A task that represents the progress of this function. Upon completion, <see cref="Task.Prop1"/> will contain the error result (<see cref="OpcError"/>), and <see cref="Task.Prop2"/>.
		/// On success, <see cref="Task.Prop1"/> (<see cref="OpcError"/>) is set to <see cref="OpcError.S_OK"/>, <see cref="Task.Prop2"/> is an array of resulting property data (that represented by <see cref="OpcItemPropertyInternal"/>): for each property, the corresponding <see cref="OpcItemPropertyInternal.PropertyID"/> is the PropertyID, and its <see cref="OpcItemPropertyInternal.Value"/> contains the value of the property, and associated <see cref="OpcItemPropertyInternal.Error"/> is a per property result (<see cref="OpcError"/>).
		/// If one or more properties failed, <see cref="Task.Prop1"/> is set to <see cref="OpcError.S_FALSE"/> and <see cref="Task.Prop2"/> still holds the per property results.
		/// On error, <see cref="Task.Prop1"/> is set to <see cref="OpcError.E_INVALIDARG"/> if <paramref name="propertyIDs"/> is invalid, <see cref="OpcError.OPC_E_INVALIDITEMID"/> if the <paramref name="itemID"/> is invalid, or <see cref="OpcError.E_FAIL"/> on failure, and <see cref="Task.Prop2"/> is set to null.</returns>
		public Task<OpcError, OpcItemPropertyInternal[]> GetItemProperties(string itemID, PropertyIDEnum[] propertyIDs)
		{
			Task<OpcError, OpcItemPropertyInternal[]> itemPropertiesTask = new Task<OpcError, OpcItemPropertyInternal[]>(OpcBrowseTaskQueue,
				delegate(Task<OpcError, OpcItemPropertyInternal[]> getItemPropertiesTask)
				{
					if (IsReleased())
					{
						LogError("GetItemProperties", "The function has been executed after Release.");
						getItemPropertiesTask.Prop1 = OpcError.E_FAIL;
						getItemPropertiesTask.Prop2 = null;
						getItemPropertiesTask.Complete();
						return;
					}
					GetItemProperties(getItemPropertiesTask, itemID, propertyIDs, "GetItemProperties", GetItemPropertiesMode.ReturnValues);
				});
			itemPropertiesTask.CompleteManually = true;
			return itemPropertiesTask;
		}

		/// <summary>
		/// Executes the OPC function IOPCItemProperties.LookupItemIDs asynchronously.
		/// </summary>
		/// <returns>A task that represents the progress of this function. Upon completion, <see cref="Task.Prop1"/> will contain the error result (<see cref="OpcError"/>), and <see cref="Task.Prop2"/>.
		/// On success, <see cref="Task.Prop1"/> (<see cref="OpcError"/>) is set to <see cref="OpcError.S_OK"/>, 
		/// If one or more properties failed, <see cref="Task.Prop1"/> is set to <see cref="OpcError.S_FALSE"/> and <see cref="Task.Prop2"/> still holds the per property results.
		/// On error, <see cref="Task.Prop1"/> is set to <see cref="OpcError.E_INVALIDARG"/> if <paramref name="propertyIDs"/> is invalid, <see cref="OpcError.OPC_E_INVALIDITEMID"/> if the <paramref name="itemID"/> is invalid, or <see cref="OpcError.E_FAIL"/> on failure, and <see cref="Task.Prop2"/> is set to null.</returns>
		public Task<OpcError, OpcItemPropertyInternal[]> LookupItemIDs(string itemID, PropertyIDEnum[] propertyIDs)
		{
			Task<OpcError, OpcItemPropertyInternal[]> itemIDsTask = new Task<OpcError, OpcItemPropertyInternal[]>(OpcBrowseTaskQueue,
				delegate(Task<OpcError, OpcItemPropertyInternal[]> lookupItemIDsTask)
				{
					if (IsReleased())
					{
						LogError("LookupItemIDs", "The function has been executed after Release.");
						lookupItemIDsTask.Prop1 = OpcError.E_FAIL;
						lookupItemIDsTask.Prop2 = null;
						lookupItemIDsTask.Complete();
						return;
					}
					GetItemProperties(lookupItemIDsTask, itemID, propertyIDs, "LookupItemIDs", GetItemPropertiesMode.ReturnItemIDs);
				});
			itemIDsTask.CompleteManually = true;
			return itemIDsTask;
		}

		#endregion

		#region Protected

		/// <summary>
		/// Cleanup this <see cref="Da205Proxy"/> if this proxy is owned by an UA session, or cleanup and prepare for exit if this proxy is owned by an OPC session.
		/// </summary>
		protected override void OnRelease()
		{
			_browsePosition = null;
			// Advancing the IO context makes any caching browse still in flight ignore its result.
			// BeginCaching compares its captured context against this value before calling
			// EndCaching.
			_currentIOContext++;
			CachingCompletedEventHandler cachingCompletedHandler = CachingCompleted;
			if (cachingCompletedHandler != null)
			{
				// Waiters on a caching pass that will now never report are released with failure,
				// so their tasks complete with E_FAIL instead of hanging.
				cachingCompletedHandler(false);
			}
			// Invalidation runs after the waiters are notified. A waiter that reads the cache
			// during the callback therefore sees the old state, although its failure path never
			// reads it.
			InvalidateCache();
			base.OnRelease();
		}

		/// <summary>
		/// Called when the client connection IOState is changed.
		/// </summary>
        protected override void OnClientIOStateChanged()
		{
			// A change in client IO state may change which tags are visible, so any caching result
			// begun under the old state is discarded by bumping the context.
			_currentIOContext++;
			if (_cacheState == BrowseCacheState.Valid)
			{
				// A valid cache is dropped and rebuilt lazily on the next browse. A cache that is
				// still being filled is restarted at once, because its current result will now be
				// ignored while waiters are still subscribed.
				InvalidateCache();
			}
			else if (_cacheState == BrowseCacheState.Busy)
			{
				BeginCaching();
			}
			base.OnClientIOStateChanged();
		}

		/// <summary>
		/// Gets the constructed hierarchy from cached tags.
		/// </summary>
		/// <returns>The cached hierarchy.</returns>
		protected Task<OpcError, OpcTagHierarchy> BrowseCachedHierarchy()
		{
			Task<OpcError, OpcTagHierarchy> browseCachedHierarchyTask = new Task<OpcError, OpcTagHierarchy>(OpcBrowseTaskQueue,
				delegate(Task<OpcError, OpcTagHierarchy> t)
				{
					// A valid cache answers synchronously. Otherwise the task waits on
					// CachingCompleted, so several requests made while caching share one browse.
					if (_cacheState == BrowseCacheState.Valid)
					{
						t.Prop1 = OpcError.S_OK;
						t.Prop2 = GetCachedHierarchy();
						t.Complete();
						return;
					}

					CachingCompletedEventHandler cachingCompletedHandler = null;
					cachingCompletedHandler = delegate(bool success)
					{
						// The handler detaches itself on first call so each request is answered
						// exactly once. Removing it during the raise is harmless because the
						// raisers invoke a copied delegate.
						CachingCompleted -= cachingCompletedHandler;
						if (success)
						{
							t.Prop1 = OpcError.S_OK;
							t.Prop2 = GetCachedHierarchy();
						}
						else
						{
							t.Prop1 = OpcError.E_FAIL;
							t.Prop2 = null;
						}
						t.Complete();
					};
					CachingCompleted += cachingCompletedHandler;

					// A Busy cache already has a browse running. Only an Invalid cache starts a
					// new one, which keeps it to one caching browse at a time.
					if (_cacheState == BrowseCacheState.Invalid)
					{
						BeginCaching();
					}
				} );
			browseCachedHierarchyTask.CompleteManually = true;
			return browseCachedHierarchyTask;
		}

		/// <summary>
		/// Gets the cached tags for the given tag name.
		/// If the <paramref name="tagName"/> is null, then it will return all cached tags (that is the full area or the complete data model).
		/// </summary>
		/// <param name="tagName">The cached tag name.</param>
		/// <returns>The array of cached tags.</returns>
		protected Task<OpcError, OPCTag[]> BrowseCachedTags()
		{
			return BrowseCachedTags(null);
		}

		protected Task<OpcError, OPCTag[]> BrowseCachedTags(string tagName)
		{
			Task<OpcError, OPCTag[]> browseCachedTagsTask = new Task<OpcError, OPCTag[]>(OpcBrowseTaskQueue,
				delegate(Task<OpcError, OPCTag[]> t)
				{
					if (_cacheState == BrowseCacheState.Valid)
					{
						//cached valid then simply retrieve from the local cache
						t.Prop1 = OpcError.S_OK;
						// A null name returns the whole cache. A name not in the lookup yields
						// null with S_OK, and callers treat that as "not found".
						t.Prop2 = tagName == null ? GetAllCachedTags() : GetCachedTagsByName(tagName);
						t.Complete();
						return;
					}
					CachingCompletedEventHandler cachingCompletedHandler = null;
					cachingCompletedHandler = delegate(bool success)
					{
						CachingCompleted -= cachingCompletedHandler;
						if (success)
						{
							t.Prop1 = OpcError.S_OK;
							t.Prop2 = tagName == null ? GetAllCachedTags() : GetCachedTagsByName(tagName);
						}
						else
						{
							t.Prop1 = OpcError.E_FAIL;
							t.Prop2 = null;
						}
						t.Complete();
					};
					CachingCompleted += cachingCompletedHandler;

					// Subscription happens before BeginCaching. If caching could complete inline,
					// the handler is already attached to receive the result.
					if (_cacheState == BrowseCacheState.Invalid)
					{
						//cache is invalid or is not running, call BeginCaching to re-caching tags
						BeginCaching();
					}
				} );
			browseCachedTagsTask.CompleteManually = true;
			return browseCachedTagsTask;
		}

        #endregion

		#region Private

		/// <summary>
		/// Browse the <see cref="OPCTag"/>s and converts them to data item IDs (<see cref="string"/>), then store in <see cref="OpcError"/> into the <paramref name="browseOpcItemTask"/> and complete the passed in task.
		/// </summary>
		/// <param name="browseOpcItemTask">The OpcTask (<see cref="Task"/>) that will be used to store the results.</param>
		/// <param name="browseFilterType">Filter for browsing the items (<see cref="BrowseFilterType"/>).</param>
		/// <param name="filterCriteria">Vendor specific filter.</param>
		private void BrowseOpcItemIDsHierarchy(Task<OpcError, string[]> browseOpcItemTask, BrowseFilterType browseFilterType, string filterCriteria)
		{
			LogBrief("BrowseOpcItemIDs", string.Format(
				"BrowseOpcItemIDs has started: BrowseFilter={0}, VendorFilter={1}",
				browseFilterType.ToString(),
				filterCriteria == string.Empty ? LOG_EMPTY : filterCriteria));

			Task<OpcError, OpcTagHierarchy> innerTask;
			// A filter of empty, white-space or "*" means everything and is served from the cache.
			// Any other filter goes to a live browse scoped to the current position.
			if (!string.IsNullOrWhiteSpace(filterCriteria) && filterCriteria.Trim() != "*")
			{
				StringBuilder organisedFilter = BuildTagBrowseFilterFromBrowsePosition(_browsePosition);
				if (!(string.IsNullOrWhiteSpace(organisedFilter.ToString())))
				{
					// The position filter and the client filter are joined with AND. For example,
					// "(cluster=C1)" and "Tag*" become "(cluster=C1) AND (Tag*)". At the root the
					// position filter is empty, so no AND is added.
					organisedFilter.Append(" AND ");
				}
				organisedFilter.AppendFormat("({0})", filterCriteria);

				innerTask = BrowseTagsAsHierarchy(organisedFilter.ToString(), null, false);
			}
			else
			{
				//return the full cached results
				innerTask = BrowseCachedHierarchy();
			}

			TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;
			tagBrowseCompletedHandler = delegate(ITask completedTask)
			{
				Task<OpcError, OpcTagHierarchy> t = completedTask as Task<OpcError, OpcTagHierarchy>;
				OpcError error = t.Prop1;
				OpcTagHierarchy hierarchy = t.Prop2;

				if (error == OpcError.S_OK)
				{
					//the node at current browse position
					HierarchyNode node = hierarchy.FindNodeByHierarchyName(_browsePosition);
					//branch and leaf nodes at node position
					HierarchyNode[] children = null;
					if (node != null)
					{
						// An unrecognised filter type leaves children null, which is reported as
						// E_INVALIDARG below.
						switch (browseFilterType)
						{
							case BrowseFilterType.OPC_BRANCH:
								children = node.GetChildren(false, false, true);
								break;
							case BrowseFilterType.OPC_LEAF:
								children = node.GetChildren(false, true, false);
								break;
							case BrowseFilterType.OPC_FLAT:
								children = node.GetChildren(true, true, false);
								break;
						}

						if (children != null)
						{
							if (children.Length > 0)
							{
								string[] result = new string[children.Length];
								for (int i = 0; i < children.Length; i++)
								{
									//exclude the node at current browse position
									string browsePosition = node.HierarchyName;
									// At the root, hierarchy names are returned whole. Below the
									// root they are made relative to the position.
									if (string.IsNullOrWhiteSpace(browsePosition))
									{
										//root browse position
										result[i] = children[i].HierarchyName;
									}
									else
									{
										//exclude current browse position
										//also exclude separator
										result[i] = children[i].HierarchyName.Substring(node.HierarchyName.Length + 1);
									}
								}
								browseOpcItemTask.Prop1 = OpcError.S_OK;
								browseOpcItemTask.Prop2 = result;
							}
							else
							{
								//nothing to return
								browseOpcItemTask.Prop1 = OpcError.S_FALSE;
								browseOpcItemTask.Prop2 = new string[] { };
							}
						}
						else
						{
							//unknown browse filter type
							browseOpcItemTask.Prop1 = OpcError.E_INVALIDARG;
							browseOpcItemTask.Prop2 = null;
						}
					}
					else
					{
						//current browse position does not exist
						browseOpcItemTask.Prop1 = OpcError.S_FALSE;
						browseOpcItemTask.Prop2 = new string[] { };
                    }
				}
				else
				{
					browseOpcItemTask.Prop1 = error;
					browseOpcItemTask.Prop2 = null;
				}

				if (browseOpcItemTask.Prop1 == OpcError.S_OK)
				{
					LogBrief("BrowseOpcItemIDs", string.Format(
						"BrowseOpcItemIDs has completed successfully: ItemDataCount={0}",
						browseOpcItemTask.Prop2.Length));

					for (int i = 0; i < browseOpcItemTask.Prop2.Length; i++)
					{
						LogVerbose("BrowseOpcItemIDs", string.Format(
							"Index={0}, ItemDataID={1}",
							i,
							browseOpcItemTask.Prop2[i] == string.Empty ? LOG_EMPTY : browseOpcItemTask.Prop2[i]));
					}
				}
				else
				{
					LogError("BrowseOpcItemIDs", string.Format(
						"BrowseOpcItemIDs has completed with error: Error={0}",
						browseOpcItemTask.Prop1.ToString()));
				}

				// The handler is unregistered before the outer task completes, so it runs only
				// once for this inner task.
				completedTask.Completed.Unregister(tagBrowseCompletedHandler);
				browseOpcItemTask.Complete();
			};
			innerTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCompletedHandler);
			innerTask.Enqueue();
		}

		/// <summary>
		/// Browse the <see cref="OPCTag"/>s and converts them to data item IDs (<see cref="string"/>), then store in <see cref="OpcError"/> into the <paramref name="browseOpcItemTask"/> and complete the passed in task.
		/// </summary>
		/// <param name="browseOpcItemTask">The OpcTask (<see cref="Task"/>) that will be used to store the results.</param>
		/// <param name="filterCriteria">Vendor specific filter.</param>
		private void BrowseOpcItemIDsFlat(Task<OpcError, string[]> browseOpcItemTask, string filterCriteria)
		{
			LogBrief("BrowseOpcItemIDs", string.Format(
				"BrowseOpcItemIDs has started: VendorFilter={0}",
				filterCriteria == string.Empty ? LOG_EMPTY : filterCriteria));

			Task<OpcError, OPCTag[]> innerTask = null;

			// The same wildcard rule as the hierarchy path applies: empty, white-space or "*"
			// returns the cached full list.
			if (!string.IsNullOrWhiteSpace(filterCriteria) && filterCriteria.Trim() != "*")
			{
				innerTask = BrowseTags(filterCriteria, null, false);
			}
			else
			{
				//return the full cached results
				innerTask = BrowseCachedTags();
			}

			TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;
			tagBrowseCompletedHandler = delegate(ITask completedTask)
			{
				Task<OpcError, OPCTag[]> t = completedTask as Task<OpcError, OPCTag[]>;
				OpcError error = t.Prop1;
				if (error == OpcError.S_OK)
				{
					OPCTag[] tags = t.Prop2;
					if (tags != null && tags.Length > 0)
					{
						string[] result = new string[tags.Length];
						for (int i = 0; i < tags.Length; i++)
						{
							// Flat item data IDs are the tag names themselves. A name that appears
							// on several cached tags is listed once per tag.
							result[i] = tags[i].TagName;
						}
						browseOpcItemTask.Prop1 = OpcError.S_OK;
						browseOpcItemTask.Prop2 = result;
					}
					else
					{
						browseOpcItemTask.Prop1 = OpcError.S_FALSE;
						browseOpcItemTask.Prop2 = new string[] { };
					}
				}
				else
				{
					browseOpcItemTask.Prop1 = error;
					browseOpcItemTask.Prop2 = null;
				}
				if (browseOpcItemTask.Prop1 == OpcError.S_OK)
				{
					LogBrief("BrowseOpcItemIDs", string.Format(
						"BrowseOpcItemIDs has completed successfully: ItemDataCount={0}",
						browseOpcItemTask.Prop2.Length));

					for (int i = 0; i < browseOpcItemTask.Prop2.Length; i++)
					{
						LogVerbose("BrowseOpcItemIDs", string.Format(
							"Index={0}, ItemDataID={1}",
							i,
							browseOpcItemTask.Prop2[i] == string.Empty ? LOG_EMPTY : browseOpcItemTask.Prop2[i]));
					}
				}
				else
				{
					LogError("BrowseOpcItemIDs", string.Format(
						"BrowseOpcItemIDs has completed with error: Error={0}",
						browseOpcItemTask.Prop1.ToString()));
				}

				completedTask.Completed.Unregister(tagBrowseCompletedHandler);
				browseOpcItemTask.Complete();
			};
			innerTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCompletedHandler);
			innerTask.Enqueue();
		}

		/// <summary>
		/// Separates the given <paramref name="itemDataID"/> into components hierarchically and if <paramref name="itemDataID"/> is valid in the constructed hierarchy structure (<see cref="OpcTagHierarchy"/>), then store in <see cref="OpcError"/> into the <paramref name="getItemIDTask"/> and complete the passed in task.
		/// </summary>
		/// <param name="getItemIDTask">The OpcTask (<see cref="Task"/>) that will be used to store the results.</param>
		/// <param name="itemDataID">The item data ID of the item that needs a fully qualified ID (<see cref="string"/>).</param>
		private void GetItemIDHierarchy(Task<OpcError, string> getItemIDTask, string itemDataID)
		{
			LogBrief("GetItemID", string.Format(
				"GetItemID has started: ItemDataID={0}",
				itemDataID == string.Empty ? LOG_EMPTY : itemDataID));

			Task<OpcError, OpcTagHierarchy> innerTask = BrowseCachedHierarchy();

			TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;
			tagBrowseCompletedHandler = delegate(ITask completedTask)
			{
				Task<OpcError, OpcTagHierarchy> t = completedTask as Task<OpcError, OpcTagHierarchy>;
				OpcError error = t.Prop1;
				OpcTagHierarchy hierarchy = t.Prop2;
				if (error == OpcError.S_OK)
				{
					string fullName = null;
					// An empty item data ID resolves the current browse position itself.
					if (string.IsNullOrWhiteSpace(itemDataID))
					{
						fullName = _browsePosition.ToString();
					}
					else
					{
						//root hierarchy name is string.Empty,
						//if _browsePosition is root then do not concatenate itemDataID to that.
						if (_browsePosition == BrowsePosition.Root)
						{
							fullName = itemDataID;
						}
						else
						{
							fullName = string.Format("{0}.{1}", _browsePosition.ToString(), itemDataID) ;
						}
					}
					HierarchyNode node = hierarchy.FindNodeByHierarchyName(fullName);
					if (node != null)
					{
						getItemIDTask.Prop1 = OpcError.S_OK;
						// The client receives the node's fully qualified name, which is what
						// AddItems expects, not the hierarchy name used for navigation.
						getItemIDTask.Prop2 = node.FullyQualifiedName;
					}
					else
					{
						getItemIDTask.Prop1 = OpcError.E_INVALIDARG;
						getItemIDTask.Prop2 = string.Empty;
					}
				}
				else
				{
					getItemIDTask.Prop1 = OpcError.E_FAIL;
					getItemIDTask.Prop2 = string.Empty;
				}

				if (getItemIDTask.Prop1 == OpcError.S_OK)
				{
					LogBrief("GetItemID", string.Format(
						"GetItemID has completed successfully: ItemID={0}",
						getItemIDTask.Prop2 == string.Empty ? LOG_EMPTY : getItemIDTask.Prop2));
				}
				else
				{
					LogError("GetItemID", string.Format(
						"GetItemID has completed with error: Error={0}",
						getItemIDTask.Prop1.ToString()));
				}

				completedTask.Completed.Unregister(tagBrowseCompletedHandler);
				getItemIDTask.Complete();
			};
			innerTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCompletedHandler);
			innerTask.Enqueue();
		}

		/// <summary>
		/// Separates the given <paramref name="itemDataID"/> into components and constructs a full item ID for the specified item. The constructed full item ID can then be passed to the server in AddItems.
		/// If <paramref name="itemDataID"/> is null or empty (string.Empty), then it complete the task with S_OK and set the Prop2 to empty (string.Empty) for the fully qualified item ID
		/// If <paramref name="itemDataID"/> is not a valid tag name, then it returns E_INVALIDARG.
		/// Otherwise it looks up the cache, and if the item data ID is in the cache, then returns the cached tag name; if not then returns E_INVALIDARG
		/// </summary>
		/// <param name="getItemIDTask">The OpcTask (<see cref="Task"/>) that will be used to store the results.</param>
		/// <param name="itemDataID">The item data ID of the item that needs a fully qualified ID (<see cref="string"/>).</param>
		private void GetItemIDFlat(Task<OpcError, string> getItemIDTask, string itemDataID)
		{
			LogBrief("GetItemID", string.Format(
				"GetItemID has started: ItemDataID={0}",
				itemDataID == string.Empty ? LOG_EMPTY : itemDataID));

			if (string.IsNullOrEmpty(itemDataID))
			{
				getItemIDTask.Prop1 = OpcError.S_OK;
				getItemIDTask.Prop2 = string.Empty;
				getItemIDTask.Complete();
				return;
			}

			TagInfo tag = TagInfo.TryCreateFromItemID(itemDataID);
			// The ID must parse as a tag and round-trip to the same tag name. Anything carrying
			// extra parts, or that parses differently, is rejected before the cache is searched.
			if (tag == null || tag.TagName != itemDataID)
			{
				getItemIDTask.Prop1 = OpcError.E_INVALIDARG;
				getItemIDTask.Prop2 = string.Empty;
				LogError("GetItemID", string.Format(
					"GetItemID has completed with error: Error={0}",
					getItemIDTask.Prop1.ToString()));
				getItemIDTask.Complete();
				return;
			}

			Task<OpcError, OPCTag[]> innerTask = BrowseCachedTags(itemDataID);

			TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;
			tagBrowseCompletedHandler = delegate(ITask completedTask)
			{
				Task<OpcError, OPCTag[]> t = completedTask as Task<OpcError, OPCTag[]>;
				OpcError error = t.Prop1;
				if (error == OpcError.S_OK)
				{
					OPCTag[] tags = t.Prop2;
					if (tags != null && tags.Length > 0)
					{
						getItemIDTask.Prop1 = OpcError.S_OK;
						// Several cached tags may share a name. Only the name is returned, so the
						// first one is enough.
						getItemIDTask.Prop2 = tags[0].TagName;
					}
					else
					{
						getItemIDTask.Prop1 = OpcError.E_INVALIDARG;
						getItemIDTask.Prop2 = string.Empty;
					}
				}
				else
				{
					getItemIDTask.Prop1 = OpcError.E_FAIL;
					getItemIDTask.Prop2 = string.Empty;
				}

				if (getItemIDTask.Prop1 == OpcError.S_OK)
				{
					LogBrief("GetItemID", string.Format(
						"GetItemID has completed successfully: ItemID={0}",
						getItemIDTask.Prop2 == string.Empty ? LOG_EMPTY : getItemIDTask.Prop2));
				}
				else
				{
					LogError("GetItemID", string.Format(
						"GetItemID has completed with error: Error={0}",
						getItemIDTask.Prop1.ToString()));
				}

				completedTask.Completed.Unregister(tagBrowseCompletedHandler);
				getItemIDTask.Complete();
			};
			innerTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCompletedHandler);
			innerTask.Enqueue();
		}

		/// <summary>
		/// Changes to a child position as specified by <paramref name="childBranchName"/> of the current position as returned by <see cref="BrowsePosition"/> then store in <see cref="OpcError"/> into the <paramref name="changeBrowsePositionTask"/> and complete the passed in task.
		/// </summary>
		/// <param name="changeBrowsePositionTask">The OpcTask (<see cref="Task"/>) that will be used to store the results.</param>
		/// <param name="childBranchName">The branch name to use when creating the new browse position (<see cref="string"/>).</param>
		private void BrowsePositionDown(Task<OpcError> changeBrowsePositionTask, string childBranchName)
		{
			LogBrief("ChangeBrowsePosition", string.Format(
				"BrowsePositionDown has started: OldBrowsePosition={0}, Input={1}",
				_browsePosition == BrowsePosition.Root ? LOG_ROOT : _browsePosition.ToString(),
				childBranchName == string.Empty ? LOG_EMPTY : childBranchName));

			// Moving down needs a child name. Blank input is rejected rather than treated as
			// staying put.
			if (string.IsNullOrWhiteSpace(childBranchName))
			{
				changeBrowsePositionTask.Prop1 = OpcError.E_INVALIDARG;
				LogError("ChangeBrowsePosition", string.Format(
					"BrowsePositionDown has completed with error: Error={0}",
					changeBrowsePositionTask.Prop1.ToString()));
				changeBrowsePositionTask.Complete();
				return;
			}

			Task<OpcError, OpcTagHierarchy> innerTask = BrowseCachedHierarchy();

			TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;
			tagBrowseCompletedHandler = delegate(ITask completedTask)
			{
				Task<OpcError, OpcTagHierarchy> t = completedTask as Task<OpcError, OpcTagHierarchy>;
				OpcError error = t.Prop1;
				OpcTagHierarchy hierarchy = t.Prop2;
				if (error == OpcError.S_OK)
				{
					HierarchyNode node = hierarchy.FindNodeByHierarchyName(_browsePosition);
					if (node != null && node.Type == HierarchyNode.NodeType.Branch)
					{
						BranchNode branch = (BranchNode)node;
						// The name is looked up only among the direct child branches of the
						// current position, so a leaf name or a deeper path yields E_INVALIDARG.
						BranchNode child = branch.GetChildBranch(childBranchName);
						if (child != null)
						{
							// The position is changed only on success. Any failure leaves the
							// previous position in place.
							_browsePosition = child.HierarchyName;
							changeBrowsePositionTask.Prop1 = OpcError.S_OK;
						}
						else
						{
							changeBrowsePositionTask.Prop1 = OpcError.E_INVALIDARG;
						}
					}
					else
					{
						changeBrowsePositionTask.Prop1 = OpcError.E_FAIL;
					}
				}
				else
				{
					changeBrowsePositionTask.Prop1 = OpcError.E_FAIL;
				}

				if (changeBrowsePositionTask.Prop1 == OpcError.S_OK)
				{
					LogBrief("ChangeBrowsePosition", string.Format(
						"BrowsePositionDown has completed successfully: NewBrowsePosition={0}",
						_browsePosition == BrowsePosition.Root ? LOG_ROOT : _browsePosition.ToString()));
				}
				else
				{
					LogError("ChangeBrowsePosition", string.Format(
						"BrowsePositionDown has completed with error: Error={0}",
						changeBrowsePositionTask.Prop1.ToString()));
				}

				completedTask.Completed.Unregister(tagBrowseCompletedHandler);
				changeBrowsePositionTask.Complete();
			};
			innerTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCompletedHandler);
			innerTask.Enqueue();
		}

		/// <summary>
		/// Make the browse position equal to the specified position as specified by <paramref name="branchName"/>.
		/// </summary>
		/// <param name="changeBrowsePositionTask">The OpcTask (<see cref="Task"/>) that will be used to store the results.</param>
		/// <param name="branchName">The branch name to use when creating the new browse position (<see cref="string"/>).</param>
		private void BrowsePositionTo(Task<OpcError> changeBrowsePositionTask, string branchName)
		{
			LogBrief("ChangeBrowsePosition", string.Format(
				"BrowsePositionTo has started: OldBrowsePosition={0}, Input={1}",
				_browsePosition == BrowsePosition.Root ? LOG_ROOT : _browsePosition.ToString(),
				branchName == string.Empty ? LOG_EMPTY : branchName));

			// A blank target resets to the root without consulting the cache, so it succeeds even
			// while caching would fail.
			if (string.IsNullOrWhiteSpace(branchName))
			{
				_browsePosition = BrowsePosition.Root;
				changeBrowsePositionTask.Prop1 = OpcError.S_OK;
				LogBrief("ChangeBrowsePosition", string.Format(
					"BrowsePositionTo has completed successfully: NewBrowsePosition={0}",
					LOG_ROOT));
				changeBrowsePositionTask.Complete();
				return;
			}

			Task<OpcError, OpcTagHierarchy> innerTask = BrowseCachedHierarchy();

			TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;
			tagBrowseCompletedHandler = delegate(ITask completedTask)
			{
				Task<OpcError, OpcTagHierarchy> t = completedTask as Task<OpcError, OpcTagHierarchy>;
				OpcError error = t.Prop1;
				OpcTagHierarchy hierarchy = t.Prop2;
				if (error == OpcError.S_OK)
				{
					// Unlike moving down, the target is a fully qualified name searched across the
					// whole hierarchy, and it must name a branch, not a leaf.
					HierarchyNode node = hierarchy.FindNodeByFullyQualifiedName(branchName);
					if (node != null && node.Type == HierarchyNode.NodeType.Branch)
					{
						_browsePosition = node.HierarchyName;
						changeBrowsePositionTask.Prop1 = OpcError.S_OK;
					}
					else
					{
						changeBrowsePositionTask.Prop1 = OpcError.E_INVALIDARG;
					}
				}
				else
				{
					changeBrowsePositionTask.Prop1 = OpcError.E_FAIL;
				}

				if (changeBrowsePositionTask.Prop1 == OpcError.S_OK)
				{
					LogBrief("ChangeBrowsePosition", string.Format(
						"BrowsePositionTo has completed successfully: NewBrowsePosition={0}",
						_browsePosition.ToString()));
				}
				else
				{
					LogError("ChangeBrowsePosition", string.Format(
						"BrowsePositionTo has completed with error: Error={0}",
						changeBrowsePositionTask.Prop1.ToString()));
				}

				completedTask.Completed.Unregister(tagBrowseCompletedHandler);
				changeBrowsePositionTask.Complete();
			};
			innerTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCompletedHandler);
			innerTask.Enqueue();
		}

		/// <summary>
		/// Change to the parent position of the current position as returned by <see cref="BrowsePosition"/> then store in <see cref="OpcError"/> into the <paramref name="changeBrowsePositionTask"/> and complete the passed in task.
		/// </summary>
		/// <param name="changeBrowsePositionTask">The OpcTask (<see cref="Task"/>) that will be used to store the results.</param>
		private void BrowsePositionUp(Task<OpcError> changeBrowsePositionTask)
		{
			LogBrief("ChangeBrowsePosition", string.Format(
				"BrowsePositionUp has started: OldBrowsePosition={0}",
				_browsePosition == BrowsePosition.Root ? LOG_ROOT : _browsePosition.ToString()));

			// The root has no parent, so moving up from it fails without any browse.
			if (_browsePosition == BrowsePosition.Root)
			{
				changeBrowsePositionTask.Prop1 = OpcError.E_FAIL;
				LogError("ChangeBrowsePosition", string.Format(
					"BrowsePositionUp has completed with error: Error={0}",
					changeBrowsePositionTask.Prop1.ToString()));
				changeBrowsePositionTask.Complete();
				return;
			}

			Task<OpcError, OpcTagHierarchy> innerTask = BrowseCachedHierarchy();

			TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;
			tagBrowseCompletedHandler = delegate(ITask completedTask)
			{
				Task<OpcError, OpcTagHierarchy> t = completedTask as Task<OpcError, OpcTagHierarchy>;
				OpcError error = t.Prop1;
				OpcTagHierarchy hierarchy = t.Prop2;
				if (error == OpcError.S_OK)
				{
					HierarchyNode node = hierarchy.FindNodeByHierarchyName(_browsePosition);
					if (node != null && node.Type == HierarchyNode.NodeType.Branch)
					{
						//parent node will be null or the branch node
						HierarchyNode parent = node.Parent;
						// A branch below the root is expected to have a parent. A null parent is
						// reported as E_FAIL, and the position is kept.
						if (parent != null)
						{
							_browsePosition = parent.HierarchyName;
							changeBrowsePositionTask.Prop1 = OpcError.S_OK;
						}
						else
						{
							changeBrowsePositionTask.Prop1 = OpcError.E_FAIL;
						}
					}
					else
					{
						changeBrowsePositionTask.Prop1 = OpcError.E_FAIL;
					}
				}
				else
				{
					changeBrowsePositionTask.Prop1 = OpcError.E_FAIL;
				}

				if (changeBrowsePositionTask.Prop1 == OpcError.S_OK)
				{
					LogBrief("ChangeBrowsePosition", string.Format(
						"BrowsePositionUp has completed successfully: NewBrowsePosition={0}",
								_browsePosition == BrowsePosition.Root ? LOG_ROOT : _browsePosition.ToString()));
				}
				else
				{
					LogError("ChangeBrowsePosition", string.Format(
						"BrowsePositionUp has completed with error: Error={0}",
						changeBrowsePositionTask.Prop1.ToString()));
				}

				completedTask.Completed.Unregister(tagBrowseCompletedHandler);
				changeBrowsePositionTask.Complete();
			};
			innerTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCompletedHandler);
			innerTask.Enqueue();
		}

		private void QueryAvailableProperties(Task<OpcError, OpcItemPropertyInternal[]> queryAvailablePropertiesTask, string itemID)
		{
			LogBrief("QueryAvailableProperties", string.Format(
				"QueryAvailableProperties has started: ItemID={0}",
				itemID == null || string.IsNullOrWhiteSpace(itemID) ? LOG_EMPTY : itemID));

			// The item ID must parse to include tag information before any browse is issued.
			// Otherwise the result is OPC_E_INVALIDITEMID.
			ItemIDInfo itemIDInfo = ItemIDInfo.TryCreateFromItemID(itemID);
			if (itemIDInfo == null || itemIDInfo.TagInfo == null)
			{
				queryAvailablePropertiesTask.Prop1 = OpcError.OPC_E_INVALIDITEMID;
                queryAvailablePropertiesTask.Prop2 = null;
				LogError("QueryAvailableProperties", string.Format(
					"QueryAvailableProperties has completed with error: Error={0}",
					queryAvailablePropertiesTask.Prop1.ToString()));
				queryAvailablePropertiesTask.Complete();
				return;
			}

			string filter = BrowseProxyBase.BuildTagBrowseFilterFromItemID(itemIDInfo);

			PropertyIDEnum[] propertyIDs = GetAllAvailablePropertyIDs();

			// All known property IDs are requested so that the tag's valid properties can be
			// listed. Values are not needed, so the last argument is false.
			Task<OpcError, OPCTag[]> innerTask = BrowseTags(filter, propertyIDs, false);

			TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;
			tagBrowseCompletedHandler = delegate(ITask completedTask)
			{
				Task<OpcError, OPCTag[]> t = completedTask as Task<OpcError, OPCTag[]>;
				OpcError error = t.Prop1;
				if (error == OpcError.S_OK)
				{
					if (t.Prop2 != null)
					{
						List<OPCTag> tags = new List<OPCTag>(t.Prop2);
						// The filter may match several tags, so the exact one is picked by item
						// ID. No match gives OPC_E_UNKNOWNITEMID.
						OPCTag tag = BrowseProxyBase.FindTagByItemID(tags, itemIDInfo);
						if (tag != null)
						{
							queryAvailablePropertiesTask.Prop1 = OpcError.S_OK;
							queryAvailablePropertiesTask.Prop2 = QueryAvailablePropertiesFromTag(tag);
						}
						else
						{
							queryAvailablePropertiesTask.Prop1 = OpcError.OPC_E_UNKNOWNITEMID;
							queryAvailablePropertiesTask.Prop2 = null;
						}
					}
					else
					{
						queryAvailablePropertiesTask.Prop1 = OpcError.E_FAIL;
						queryAvailablePropertiesTask.Prop2 = null;
					}
				}
				else
				{
					queryAvailablePropertiesTask.Prop1 = OpcError.E_FAIL;
					queryAvailablePropertiesTask.Prop2 = null;
				}

				if (queryAvailablePropertiesTask.Prop1 == OpcError.S_OK)
				{
					LogBrief("QueryAvailableProperties", string.Format(
						"QueryAvailableProperties has completed successfully."));
				}
				else
				{
					LogError("QueryAvailableProperties", string.Format(
						"QueryAvailableProperties has completed with error: Error={0}",
						queryAvailablePropertiesTask.Prop1.ToString()));
				}

				completedTask.Completed.Unregister(tagBrowseCompletedHandler);
				queryAvailablePropertiesTask.Complete();
			};

			innerTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCompletedHandler);
			innerTask.Enqueue();
		}

		/// <summary>
		/// Converts properties in given <paramref name="tag"/> from System Platform tag definition to OPC Data Access 2.05A's definitions.
		/// Invalid properties will be filtered literally, namely, any <see cref="OpcItemPropertyInternal.PropertyID"/> is null will not included,
		/// any error is returned per property is not filtered out, the caller is responsible to check the error and handled.
		/// </summary>
		/// <param name="tag"></param>
		/// <returns></returns>
		private OpcItemPropertyInternal[] QueryAvailablePropertiesFromTag(OPCTag tag)
		{
			// Only the tag's valid properties are reported, each with its ID and description.
			OPCTagProperty[] properties = tag.ValidProperties;

			OpcItemPropertyInternal[] result = new OpcItemPropertyInternal[properties.Length];
			for (int i = 0; i < result.Length; i++)
			{
				result[i].PropertyID = properties[i].PropertyID;
				result[i].PropertyInfo = properties[i].PropertyInfo;
			}

			return result;
		}

		/// <summary>
		/// Gets  item properties for the given <paramref name="itemID"/>.
		/// </summary>
		/// <param name="getItemPropertiesTask"></param>
		/// <param name="propertyIDs">The properties that requested to query.</param>
		/// <param name="functionName">the caller function name.</param>
		/// <param name="mode">The returned entity for the Item Properties, see also <see cref="GetItemPropertiesMode"/>.</param>
		private void GetItemProperties(Task<OpcError, OpcItemPropertyInternal[]> getItemPropertiesTask, string itemID, PropertyIDEnum[] propertyIDs, string functionName, GetItemPropertiesMode mode)
		{
			LogBrief(functionName, string.Format(
				"{0} has started: ItemID={1}",
				functionName,
				itemID == null || string.IsNullOrWhiteSpace(itemID) ? LOG_EMPTY : itemID));

			// An empty or null property list is an argument error and is checked before the item
			// ID.
			if (propertyIDs == null || propertyIDs.Length == 0)
			{
				getItemPropertiesTask.Prop1 = OpcError.E_INVALIDARG;
				getItemPropertiesTask.Prop2 = null;
				LogError("GetItemProperties", string.Format(
					"GetItemProperties has completed with error: Error={0}",
					getItemPropertiesTask.Prop1.ToString()));
				getItemPropertiesTask.Complete();
				return;
			}

			ItemIDInfo itemIDInfo = ItemIDInfo.TryCreateFromItemID(itemID);
			if (itemIDInfo == null || itemIDInfo.TagInfo == null)
			{
				getItemPropertiesTask.Prop1 = OpcError.OPC_E_INVALIDITEMID;
				getItemPropertiesTask.Prop2 = null;
				LogError("GetItemProperties", string.Format(
					"GetItemProperties has completed with error: Error={0}",
					getItemPropertiesTask.Prop1.ToString()));
				getItemPropertiesTask.Complete();
				return;
			}

			string filter = BrowseProxyBase.BuildTagBrowseFilterFromItemID(itemIDInfo);

			// Property values are fetched only for GetItemProperties. LookupItemIDs needs just the
			// per-property errors and builds item IDs locally.
			Task<OpcError, OPCTag[]> innerTask = BrowseTags(filter, propertyIDs, mode == GetItemPropertiesMode.ReturnValues);

			TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;
			tagBrowseCompletedHandler = delegate(ITask completedTask)
			{
				Task<OpcError, OPCTag[]> t = completedTask as Task<OpcError, OPCTag[]>;
				OpcError error = t.Prop1;
				if (error == OpcError.S_OK)
				{
					if (t.Prop2 != null)
					{
						List<OPCTag> tags = new List<OPCTag>(t.Prop2);
						OPCTag tag = BrowseProxyBase.FindTagByItemID(tags, itemIDInfo);
						if (tag != null)
						{
                            bool hasError;
                            getItemPropertiesTask.Prop2 = GetItemPropertiesFromTag(tag, mode, out hasError);
                            // S_FALSE signals that at least one entry carries an error while the
                            // array is still returned. S_OK means every entry succeeded.
                            getItemPropertiesTask.Prop1 = hasError ? OpcError.S_FALSE : OpcError.S_OK; 
						}
						else
						{
							getItemPropertiesTask.Prop1 = OpcError.OPC_E_UNKNOWNITEMID;
							getItemPropertiesTask.Prop2 = null;
						}
					}
					else
					{
						getItemPropertiesTask.Prop1 = OpcError.E_FAIL;
						getItemPropertiesTask.Prop2 = null;
					}
				}
				else
				{
					getItemPropertiesTask.Prop1 = OpcError.E_FAIL;
					getItemPropertiesTask.Prop2 = null;
				}

				if (getItemPropertiesTask.Prop1 == OpcError.S_OK)
				{
					LogBrief("GetItemProperties", string.Format(
						"GetItemProperties has completed successfully."));
				}
				else
				{
					LogError("GetItemProperties", string.Format(
						"GetItemProperties has completed with error: Error={0}",
						getItemPropertiesTask.Prop1.ToString()));
				}

				completedTask.Completed.Unregister(tagBrowseCompletedHandler);
				getItemPropertiesTask.Complete();
			};

			innerTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCompletedHandler);
			innerTask.Enqueue();
		}

		/// <summary>
		/// Gets item properties  from the given <paramref name="tag"/>.
		/// </summary>
		/// <param name="tag"></param>
		/// <param name="mode"></param>
        /// <param name="hasError"></param>
		/// <returns></returns>
        private OpcItemPropertyInternal[] GetItemPropertiesFromTag(OPCTag tag, GetItemPropertiesMode mode, out bool hasError)
		{
            hasError = false;

            OpcItemPropertyInternal[] result = new OpcItemPropertyInternal[tag.Properties.Length];
			for (int i = 0; i < tag.Properties.Length; i++)
			{
				result[i].PropertyID = tag.Properties[i].PropertyID;
				if (mode == GetItemPropertiesMode.ReturnValues)
				{
					result[i].Value = tag.Properties[i].Value;
					result[i].Error = tag.Properties[i].Error;
				}
				else if (mode == GetItemPropertiesMode.ReturnItemIDs)
				{
					//item properties return ItemIDs
					if (tag.Properties[i].Error == OpcError.S_OK)
					{
						// A null property item ID means this property has no addressable item of
						// its own.
						result[i].PropertyItemID = BuildPropertyItemID(tag.Properties[i].PropertyID, tag.ClusterName, tag.TagName);

						OpcError propError = OpcError.S_OK;
						if (result[i].PropertyItemID == null)
						{
							switch (tag.Properties[i].PropertyID)
							{
								// These properties describe the item value itself and have no
								// separate item ID, so they get OPC_E_INVALID_PID. Any other
								// property without an ID gets E_FAIL.
								case PropertyIDEnum.PID_DATATYPE:
								case PropertyIDEnum.PID_ITEM_VALUE:
								case PropertyIDEnum.PID_ITEM_QUALITY:
								case PropertyIDEnum.PID_ITEM_TIMESTAMP:
								case PropertyIDEnum.PID_ITEM_ACCESS_RIGHTS:
								case PropertyIDEnum.PID_SERVER_SCAN_RATE:
									propError = OpcError.OPC_E_INVALID_PID;
									break;
								default:
									propError = OpcError.E_FAIL;
									break;
							}
						}
						result[i].Error = propError;
					}
					else
					{
						// A property that already failed during the browse keeps its original
						// error and gets no item ID.
						result[i].PropertyItemID = null;
						result[i].Error = tag.Properties[i].Error;
					}
				}

                if (result[i].Error != OpcError.S_OK)
                {
                    hasError = true;
                }
			}
            return result;
		}

		/// <summary>
		/// Executes the caching.
		/// </summary>
		private void BeginCaching()
		{
			// The context is captured at start. The result is applied only if no release or
			// IO-state change has advanced it meanwhile.
			ulong ioContext = _currentIOContext;
			_cacheState = BrowseCacheState.Busy;

			// An empty filter browses every tag, which becomes the complete cache.
			Task<OpcError, OPCTag[]> innerTask = BrowseTags(string.Empty, null, false);
			TaskCallbackMethod<ITask> browseTagsCallback = null;
			browseTagsCallback = delegate(ITask myTask)
			{
				innerTask.Completed.Unregister(browseTagsCallback);
				// A stale result is dropped silently. Waiters stay subscribed for the restarted
				// pass, or have already been failed by OnRelease.
				if (ioContext == _currentIOContext)
				{
					Task<OpcError, OPCTag[]> t = myTask as Task<OpcError, OPCTag[]>;
					EndCaching(t.Prop1, t.Prop2);
				}
			};
			innerTask.Completed.Register(OpcBrowseTaskQueue, browseTagsCallback);
			innerTask.Enqueue();
		}

		/// <summary>
		/// Callback method to process the caching results.
		/// </summary>
		/// <param name="error">OPC error status <see cref="OpcError"/>.</param>
		/// <param name="tags">Cached tags, may be null.</param>
		private void EndCaching(OpcError error, OPCTag[] tags)
		{
			bool cacheSucceeded = error == OpcError.S_OK;
			// State and data are set before CachingCompleted is raised, so handlers that read the
			// cache see Valid and the new contents.
			_cacheState = cacheSucceeded ? BrowseCacheState.Valid : BrowseCacheState.Invalid;
			_tagCache = cacheSucceeded ? tags : null;
			_tagCacheNameLookup = cacheSucceeded ? new Dictionary<string, List<OPCTag>>() : null;

			if (Configuration.BrowseHierarchy == ScadaBrowseHierarchy.Hierarchy)
			{
				// The hierarchy is built only in hierarchy mode. In flat mode it keeps whatever
				// value it held before.
				_hierarchyCache = cacheSucceeded ? new OpcTagHierarchy(_tagCache) : null;
			}

			if (cacheSucceeded && _tagCache != null)
			{
				// Tags are grouped by full name because names may repeat. The list keeps them in
				// cache order.
				for (int i = 0; i < _tagCache.Length; i++)
				{
					string fullName = _tagCache[i].TagName;
					List<OPCTag> sameNameTags;
					if (!_tagCacheNameLookup.TryGetValue(fullName, out sameNameTags))
					{
						sameNameTags = new List<OPCTag>();
						_tagCacheNameLookup.Add(fullName, sameNameTags);
					}
					sameNameTags.Add(_tagCache[i]);
				}
			}

			CachingCompletedEventHandler cachingCompletedHandler = CachingCompleted;
			if (cachingCompletedHandler != null)
			{
				// Raised after the cache fields are updated. Each subscribed waiter removes itself
				// inside this call.
				cachingCompletedHandler(cacheSucceeded);
			}
		}

		/// <summary>
		/// Invalidates the cache.
		/// </summary>
		private void InvalidateCache()
		{
			_cacheState = BrowseCacheState.Invalid;
			_hierarchyCache = null;
			_tagCache = null;
			_tagCacheNameLookup = null;
		}

		/// <summary>
		/// Gets an <see cref="OPCTag"/> (in <see cref="Array"/>) with the specified full name (<see cref="OPCTag.TagName"/>) from cache.
		/// </summary>
		/// <param name="tagName">The full name (<see cref="OPCTag.TagName"/>) of the tag can contains any number (and type) of properties.</param>
		/// <returns>An <see cref="Array"/> of <see cref="OPCTag"/>, or null if the tag (<paramref name="tagName"/>) is not cached or invalid.</returns>
		private OPCTag[] GetCachedTagsByName(string tagName)
		{
			// A cache that is not Valid yields null, the same as an unknown name.
			if (_cacheState != BrowseCacheState.Valid)
			{
				return null;
			}
			List<OPCTag> tags;
			if (!_tagCacheNameLookup.TryGetValue(tagName, out tags))
			{
				return null;
			}
			return tags.ToArray();
		}

		/// <summary>
		/// Gets all cached tags, that is the complete data model.
		/// </summary>
		/// <returns>An array of cached tags, or null if the cache is invalid.</returns>
		private OPCTag[] GetAllCachedTags()
		{
			if (_cacheState != BrowseCacheState.Valid)
			{
				return null;
			}
			return _tagCache;
		}

		/// <summary>
		/// Gets the constructed cached hierarchy.
		/// </summary>
		/// <returns>The hierarchy cache.</returns>
		private OpcTagHierarchy GetCachedHierarchy()
		{
			if (_cacheState != BrowseCacheState.Valid)
			{
				return null;
			}
			return _hierarchyCache;
		}

		/// <summary>
		/// Build tag browse filter with current <see cref="BrowsePosition"/>.
		/// </summary>
		/// <param name="browsePosition"></param>
		/// <returns></returns>
		private static StringBuilder BuildTagBrowseFilterFromBrowsePosition(BrowsePosition browsePosition)
		{
			StringBuilder organisedFilter = new StringBuilder();

			// The root adds no constraint. The empty builder tells the caller not to prepend an
			// AND.
			if (browsePosition == BrowsePosition.Root)
			{
				return organisedFilter;
			}

			if (browsePosition.ClusterString != string.Empty)
			{
				organisedFilter.AppendFormat("({0}={1})", "cluster", browsePosition.ClusterString);
			}

			if (browsePosition.EquipmentString != string.Empty)
			{
				if (!(string.IsNullOrWhiteSpace(organisedFilter.ToString())))
				{
					organisedFilter.Append(" AND ");
				}
				// The equipment term matches everything beneath that equipment through the ".*"
				// suffix. For example, "Pump1" becomes "(equipment=Pump1.*)".
				organisedFilter.AppendFormat("({0}={1}.*)", "equipment", browsePosition.EquipmentString);
			}

			return organisedFilter;
		}
		#endregion
	}
}
