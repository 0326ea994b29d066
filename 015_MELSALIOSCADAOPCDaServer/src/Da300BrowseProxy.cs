/*
 * Serves OPC DA 3.0 browse and item-property requests by querying tags through inherited helpers
 * and shaping the results into OPC browse elements and property lists. Browse and GetProperties
 * each return a task bound to the browse task queue, and its delegate first checks for release and
 * then hands off to a private worker. The configured browse hierarchy decides whether Browse reads
 * a tag hierarchy or a flat tag list. Each worker starts an inner tag task and completes the outer
 * task from that task's completion handler. Matches beyond the element limit are kept in a
 * continuation-point store so later Browse calls can page through them, and OnRelease drops that
 * store.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.PSI.Client.Interfaces;

using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.Da300;

namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// Browse proxy for the DA 3.0 interface; construction, task queueing and tag queries come from
    /// BrowseProxyBase, and this class adds paging and the mapping of tags to OPC results.
    /// </summary>
    internal class Da300BrowseProxy : BrowseProxyBase, IDa300Browse
    {
        /// <summary>
        /// Category name passed with every LogBrief, LogVerbose and LogError call made by this
        /// class.
        /// </summary>
        protected override string LoggingCategory { get { return "OpcDaBrowse300"; } }

        /// <summary>
        /// Holds leftover browse elements between Browse calls, keyed by continuation-point string;
        /// it is created in the constructor and set to null in OnRelease, which is why the result
        /// builders check it for null.
        /// </summary>
        private BrowseContinuationPoints _continuationPoints = null;

        #region Constructors

        public Da300BrowseProxy(
            ITaskQueue taskQueue,
            ITagBrowseFactory tagBrowseFactory,
            IServerConfiguration configuration,
            IClientProxy clientProxy )
            :
            base( taskQueue, tagBrowseFactory, configuration, clientProxy )
        {
            _continuationPoints = new BrowseContinuationPoints();
        }

        #endregion

        #region IBrowse implementation

        /// <summary>
        /// Builds the browse task without enqueuing it; all work runs later inside the delegate on
        /// OpcBrowseTaskQueue, so arguments are captured by the closure and read only when the task
        /// executes.
        /// </summary>
        public Task<OpcError /* error */, BrowseOutput /* output */> Browse(
           string itemID,
           string continuationPoint,
           uint maxElementsReturned,
           OpcBrowseFilter browseFilter,
           string elementNameFilter,
           string vendorFilter,
           bool returnAllProperties,
           bool returnPropertyValues,
           PropertyIDEnum[] propertyIDs )
        {
            Task<OpcError, BrowseOutput> browseTask = new Task<OpcError, BrowseOutput>(
                this.OpcBrowseTaskQueue,
                delegate( Task<OpcError, BrowseOutput> task )
                {
                    // The release check runs when the task executes, not when it is created, so a
                    // task built before Release and run after it still completes with E_FAIL
                    // instead of touching released state.
                    if (IsReleased())
                    {
                        LogError( "Browse", "The function has been executed after Release" );

                        task.Prop1 = OpcError.E_FAIL;
                        task.Prop2 = null;
                        // Complete must be called explicitly here because CompleteManually is set
                        // on this task; returning without it would leave the caller's task
                        // pending.
                        task.Complete();
                        return;
                    }

                    // The configured browse hierarchy picks the worker; both workers take the same
                    // arguments and complete the task themselves, some only later from a tag-task
                    // callback.
                    if (Configuration.BrowseHierarchy == ScadaBrowseHierarchy.Hierarchy)
                        BrowseAsHierarchy( task, itemID, continuationPoint, maxElementsReturned,
                            browseFilter, elementNameFilter, vendorFilter, returnAllProperties, returnPropertyValues, propertyIDs );
                    else
                        BrowseAsFlat( task, itemID, continuationPoint, maxElementsReturned,
                            browseFilter, elementNameFilter, vendorFilter, returnAllProperties, returnPropertyValues, propertyIDs );
                } );
            // With manual completion, the task does not finish when the delegate returns; it
            // finishes only when a worker or one of its callbacks calls Complete, which lets the
            // result arrive after the asynchronous tag query.
            browseTask.CompleteManually = true;

            return browseTask;
        }

        /// <summary>
        /// Queues a property lookup for several item IDs at once; the per-item results come back in
        /// an array that lines up with itemIDs by index.
        /// </summary>
        public Task<OpcError /* error */, OpcItemPropertiesInternal[] /* output */> GetProperties(
            string[] itemIDs,
            PropertyIDEnum[] propertyIDs,
            bool bReturnPropertyValues )
        {
            Task<OpcError, OpcItemPropertiesInternal[]> getPropertiesTask = new Task<OpcError, OpcItemPropertiesInternal[]>(
                this.OpcBrowseTaskQueue,
                delegate( Task<OpcError, OpcItemPropertiesInternal[]> task )
                {
                    if (IsReleased())
                    {
                        LogError( "GetProperties", "The function has been executed after Release" );

                        task.Prop1 = OpcError.E_FAIL;
                        task.Prop2 = null;
                        task.Complete();
                        return;
                    }

                    // Calls the private overload that takes the task as its first parameter; that
                    // method completes the task on every path.
                    GetProperties( task, itemIDs, propertyIDs, bReturnPropertyValues );
                } );
            getPropertiesTask.CompleteManually = true;

            return getPropertiesTask;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Clears the continuation-point store before base release, so result builders that have
        /// already started see null and report E_FAIL rather than creating new continuation points.
        /// </summary>
        protected override void OnRelease()
        {
            this._continuationPoints = null;

            base.OnRelease();
        }

        #endregion

        #region Private class methods

        /// <summary>
        /// Hierarchical browse: validates the item ID, either continues a pending browse or queries
        /// the tag hierarchy, then lists the children of the requested node that match the filters,
        /// paging through continuation points.
        /// </summary>
        private void BrowseAsHierarchy(
            Task<OpcError /* error */, BrowseOutput /* output */> browseTask,
            string itemIDInput,
            string continuationPoint,
            uint maxElementsReturnedInput,
            OpcBrowseFilter browseFilter,
            string elementNameFilter,
            string vendorFilter,
            bool returnAllProperties,
            bool returnPropertyValues,
            PropertyIDEnum[] propertyIDsInput )
        {
            // A null, empty or whitespace-only ID becomes null, which means the root; any other ID
            // is trimmed, so " A.B " is browsed as "A.B".
            string itemID = null;
            if (!string.IsNullOrWhiteSpace( itemIDInput ))
                itemID = itemIDInput.Trim();

            LogBrief( "Browse", string.Format(
                "Browse has started: ItemID={0}, BrowseFilter={1}, ElementNameFilter={2}, VendorFilter={3}, continuationPoint = {4}",
                string.IsNullOrEmpty( itemID ) ? LOG_ROOT : itemID,
                browseFilter,
                string.IsNullOrEmpty( elementNameFilter ) ? LOG_EMPTY : elementNameFilter,
                string.IsNullOrEmpty( vendorFilter ) ? LOG_EMPTY : vendorFilter,
                string.IsNullOrEmpty( continuationPoint ) ? LOG_EMPTY : continuationPoint ) );

            // A limit of zero means no limit and is mapped to uint.MaxValue, so the paging loop
            // stops only when the queue runs out.
            uint maxElementsReturned = (maxElementsReturnedInput == 0) ? uint.MaxValue : maxElementsReturnedInput;
            // With returnAllProperties the full list from GetAllAvailablePropertyIDs is used; an
            // empty array is then turned into null so later steps see one value for "no specific
            // properties".
            PropertyIDEnum[] propertyIDs = returnAllProperties ? GetAllAvailablePropertyIDs() : propertyIDsInput;
            if (propertyIDs != null && propertyIDs.Length == 0)
                propertyIDs = null;

            // TryCreateFromItemID is also called for a null ID; only a non-null ID that fails to
            // parse is rejected, so a root browse goes on with itemIDInfo possibly null.
            ItemIDInfo itemIDInfo = ItemIDInfo.TryCreateFromItemID( itemID );
            if (itemID != null && itemIDInfo == null)
            {
                browseTask.Prop1 = OpcError.OPC_E_INVALIDITEMID;
                browseTask.Prop2 = null;

                LogError( "Browse", string.Format( "Browse has completed with error: Error={0}", browseTask.Prop1.ToString() ) );
                browseTask.Complete();
                return;
            }

            // A non-blank continuation point skips the new query entirely; the stored elements are
            // returned and the other filter arguments of this call are ignored.
            if (!string.IsNullOrWhiteSpace( continuationPoint ))
            {
                ContinuePendingBrowse( browseTask, continuationPoint, maxElementsReturned );

                // ContinuePendingBrowse sets results and logs but does not complete, so completion
                // happens here.
                browseTask.Complete();
                return;
            }


            // The tag query filter comes from the parsed item ID, and the vendor filter may be
            // added to it.
            string filterFromItemID = BuildTagBrowseFilterFromItemID( itemIDInfo );

            string filterFromVendor = null;
            // The vendor filter is skipped when blank or "*"; otherwise it is used alone if the
            // item filter is blank, or joined as "F AND (V)", for example "F" and "V" give "F AND
            // (V)".
            if (!string.IsNullOrWhiteSpace( vendorFilter ) && (vendorFilter != "*"))
                filterFromVendor = string.IsNullOrWhiteSpace( filterFromItemID ) ? vendorFilter : string.Format( "{0} AND ({1})", filterFromItemID, vendorFilter );
            else
                filterFromVendor = filterFromItemID;

            // The hierarchy query is built here but only runs once enqueued below, after the
            // completion handler has been registered.
            Task<OpcError /* error */, OpcTagHierarchy /* output0 */> tagBrowseTask = BrowseTagsAsHierarchy( filterFromVendor, propertyIDs, returnPropertyValues );

            // The handler is declared as null first so the delegate can refer to itself and
            // unregister after it runs.
            TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;

            tagBrowseCompletedHandler = delegate( ITask completedTask )
            {
                // The cast matches the inner task type created above, so tagTask reads that
                // query's error and hierarchy.
                Task<OpcError, OpcTagHierarchy> tagTask = completedTask as Task<OpcError, OpcTagHierarchy>;

                OpcError opcBrowseError = tagTask.Prop1;
                OpcTagHierarchy opcTagHierarchy = tagTask.Prop2;

                if (opcBrowseError == OpcError.S_OK)
                {
                    // A null item ID browses from the root node; otherwise the node is looked up
                    // by fully qualified name, and a miss gives OPC_E_UNKNOWNITEMID below.
                    HierarchyNode node = (itemID == null)
                        ? opcTagHierarchy.RootNode
                        : opcTagHierarchy.FindNodeByFullyQualifiedName( itemID );

                    if (node != null)
                    {
                        HierarchyNode[] nodeChildren = null;
                        // The first GetChildren flag is false in every case; the other two flags
                        // are (true, true) for ALL, (false, true) for BRANCHES and (true, false)
                        // for ITEMS. Any other filter value leaves nodeChildren null, which gives
                        // E_INVALIDARG.
                        switch (browseFilter)
                        {
                            case OpcBrowseFilter.OPC_BROWSE_FILTER_ALL:
                                nodeChildren = node.GetChildren( false, true, true );
                                break;
                            case OpcBrowseFilter.OPC_BROWSE_FILTER_BRANCHES:
                                nodeChildren = node.GetChildren( false, false, true );
                                break;
                            case OpcBrowseFilter.OPC_BROWSE_FILTER_ITEMS:
                                nodeChildren = node.GetChildren( false, true, false );
                                break;
                        }

                        if (nodeChildren != null)
                        {
                            Queue<OpcBrowseElementInternal> browseElements = new Queue<OpcBrowseElementInternal>();
                            for (int child = 0; child < nodeChildren.Length; child++)
                            {
                                // Only children whose Name matches elementNameFilter under the OPC
                                // like-filter rules are queued; the false argument is passed
                                // unchanged to Match.
                                if (OpcLikeFilterOperation.Match( nodeChildren[child].Name, elementNameFilter, false ))
                                    browseElements.Enqueue( BuildBrowseElementFromHierarchyNode( nodeChildren[child], returnAllProperties ) );
                            }

                            // now output as many as possible browse elements (depending on the number of elements return limit set by maxElementsReturned), 
                            // save the rest of browse elements in continuation point queue (if there are any left)
                            bool moreElements;
                            // Dequeues up to maxElementsReturned elements; anything left in
                            // browseElements stays queued and is handed to CreateContinuationPoint
                            // below. For example, with a limit of 2 and 5 matches, 2 are returned
                            // and 3 stay.
                            OpcBrowseElementInternal[] outputBrowseElements = OutputBrowseElementsFromQueue( browseElements, maxElementsReturned, out moreElements );

                            // either S_OK or S_FALSE are successful
                            BrowseContinuationPoints continuationPoints = _continuationPoints;
                            // E_FAIL after release; otherwise the flag from
                            // OutputBrowseElementsFromQueue chooses between S_FALSE and S_OK.
                            browseTask.Prop1 = (continuationPoints == null) ? OpcError.E_FAIL : (moreElements) ? OpcError.S_FALSE : OpcError.S_OK;
                            // The continuation point is built from the item ID and the queue's
                            // remaining elements, and it is paired with the elements returned now.
                            browseTask.Prop2 = (continuationPoints == null) ? null : new BrowseOutput(
                                continuationPoints.CreateContinuationPoint( itemID, browseElements ),
                                outputBrowseElements );
                        }
                        else
                        {
                            browseTask.Prop1 = OpcError.E_INVALIDARG;
                            browseTask.Prop2 = null;
                        }
                    }
                    else
                    {
                        browseTask.Prop1 = OpcError.OPC_E_UNKNOWNITEMID;
                        browseTask.Prop2 = null;
                    }
                }
                else
                {
                    // Errors from the tag query are passed through unchanged, with no output.
                    browseTask.Prop1 = opcBrowseError;
                    browseTask.Prop2 = null;
                }

                // Only S_OK is logged as success; S_FALSE, though a success code, is logged
                // through LogError together with its value.
                if (browseTask.Prop1 == OpcError.S_OK)
                {
                    LogBrief("Browse", "Browse has completed successfully.");
                }
                else
                {
                    LogError("Browse", string.Format("Browse has completed with error: Error={0}", browseTask.Prop1.ToString()));
                }

                // unregister from completion notification
                completedTask.Completed.Unregister( tagBrowseCompletedHandler );

                // Completing the outer task is the last step, after its Prop1 and Prop2 are set
                // and logging is done, so a waiting caller sees the final result.
                browseTask.Complete();
            };

            // The handler is registered on OpcBrowseTaskQueue, so completion runs on the same
            // queue as the outer task's delegate.
            tagBrowseTask.Completed.Register( this.OpcBrowseTaskQueue, tagBrowseCompletedHandler );
            tagBrowseTask.Enqueue();
        }

        /// <summary>
        /// Flat browse: with no item ID it lists every matching tag as an item; with an item ID it
        /// only checks that the tag exists.
        /// </summary>
        private void BrowseAsFlat(
            Task<OpcError /* error */, BrowseOutput /* output */> browseTask,
            string itemIDInput,
            string continuationPoint,
            uint maxElementsReturnedInput,
            OpcBrowseFilter browseFilter,
            string elementNameFilter,
            string vendorFilter,
            bool returnAllProperties,
            bool returnPropertyValues,
            PropertyIDEnum[] propertyIDsInput )
        {
            // Same normalisation as the hierarchical browse: a blank ID becomes null, meaning the
            // whole tag list, and any other ID is trimmed.
            string itemID = null;
            if (!string.IsNullOrWhiteSpace( itemIDInput ))
                itemID = itemIDInput.Trim();

            LogBrief( "Browse", string.Format(
                "Browse has started: ItemID={0}, BrowseFilter={1}, ElementNameFilter={2}, VendorFilter={3}, continuationPoint = {4}",
                (string.IsNullOrEmpty( itemID ) == true) ? LOG_ROOT : itemID,
                browseFilter,
                (string.IsNullOrEmpty( elementNameFilter ) == true) ? LOG_EMPTY : elementNameFilter,
                (string.IsNullOrEmpty( vendorFilter ) == true) ? LOG_EMPTY : vendorFilter,
                (string.IsNullOrEmpty( continuationPoint ) == true) ? LOG_EMPTY : continuationPoint ) );

            // Zero again means unlimited, and an empty property-ID array becomes null.
            uint maxElementsReturned = (maxElementsReturnedInput == 0) ? uint.MaxValue : maxElementsReturnedInput;
            PropertyIDEnum[] propertyIDs = returnAllProperties ? GetAllAvailablePropertyIDs() : propertyIDsInput;
            if (propertyIDs!=null && propertyIDs.Length == 0)
                propertyIDs = null;

            ItemIDInfo itemIDInfo = ItemIDInfo.TryCreateFromItemID( itemID );
            // Stricter than the hierarchical check: a non-null ID must parse and must also carry
            // TagInfo, because a flat browse can only address tags.
            if (itemID != null && (itemIDInfo == null || itemIDInfo.TagInfo == null))
            {
                browseTask.Prop1 = OpcError.OPC_E_INVALIDITEMID;
                browseTask.Prop2 = null;

                LogError( "Browse", string.Format( "Browse has completed with error: Error={0}", browseTask.Prop1.ToString() ) );
                browseTask.Complete();
                return;
            }

            // A pending continuation point is served from the store and completed at once, without
            // a new tag query.
            if (!string.IsNullOrWhiteSpace( continuationPoint ))
            {
                ContinuePendingBrowse( browseTask, continuationPoint, maxElementsReturned );

                browseTask.Complete();
                return;
            }


            string filterFromItemID = BuildTagBrowseFilterFromItemID( itemIDInfo );

            string filterFromVendor = null;
            // Vendor filter handling matches the hierarchical path: skipped when blank or "*",
            // otherwise used alone or joined as "F AND (V)".
            if (!string.IsNullOrWhiteSpace(vendorFilter) && (vendorFilter != "*"))
                filterFromVendor = string.IsNullOrWhiteSpace( filterFromItemID ) ? vendorFilter : string.Format( "{0} AND ({1})", filterFromItemID, vendorFilter );
            else
                filterFromVendor = filterFromItemID;

            // The flat query returns an array of OPCTag instead of a hierarchy.
            Task<OpcError /* error */, OPCTag[] /* output0 */> tagBrowseTask = BrowseTags( filterFromVendor, propertyIDs, returnPropertyValues );

            TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;

            tagBrowseCompletedHandler = delegate( ITask completedTask )
            {
                Task<OpcError, OPCTag[]> tagTask = completedTask as Task<OpcError, OPCTag[]>;

                OpcError opcBrowseError = tagTask.Prop1;
                if (opcBrowseError == OpcError.S_OK)
                {
                    // A null tag array with S_OK is reported as E_FAIL, not as an empty result.
                    if (tagTask.Prop2 != null)
                    {
                        // The array is copied into a list because FindTagByItemID takes a List of
                        // OPCTag.
                        List<OPCTag> tagArray = new List<OPCTag>( tagTask.Prop2 );

                        // browse for specific item
                        if (itemIDInfo != null)
                        {
                            // When an item ID was given, the browse only checks whether that tag
                            // exists: S_OK with no output if found, OPC_E_UNKNOWNITEMID if not.
                            OPCTag tag = FindTagByItemID(tagArray, itemIDInfo);
                            if (tag != null)
                            {
                                browseTask.Prop1 = OpcError.S_OK;
                                browseTask.Prop2 = null;
                            }
                            else
                            {
                                browseTask.Prop1 = OpcError.OPC_E_UNKNOWNITEMID;
                                browseTask.Prop2 = null;
                            }
                        }
                        else
                        {
                            switch (browseFilter)
                            {
                                // ALL and ITEMS share one branch because the flat list has only
                                // items.
                                case OpcBrowseFilter.OPC_BROWSE_FILTER_ALL:
                                case OpcBrowseFilter.OPC_BROWSE_FILTER_ITEMS:
                                    Queue<OpcBrowseElementInternal> browseElements = new Queue<OpcBrowseElementInternal>();
                                    for (int tag = 0; tag < tagArray.Count; tag++)
                                    {
                                        // Tags are matched on TagName, while the element's item ID
                                        // comes from SubscriptionName in
                                        // BuildBrowseElementFromTag.
                                        if (OpcLikeFilterOperation.Match(tagArray[tag].TagName, elementNameFilter, false ))
                                            browseElements.Enqueue( BuildBrowseElementFromTag( tagArray[tag], returnAllProperties ) );
                                    }

                                    // now output as many as possible browse elements (depending on the number of elements return limit set by maxElementsReturned), 
                                    // save the rest of browse elements in continuation point queue (if there are any left)
                                    bool moreElements;
                                    OpcBrowseElementInternal[] outputBrowseElements = OutputBrowseElementsFromQueue( browseElements, maxElementsReturned, out moreElements );

                                    // either S_OK or S_FALSE are successful
                                    BrowseContinuationPoints continuationPoints = _continuationPoints;
                                    // Same result rule as the hierarchical path: E_FAIL after
                                    // release, otherwise S_FALSE or S_OK from the paging flag.
                                    browseTask.Prop1 = (continuationPoints == null) ? OpcError.E_FAIL : (moreElements) ? OpcError.S_FALSE : OpcError.S_OK;
                                    browseTask.Prop2 = (continuationPoints == null) ? null : new BrowseOutput(
                                        continuationPoints.CreateContinuationPoint( itemID, browseElements ),
                                        outputBrowseElements );
                                    break;
                                // A flat list has no branches, so a BRANCHES browse succeeds with
                                // no output.
                                case OpcBrowseFilter.OPC_BROWSE_FILTER_BRANCHES:
                                    browseTask.Prop1 = OpcError.S_OK;
                                    browseTask.Prop2 = null;
                                    break;
                                // Any filter value outside the three known ones is rejected as
                                // E_INVALIDARG.
                                default:
                                    browseTask.Prop1 = OpcError.E_INVALIDARG;
                                    browseTask.Prop2 = null;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // S_OK with a null tag array is treated as a failure.
                        browseTask.Prop1 = OpcError.E_FAIL;
                        browseTask.Prop2 = null;
                    }
                }
                else
                {
                    browseTask.Prop1 = opcBrowseError;
                    browseTask.Prop2 = null;
                }

                if (browseTask.Prop1 == OpcError.S_OK)
                {
                    LogBrief("Browse", "Browse has completed successfully.");
                }
                else
                {
                    LogError("Browse", string.Format("Browse has completed with error: Error={0}", browseTask.Prop1.ToString()));
                }

                // unregister from completion notification
                completedTask.Completed.Unregister( tagBrowseCompletedHandler );

                // As in the hierarchical handler, Complete runs only after unregistering and
                // logging.
                browseTask.Complete();
            };

            tagBrowseTask.Completed.Register( this.OpcBrowseTaskQueue, tagBrowseCompletedHandler );
            tagBrowseTask.Enqueue();
        }

        /// <summary>
        /// Resolves properties for a batch of item IDs with a single tag query whose filter is the
        /// OR of the distinct per-item filters, then maps each tag back to its request slot.
        /// </summary>
        private void GetProperties(
            Task<OpcError /* error */, OpcItemPropertiesInternal[] /* output */> getPropertiesTask,
            string[] itemIDs,
            PropertyIDEnum[] propertyIDsInput,
            bool bReturnPropertyValues )
        {
            LogBrief( "GetProperties", "GetProperties has started." );

            // Null or empty property IDs ask for every available property; the original input is
            // still needed later to decide whether invalid properties are excluded.
            PropertyIDEnum[] propertyIDs = propertyIDsInput;
            if (propertyIDs == null || propertyIDs.Length == 0)
                propertyIDs = GetAllAvailablePropertyIDs();

            // An empty or null request fails as a whole with E_INVALIDARG, and no per-item array
            // is returned.
            if (itemIDs == null || itemIDs.Length == 0)
            {
                getPropertiesTask.Prop1 = OpcError.E_INVALIDARG;
                getPropertiesTask.Prop2 = null;

                LogError( "GetProperties", string.Format( "GetProperties has completed with error: Error={0}", getPropertiesTask.Prop1.ToString() ) );
                getPropertiesTask.Complete();
                return;
            }

            // One result slot per requested item, in request order; entries are set in place by
            // index, so each starts with default field values until assigned.
            OpcItemPropertiesInternal[] itemPropertiesResult = new OpcItemPropertiesInternal[itemIDs.Length];

            List<string> tagBrowseFilters = new List<string>();

            ItemIDInfo[] itemIDInfos = new ItemIDInfo[itemIDs.Length];
            // prepare browse (filter) parameters for pending itemIDs
            for (int itemIndex = 0; itemIndex < itemIDs.Length; itemIndex++)
            {
                // Each ID is parsed once and the result is kept in itemIDInfos so the callback can
                // look up tags without parsing again.
                itemIDInfos[itemIndex] = ItemIDInfo.TryCreateFromItemID( itemIDs[itemIndex] );
                // Only IDs that parse and carry TagInfo take part in the query; others are marked
                // OPC_E_INVALIDITEMID now and are skipped by the callback.
                if (itemIDInfos[itemIndex] != null && itemIDInfos[itemIndex].TagInfo != null)
                {
                    itemPropertiesResult[itemIndex].Error = OpcError.S_OK;

                    string tagBrowseFilter = BuildTagBrowseFilterFromItemID( itemIDInfos[itemIndex] );
                    // Identical filters are added once, so two requests for the same tag produce
                    // one filter term.
                    if (!tagBrowseFilters.Contains( tagBrowseFilter ))
                        tagBrowseFilters.Add( tagBrowseFilter );
                }
                else
                {
                    itemPropertiesResult[itemIndex].Error = OpcError.OPC_E_INVALIDITEMID;
                    itemPropertiesResult[itemIndex].ItemProperties = null;

                    LogVerbose( "GetProperties", string.Format( "Item Properties: ItemID={0}, Error={1}", itemIDs[itemIndex], itemPropertiesResult[itemIndex].Error ) );
                }
            }

            // If every ID was invalid there is nothing to query; the task finishes with S_FALSE
            // and the per-item errors.
            if (tagBrowseFilters.Count == 0)
            {
                getPropertiesTask.Prop1 = OpcError.S_FALSE;
                getPropertiesTask.Prop2 = itemPropertiesResult;
                getPropertiesTask.Complete();
                return;
            }


            // Distinct filters are joined with " OR ", for example "A" and "B" give "A OR B", so a
            // single query covers all valid items.
            string combinedTagBrowseFilter = string.Join( " OR ", tagBrowseFilters );

            Task<OpcError /* error */, OPCTag[] /* output0 */> tagBrowseTask = BrowseTags( combinedTagBrowseFilter, propertyIDs, bReturnPropertyValues );

            TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;

            tagBrowseCompletedHandler = delegate( ITask completedTask )
            {
                Task<OpcError, OPCTag[]> tagTask = completedTask as Task<OpcError, OPCTag[]>;

                OpcError opcBrowseError = tagTask.Prop1;
                if (opcBrowseError == OpcError.S_OK)
                {
                    if (tagTask.Prop2 != null)
                    {
                        List<OPCTag> tagArray = new List<OPCTag>( tagTask.Prop2 );

                        bool hasResultError = false;
                        for (int index = 0; index < itemIDs.Length; index++)
                        {
                            // check if itemID has been accepted for browsing
                            if (itemPropertiesResult[index].Error != OpcError.OPC_E_INVALIDITEMID)
                            {
                                OPCTag tag = FindTagByItemID(tagArray, itemIDInfos[index]);
                                if (tag != null)
                                {
                                    // if no property IDs are specified, get current valid ones, otherwise return all specifed, valid or not
                                    bool excludeInvalidProperties = (propertyIDsInput == null);
                                    
                                    bool hasPropertyError;
                                    itemPropertiesResult[index].ItemProperties = GetPropertiesFromTag(tag, excludeInvalidProperties, out hasPropertyError);
                                    // An item whose property list holds any non-S_OK entry is
                                    // reported as S_FALSE.
                                    itemPropertiesResult[index].Error = hasPropertyError ? OpcError.S_FALSE : OpcError.S_OK;
                                }
                                else
                                {
                                    itemPropertiesResult[index].ItemProperties = null;
                                    itemPropertiesResult[index].Error = OpcError.OPC_E_UNKNOWNITEMID;
                                }

                                LogVerbose( "GetProperties", string.Format( "Item Properties: ItemID={0}, Error={1}", itemIDs[index], itemPropertiesResult[index].Error ) );
                            }

                            // Any item that is not S_OK, whether invalid, unknown or with property
                            // errors, turns the overall result into S_FALSE.
                            if (itemPropertiesResult[index].Error != OpcError.S_OK)
                                hasResultError = true;
                        }

                        getPropertiesTask.Prop1 = (hasResultError == true) ? OpcError.S_FALSE : OpcError.S_OK;
                        getPropertiesTask.Prop2 = itemPropertiesResult;
                    }
                    else
                    {
                        getPropertiesTask.Prop1 = OpcError.E_FAIL;
                        getPropertiesTask.Prop2 = null;
                    }
                }
                else
                {
                    // Every failed tag query is reported as E_FAIL here, unlike Browse, which
                    // passes the query's own error through.
                    getPropertiesTask.Prop1 = OpcError.E_FAIL;
                    getPropertiesTask.Prop2 = null;
                }

                if (getPropertiesTask.Prop1 == OpcError.S_OK)
                {
                    LogBrief("GetProperties", "GetProperties has completed successfully.");
                }
                else
                {
                    LogError("GetProperties", string.Format("GetProperties has completed with error: Error={0}", getPropertiesTask.Prop1.ToString()));
                }

                // unregister from completion notification
                completedTask.Completed.Unregister( tagBrowseCompletedHandler );

                // The outer task completes only after the inner callback has filled all result
                // slots.
                getPropertiesTask.Complete();
            };

            tagBrowseTask.Completed.Register( this.OpcBrowseTaskQueue, tagBrowseCompletedHandler );
            tagBrowseTask.Enqueue();
        }

        /// <summary>
        /// Serves the next page from a stored continuation point; it sets the task result and logs
        /// but leaves completion to the caller.
        /// </summary>
        private void ContinuePendingBrowse( 
            Task<OpcError /* error */, BrowseOutput /* output */> browseTask,
            string continuationPoint,
            uint maxElementsReturned )
        {
            bool moreElements;

            // take elements from the continuation point queue up to maxElementsReturned
            OpcBrowseElementInternal[] browseElements = _continuationPoints.ConsumeContinuationPoint(continuationPoint, maxElementsReturned, out moreElements);
            // A null return means the continuation point string was not found, which yields
            // OPC_E_INVALIDCONTINUATIONPOINT.
            if (browseElements == null)
            {
                browseTask.Prop1 = OpcError.OPC_E_INVALIDCONTINUATIONPOINT;
                browseTask.Prop2 = null;
            }
            else
            {
                bool hasPropertyError = false;
                for (int index = 0; index < browseElements.Length; index++)
                {
                    OpcItemPropertiesInternal itemProperties = browseElements[index].ItemProperties;
                    // Any returned element whose ItemProperties.Error is not S_OK makes the page
                    // S_FALSE.
                    if (itemProperties.Error != OpcError.S_OK)
                        hasPropertyError = true;

                    LogVerbose( "Browse", string.Format( "BrowseElement #{0}: Name={1}, ItemID={2}, FlagValue={3}",
                        index + 1, browseElements[index].Name, browseElements[index].ItemID, browseElements[index].FlagValue.ToString() ) );
                }

                browseTask.Prop1 = hasPropertyError ? OpcError.S_FALSE : OpcError.S_OK;
                // pass on browse output
                browseTask.Prop2 = new BrowseOutput( moreElements ? continuationPoint : null, browseElements );
            }

            if (browseTask.Prop1 == OpcError.S_OK)
            {
                LogBrief("Browse", "Browse has completed successfully.");
            }
            else
            {
                LogError("Browse", string.Format("Browse has completed with error: Error={0}", browseTask.Prop1.ToString()));
            }
        }

        
        /// <summary>
        /// Moves elements from the front of the queue into the output until the limit is reached or
        /// the queue is empty; the out flag is true when any moved element has a non-S_OK
        /// ItemProperties.Error.
        /// </summary>
        private OpcBrowseElementInternal[] OutputBrowseElementsFromQueue( Queue<OpcBrowseElementInternal> browseElementsQueue, 
            uint maxElementsReturned,
            out bool hasError)
        {
            List<OpcBrowseElementInternal> browseElementsOutput = new List<OpcBrowseElementInternal>();

            uint elementIndex = 0;
            hasError = false;
            // The post-increment makes elementIndex one-based inside the loop, so log numbering
            // starts at #1; with a limit of 2 the checks 0<2 and 1<2 pass and 2<2 stops.
            while (elementIndex++ < maxElementsReturned && browseElementsQueue.Count > 0)
            {
                OpcBrowseElementInternal browseElement = browseElementsQueue.Dequeue();

                browseElementsOutput.Add( browseElement );

                LogVerbose( "Browse", string.Format( "BrowseElement #{0}: Name={1}, ItemID={2}, FlagValue={3}",
                    elementIndex, browseElement.Name, browseElement.ItemID, browseElement.FlagValue.ToString() ) );

                if (browseElement.ItemProperties.Error != OpcError.S_OK)
                    hasError = true;
            }

            return browseElementsOutput.ToArray();
        }

        /// <summary>
        /// Copies a tag's property records into OPC item properties; excludeInvalidProperties picks
        /// ValidProperties instead of Properties.
        /// </summary>
        private OpcItemPropertyInternal[] GetPropertiesFromTag( OPCTag tag, bool excludeInvalidProperties, out bool hasError )
        {
            hasError = false;

            OPCTagProperty[] tagProperties = excludeInvalidProperties ? tag.ValidProperties : tag.Properties;
            // A null or empty property set gives null rather than an empty array, and hasError
            // stays false.
            if (tagProperties == null || tagProperties.Length == 0)
                return null;

            OpcItemPropertyInternal[] itemProperties = new OpcItemPropertyInternal[tagProperties.Length];
            for (int index = 0; index < tagProperties.Length; index++)
            {
                itemProperties[index].PropertyID = tagProperties[index].PropertyID;
                itemProperties[index].PropertyInfo = tagProperties[index].PropertyInfo;
                itemProperties[index].Value = tagProperties[index].Value;
                itemProperties[index].Error = tagProperties[index].Error;

                // A property item ID is built only for properties without error, from property ID,
                // cluster name and tag name; failed entries keep their default value.
                if (itemProperties[index].Error == OpcError.S_OK)
                    itemProperties[index].PropertyItemID = BuildPropertyItemID( tagProperties[index].PropertyID, tag.ClusterName, tag.TagName );

                if (itemProperties[index].Error != OpcError.S_OK)
                    hasError = true;
            }

            return itemProperties;
        }

        /// <summary>
        /// Maps a hierarchy node to a browse element using its name and fully qualified name, with
        /// flags built up from OPC_BROWSE_EMPTY_BRANCH.
        /// </summary>
        private OpcBrowseElementInternal BuildBrowseElementFromHierarchyNode( HierarchyNode node, bool returnAllProperties )
        {
            string elementName = node.Name;
            string elementItemID = node.FullyQualifiedName;
            BrowseElementType flagValue = BrowseElementType.OPC_BROWSE_EMPTY_BRANCH;

            OpcItemPropertiesInternal itemProperties = new OpcItemPropertiesInternal();
            itemProperties.Error = OpcError.S_OK;
            itemProperties.ItemProperties = null;

            // Flags are combined by OR, so an item node with children has HASCHILDREN and ISITEM
            // set on top of the starting value.
            if (node.HasChildren())
                flagValue |= BrowseElementType.OPC_BROWSE_HASCHILDREN;

            if (node.Type == HierarchyNode.NodeType.Item)
            {
                flagValue |= BrowseElementType.OPC_BROWSE_ISITEM;

                // An item node that is not a TagNode keeps this error with null properties,
                // because no tag is available to read them from.
                itemProperties.Error = OpcError.OPC_E_INVALIDITEMID;

                TagNode tagNode = node as TagNode;
                if (tagNode != null)
                {
                    OPCTag tag = tagNode.OpcTag;

                    bool hasPropertyError;
                    // returnAllProperties is passed as excludeInvalidProperties, so true returns
                    // the tag's ValidProperties.
                    itemProperties.ItemProperties = GetPropertiesFromTag(tag, returnAllProperties, out hasPropertyError);
                    itemProperties.Error = hasPropertyError ? OpcError.S_FALSE : OpcError.S_OK;
                }
            }

            return new OpcBrowseElementInternal( elementName, elementItemID, flagValue, itemProperties );
        }

        /// <summary>
        /// Maps a flat tag to an item-only browse element: the name is TagName, the item ID is
        /// SubscriptionName, and HASCHILDREN is never set.
        /// </summary>
        private OpcBrowseElementInternal BuildBrowseElementFromTag( OPCTag tag, bool returnAllProperties )
        {
            string elementName = tag.TagName;
            string elementItemID = tag.SubscriptionName;
            BrowseElementType flagValue = BrowseElementType.OPC_BROWSE_ISITEM;

            OpcItemPropertiesInternal itemProperties = new OpcItemPropertiesInternal();

            bool hasPropertyError;
            itemProperties.ItemProperties = GetPropertiesFromTag( tag, returnAllProperties, out hasPropertyError );
            // Error is S_FALSE when any property of the tag carries an error, which later makes
            // the paging helpers report property errors.
            itemProperties.Error = hasPropertyError ? OpcError.S_FALSE : OpcError.S_OK;

            return new OpcBrowseElementInternal( elementName, elementItemID, flagValue, itemProperties );
        }
        #endregion
    }
}
