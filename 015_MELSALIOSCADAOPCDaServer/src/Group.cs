using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;

namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    ///   OPC/DA Group
    /// </summary>
    internal class Group : IGroupInternal, IDisposable
    {
        /// <summary>
        ///   Minimum keep alive interval (in milliseconds).
        /// </summary>
        private const uint _minKeepAliveInterval = 1 * 1000;

        /// <summary>
        ///   The items within a group.
        /// </summary>
        private readonly IDictionary<uint, IItem> _items;

        /// <summary>
        ///   Collection of items with individual deadbands.
        /// </summary>
        private readonly HashSet<IItem> _deadBandOverriddenItems;

        /// <summary>
        ///   Collection of items with individual update rates.
        /// </summary>
        private readonly HashSet<IItem> _updateRateOverriddenItems;

        /// <summary>
        ///   Collection of active items - all active items will have an entry in this collection.
        /// </summary>
        private readonly HashSet<IItem> _activeItems;

        /// <summary>
        ///   The current item handle index - This get incremented when a new item is created.
        /// </summary>
        /// <remarks>
        ///   <see cref="GetNextItemHandle" />s
        /// </remarks>
        private uint _itemServerHandleIndex;

        /// <summary>
        ///   The group state manager.
        /// </summary>
        private readonly IGroupStateManager _groupStateManager;

        /// <summary>
        ///   The culture cache.
        /// </summary>
        private readonly ICultures _cultures;

        /// <summary>
        ///   The item factory.
        /// </summary>
        private readonly IItemFactory _itemFactory;

        /// <summary>
        ///   Is the group active?
        /// </summary>
        private bool _isActive;

        /// <summary>
        ///   Is the group OnDataChange subscription active (i.e. group is responding to refreshes).
        /// </summary>
        private bool _isOnDataChangeEnabled = true;

        /// <summary>
        ///   Holds the updateRate in the same format used in the OPC API (i.e. milliseconds).
        /// </summary>
        private uint _updateRate;

        /// <summary>
        ///   Keep alive interval (in milliseconds).
        /// </summary>
        private uint _keepAliveInterval;

        /// <summary>
        ///   The OPC server handle.
        /// </summary>
        private readonly uint _opcServerHandle;

        /// <summary>
        ///   The group handle on the server.
        /// </summary>
        private readonly uint _serverGroupHandle;

        /// <summary>
        ///   The group handle on the client.
        /// </summary>
        private uint _clientGroupHandle;

        /// <summary>
        ///   The time bias.
        /// </summary>
        private int _timeBias;

        /// <summary>
        ///   The percent dead-band.
        /// </summary>
        private float _percentDeadband;

        /// <summary>
        ///   The locale ID.
        /// </summary>
        private int _locale;

        /// <summary>
        ///   Is this instance disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        ///   Periodic timer used to notify clients of new updates for items within the group.
        /// </summary>
        private readonly IPeriodicTimer _updaterTimer;

        /// <summary>
        ///   Periodic timer used to send keep alive notifications to the client.
        /// </summary>
        private readonly IPeriodicTimer _keepAliveTimer;

        /// <summary>
        ///   The periodic timer factory.
        /// </summary>
        private readonly IPeriodicTimerFactory _periodicTimerFactory;

        /// <summary>
        ///   The item values that have changed since the last client update, identified by the client handle of the item.
        /// </summary>
        /// <remarks>
        ///   We only care about changed values. If an item update is queued we replace the previous update in the update queue.
        /// </remarks>
        private IDictionary<uint, IList<IItem>> _updates = new Dictionary<uint, IList<IItem>>();

        /// <summary>
        ///   Thread pool used by the server to do certain asynchronous tasks - i.e. compute observers, read and write operations etc.
        /// </summary>
        private readonly ITaskQueue _taskQueue;

        /// <summary>
        ///   Access to OPC server diagnostic/monitoring.
        /// </summary>
        private readonly IServerDiagnosticsInternal _serverDiagnostics;

        /// <summary>
        ///   This event is used to notify (via a callback to the client) when group data changes occur.
        /// </summary>
        public event Action<uint, IList<IItem>> GroupUpdate;

        /// <summary>
        /// Initializes a new instance of the <see cref="Group"/> class.
        /// </summary>
        /// <param name="opcServerHandle">The opc server handle.</param>
        /// <param name="taskQueue">The task queue.</param>
        /// <param name="groupStateManager">The group state manager.</param>
        /// <param name="cultures">The cultures.</param>
        /// <param name="itemFactory">The item factory.</param>
        /// <param name="periodicTimerFactory">The periodic timer factory.</param>
        /// <param name="groupName">Name of the group.</param>
        /// <param name="isActive">if set to <c>true</c> [is active].</param>
        /// <param name="updateRate">The update rate.</param>
        /// <param name="clientGroupHandle">The client group handle.</param>
        /// <param name="timeBias">The time bias.</param>
        /// <param name="percentDeadband">The percent deadband.</param>
        /// <param name="locale">The locale.</param>
        /// <param name="serverGroupHandle">The server group handle.</param>
        /// <param name="serverDiagnostics">The server diagnostics.</param>
        public Group(uint opcServerHandle, ITaskQueue taskQueue, IGroupStateManager groupStateManager,
                     ICultures cultures, IItemFactory itemFactory, IPeriodicTimerFactory periodicTimerFactory, string groupName,
                     bool isActive, uint updateRate, uint clientGroupHandle, int? timeBias, float? percentDeadband,
                     int locale, uint serverGroupHandle, IServerDiagnosticsInternal serverDiagnostics)
        {
            _serverDiagnostics = serverDiagnostics;

            // capture original name so it is preserved in case of exception
            Name = groupName ?? "";

            _items = new Dictionary<uint, IItem>();
            _deadBandOverriddenItems = new HashSet<IItem>();
            _updateRateOverriddenItems = new HashSet<IItem>();
            _activeItems = new HashSet<IItem>();

            _taskQueue = taskQueue;

            _groupStateManager = groupStateManager;
            _cultures = cultures;
            _itemFactory = itemFactory;

            _isActive = isActive;
            _isOnDataChangeEnabled = true;
            _updateRate = updateRate;
            _opcServerHandle = opcServerHandle;
            _clientGroupHandle = clientGroupHandle;

            _periodicTimerFactory = periodicTimerFactory;
            // create updater timer
            _updaterTimer = _periodicTimerFactory.CreatePeriodicTimer(_taskQueue);
            _updaterTimer.Period = (int)_updateRate;
            _updaterTimer.TimerExpired += SignalUpdate;
            // create keep alive timer
            _keepAliveTimer = _periodicTimerFactory.CreatePeriodicTimer(_taskQueue);
            _keepAliveTimer.TimerExpired += SendKeepAlive;

            // The updater runs only while the group is active and OnDataChange is enabled; both
            // start true here except for isActive.
            if (_isActive && _isOnDataChangeEnabled)
            {
                _updaterTimer.Start();
            }

            // When no bias is given, the default is minus the local standard UTC offset in
            // minutes; for example, UTC+10 gives -600.
            _timeBias = timeBias ?? -(int)TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes;
            _percentDeadband = percentDeadband ?? 0;
            _locale = locale;

            _serverGroupHandle = serverGroupHandle;

            try
            {
                // Validation happens after the timers are created, so the catch below disposes
                // them before rethrowing.
                if (timeBias != null && (! (timeBias <= 720 && timeBias >= -720)))
                {
                    throw new OpcDaServerException(OpcError.E_INVALIDARG, "Time bias " + timeBias +
                                                                           " is outside the valid range (-720 to 720)");
                }

                if (percentDeadband != null && (percentDeadband > 100 || percentDeadband < 0))
                {
                    throw new OpcDaServerException(OpcError.E_INVALIDARG, "Percentage dead-band " + percentDeadband +
                                                                           "% is outside the valid range (0% to 100%)");
                }

                if (!cultures.IsCultureSupported(locale))
                {
                    throw new OpcDaServerException(OpcError.E_INVALIDARG, "Locale ID: " + locale + " is not supported");
                }
            }
            catch (OpcDaServerException)
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        ///   Gets the name of the group.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        ///   Gets the client group handle.
        /// </summary>
        public uint ClientGroupHandle
        {
            get { return _clientGroupHandle; }
        }

        /// <summary>
        ///   Gets a value indicating whether the group is active.
        /// </summary>
        public bool Active
        {
            get { return _isActive; }
        }

        /// <summary>
        ///   Gets the server group handle.
        /// </summary>
        public uint ServerGroupHandle
        {
            get { return _serverGroupHandle; }
        }

        /// <summary>
        ///   Gets a value indicating whether [on data change enabled].
        /// </summary>
        public bool OnDataChangeEnabled
        {
            get { return _isOnDataChangeEnabled; }
            set
            {
                // The timer is touched only on a real change; enabling does not check whether the
                // group is active.
                if (value != _isOnDataChangeEnabled)
                {
                    if (value)
                    {
                        // turn on the updater if it has not already been started
                        if (!_updaterTimer.Active)
                        {
                            _updaterTimer.Start();
                        }
                    }
                    else
                    {
                        _updaterTimer.Stop();
                    }
                }
                _isOnDataChangeEnabled = value;
            }
        }

        /// <summary>
        ///   Gets the enabled state of the group (i.e. is the group responding to data change subscriptions).
        /// </summary>
        public bool Enabled
        {
            get { return _isOnDataChangeEnabled; }
        }

        /// <summary>
        ///   Returns the current status of the group.
        /// </summary>
        /// <param name = "updateRate">Gets the update rate.</param>
        /// <param name = "isActive">Gets a value indicating whether this instance is active.</param>
        /// <param name = "groupName">Gets the name of the group.</param>
        /// <param name = "timeBias">Gets the time bias.</param>
        /// <param name = "percentDeadband">Gets the percent deadband.</param>
        /// <param name = "locale">Gets the locale.</param>
        /// <param name = "clientGroupHandle">Gets the client group handle.</param>
        /// <param name = "serverGroupHandle">Gets the server group handle.</param>
        public void GetState(out uint updateRate, out bool isActive, out string groupName, out int timeBias,
                             out float percentDeadband, out int locale, out uint clientGroupHandle, out uint serverGroupHandle)
        {
            updateRate = _updateRate;
            isActive = _isActive;
            groupName = Name;
            timeBias = _timeBias;
            percentDeadband = _percentDeadband;
            locale = _locale;
            clientGroupHandle = _clientGroupHandle;
            serverGroupHandle = _serverGroupHandle;
        }

        /// <summary>
        ///   Updates the group state.
        /// </summary>
        /// <param name = "requestedUpdateRate">The requested update rate.</param>
        /// <param name = "revisedUpdateRate">The revised update rate - which may differ from the requested update rate depending on how the group is configured.</param>
        /// <param name = "isActive">if set to <c>true</c> [is active].</param>
        /// <param name = "timeBias">The time bias.</param>
        /// <param name="locale">The locale.</param>
        /// <param name = "percentDeadband">The percent deadband.</param>
        /// <param name = "clientGroupHandle">The client group handle.</param>
        /// <param name="refreshRequired">If <c>true</c> a refresh should occur after this method completes - since the group has been activated it is best to do this straightaway rather than in a forked task.</param>
        public void SetState(uint? requestedUpdateRate, out uint revisedUpdateRate, bool? isActive, int? timeBias,
                             int? locale, float? percentDeadband, uint? clientGroupHandle, out bool refreshRequired)
        {
            // remember pre-existing state so we can rollback if an exception occurs
            uint updateRate = _updateRate;
            bool active = Active;
            int timeBiasState = _timeBias;
            int localeState = _locale;
            float percentDeadbandState = _percentDeadband;
            uint clientGroupHandleState = _clientGroupHandle;
            refreshRequired = false;

            try
            {
                if (requestedUpdateRate != null)
                {
                    // A rate of 0 is revised to the server's minimum, as in AddGroup; items
                    // with an individual update rate keep theirs.
                    _updateRate = requestedUpdateRate == 0 ? _groupStateManager.MinimumUpdateInterval : (uint)requestedUpdateRate;
                    _updaterTimer.Period = (int)_updateRate;
                    // set updateRate on all items not already overridden
                    foreach (var item in _items.Values.Where(item => !_updateRateOverriddenItems.Contains(item)))
                    {
                        item.UpdateRate = _updateRate;
                    }
                }
                if (isActive != null)
                {
                    // _activeItems remembers which items the client activated. Toggling the group
                    // only flips item.Active, so that membership survives a group
                    // deactivate/activate cycle.
                    _isActive = (bool)isActive;                    
                    if (_isActive)
                    {
                        // set the active state of all previously active items
                        foreach (IItem item in _activeItems.Where(item => !item.Active))
                        {
                            if (!item.Active)
                            {
                                item.Active = true;
                            }
                        }
                        if (_isOnDataChangeEnabled)
                        {                            
                            _updaterTimer.Start();
                        }
                        // A refresh is requested only on a transition from inactive to active, not
                        // when the group is set active again while already active.
                        if (!active)
                        {
                            refreshRequired = true;
                        }
                    }
                    else
                    {
                        _updaterTimer.Stop();
                        // deactivate all active items without destroying record of which items were active before
                        foreach (var item in _activeItems.Where(item => item.Active))
                        {
                            item.Active = false;
                        }
                    }
                    if (Active != active)
                    {
                        // Diagnostics are told only when the group's active state actually
                        // changed.
                        _serverDiagnostics.SetGroupActiveStatus(_opcServerHandle, _serverGroupHandle, Active);
                    }
                }
                if (timeBias != null)
                {
                    _timeBias = (int)timeBias;
                }
                if (locale != null)
                {
                    if (!_cultures.IsCultureSupported((int)locale))
                    {
                        // Validation runs after earlier fields may already have been applied to
                        // items. The rollback below restores only group fields; item updates, the
                        // timer period and the timer state are left as they are.
                        throw new OpcDaServerException(OpcError.E_INVALIDARG,
                                                       "Locale ID: " + locale + " is not supported");
                    }
                    _locale = (int)locale;
                    // update locale on all items
                    foreach (var item in _items.Values)
                    {
                        item.Locale = (int)locale;
                    }
                }
                if (percentDeadband != null)
                {
                    if (percentDeadband < 0 || percentDeadband > 100)
                    {
                        throw new OpcDaServerException(OpcError.E_INVALIDARG, "Percentage dead-band " +
                                                                               percentDeadband +
                                                                               "% is outside the valid range (0% to 100%)");
                    }
                    _percentDeadband = (float)percentDeadband;
                    // set percentDeadband on all items not already overridden
                    foreach (var item in _items.Values.Where(item => !_deadBandOverriddenItems.Contains(item)))
                    {
                        item.Deadband = _percentDeadband;
                    }
                }
                if (clientGroupHandle != null)
                {
                    _clientGroupHandle = (uint)clientGroupHandle;
                }
            }
            catch (OpcDaServerException)
            {
                // rollback changes
                _updateRate = updateRate;
                _isActive = active;
                _timeBias = timeBiasState;
                _locale = localeState;
                _percentDeadband = percentDeadbandState;
                _clientGroupHandle = clientGroupHandleState;
                throw;
            }
            finally
            {
                // will have been changed iff requestedUpdateRate wasn't null
                revisedUpdateRate = _updateRate;
            }
        }

        /// <summary>
        ///   Sets the name of the group.
        /// </summary>
        /// <param name = "newName">The new name.</param>
        public void SetName(string newName)
        {
            // further validation is performed and actual set name may differ in some cases (e.g. on case insensitive systems)
            Name = _groupStateManager.SetName(this, newName);
        }

        /// <summary>
        ///   Clones the group.
        /// </summary>
        /// <param name = "newName">The new name.</param>
        /// <param name="serverGroupHandle">The server group handle.</param>
        /// <returns>A clone of the group with all items cloned and options/state copied.</returns>
        public IGroupInternal CloneGroup(string newName, uint serverGroupHandle)
        {
            return _groupStateManager.CloneGroup(this, newName, serverGroupHandle);
        }

        /// <summary>
        ///   Sets the keep alive interval.
        /// </summary>
        /// <param name = "keepAliveInterval">The keep alive interval (in milliseconds).</param>
        /// <returns>The set keep alive interval.</returns>
        public uint SetKeepAliveInterval(uint keepAliveInterval)
        {
            // any value less than 1 second or not a multiple of 1 second is rounded up to the next multiple of 1 second
            if (keepAliveInterval == 0)
            {
                _keepAliveInterval = keepAliveInterval;
            }
            else
            {
                uint interval = keepAliveInterval;
                // Non-multiples of 1000 ms are rounded up to the next whole second; for example,
                // 1500 becomes 2000 and 1 becomes 1000. An interval of 0 is stored unchanged.
                if (keepAliveInterval % _minKeepAliveInterval != 0)
                {
                    interval = _minKeepAliveInterval * (1 + keepAliveInterval / _minKeepAliveInterval);
                }
                _keepAliveInterval = interval;
            }

            // restart timer with new interval
            _keepAliveTimer.Stop();
            // a zero period will lead to never firing again                        
            _keepAliveTimer.Period = (int)_keepAliveInterval;
            // The timer is started even with a zero period, so a period of 0 is what keeps it from
            // firing.
            _keepAliveTimer.Start();
            return _keepAliveInterval;
        }

        /// <summary>
        /// Gets the keep alive interval.
        /// </summary>
        /// <returns>The keep alive interval.</returns>
        public uint GetKeepAliveInterval()
        {
            return _keepAliveInterval;
        }

        /// <summary>
        ///   Adds the specified item definitions to the group.
        /// </summary>
        /// <param name = "itemDefinitions">The item definitions to add.</param>
        /// <returns> A <see cref="ForkJoinTask" /> producing an <see cref="AddItemResult" /> for each item add together with its index.</returns>
        public ForkJoinTask AddItems(OpcItemDef[] itemDefinitions)
        {
            // An empty array is rejected up front. Per-item failures are reported in each
            // AddItemResult instead of as exceptions.
            if (itemDefinitions.LongLength <= 0)
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "No item identifiers specified");

            return new ForkJoinTask(_taskQueue,
                                    (ForkJoinTask x) =>
                                    ForkAddItem(itemDefinitions));
        }

        /// <summary>
        /// Forks the add item.
        /// </summary>
        /// <param name="itemDefinitions">The item definitions.</param>
        private IEnumerator<ITask> ForkAddItem(OpcItemDef[] itemDefinitions)
        {
            int index = 0;
            foreach (var itemDef in itemDefinitions)
            {
                // Each task gets a copy of the index so its result maps to the caller's array
                // position.
                int localIndex = index;
                var task = new IterativeTask<AddItemResult>(_taskQueue, (x) => IterativeAddItem(x, itemDef, localIndex));
                index++;

                yield return task;
            }
            yield break;
        }

        /// <summary>
        /// Iterative add item.
        /// </summary>
        /// <param name="parentTask">The parent task.</param>
        /// <param name="itemDefinition">The item definition.</param>
        /// <param name="index">The index.</param>
        private IEnumerator<ITask> IterativeAddItem(IterativeTask<AddItemResult> parentTask, OpcItemDef itemDefinition, int index)
        {
            // OPC item IDs may also include an index, so validate that the OPC ID string is ok given this
            if (itemDefinition.ItemId == null)
            {
                parentTask.Prop1 = new AddItemResult { Error = OpcError.E_INVALIDARG, Index = index };
                yield break;
            }
            else
            {
                int cindex = -1;
                string id = itemDefinition.ItemId;

                // A trailing index on the item ID is split off, and only the base ID is checked
                // for full tag-name syntax.
                if (Item.TryParseIndex(itemDefinition.ItemId, out id, out cindex) == false)
                {
                    parentTask.Prop1 = new AddItemResult() { Error = OpcError.OPC_E_INVALIDITEMID, Index = index };
                    yield break;
                }
                else if (itemDefinition.ItemId == "" || Torleren.Platform.PSI.TagReference.IsFullTagNameSyntaxValid(id) == false)
                {
                    parentTask.Prop1 = new AddItemResult() { Error = OpcError.OPC_E_INVALIDITEMID, Index = index };
                    yield break;
                }
                else if (itemDefinition.RequestedDataType == TypeCode.Empty)
                {
                    parentTask.Prop1 = new AddItemResult() { Error = OpcError.OPC_E_BADTYPE, Index = index };
                    yield break;
                }
            }


            // create item - this may throw an exception
            var createItemTask = _itemFactory.CreateItem(_taskQueue, itemDefinition.ItemId, itemDefinition.ClientHandle, _serverGroupHandle,
                                                     itemDefinition.RequestedVariantType, itemDefinition.RequestedDataType, _locale, _updateRate,
                                                     _percentDeadband, itemDefinition.Active);

            yield return createItemTask;

            // The group may have been disposed while the item was being created; in that case the
            // new item is disposed and no result is set.
            if (_disposed)
            {
                createItemTask.Prop1.Dispose();
            }
            else
            {
                var addItemResult = new AddItemResult();
                try
                {
                    IItem item = createItemTask.Prop1;                    
                    // Handle allocation can throw OverflowException once all handles are
                    // exhausted; that is reported as E_FAIL for this index only.
                    item.ServerHandle = GetNextItemHandle();
                    AddNewItem(item);
                   
                    addItemResult.Result.AccessRights = AccessRights.OpcReadable | AccessRights.OpcWritable;
                    // The canonical type is reported as TypeCode.Empty, not the item's actual data
                    // type.
                    addItemResult.Result.CanonicalDataType = TypeCode.Empty;
                    addItemResult.Result.ServerHandle = item.ServerHandle;
                    addItemResult.Error = OpcError.S_OK;
                }
                catch (OverflowException)
                {
                    addItemResult.Error = OpcError.E_FAIL;
                    yield break;
                }
                finally
                {
                    // The finally block sets Index and publishes the result on both the success
                    // and the overflow path.
                    addItemResult.Index = index;
                    parentTask.Prop1 = addItemResult;
                }
            }
        }

        /// <summary>
        ///   Removes the items specified by the server handles.
        /// </summary>
        /// <param name = "serverHandles">The server handles to the items to be removed.</param>
        /// <param name = "errors">A error for each item identifier indicating whether the item could be removed</param>
        /// <returns>
        ///   <c>true</c> if <c>serverHandles.Length</c> &gt; 0 and all items could be removed successfully; otherwise <c>false</c>.
        /// </returns>
        public bool RemoveItems(uint[] serverHandles, OpcError[] errors)
        {
            if (serverHandles.Length <= 0)
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "No item handles specified");

            var result = true;
            // errors must be at least as long as serverHandles. Unknown handles are marked invalid
            // without stopping the loop.
            for (uint i = 0; i < serverHandles.LongLength; i++)
            {
                OpcError error = OpcError.S_OK;
                IItem item;
                if (_items.TryGetValue(serverHandles[i], out item))
                {
                    // we're certain this ID is valid - remove and dispose object
                    uint serverHandle = item.ServerHandle;
                    // The handler is detached before disposal so a disposed item cannot queue
                    // updates.
                    item.ValueUpdated -= HandleItemUpdate;
                    _items.Remove(serverHandle);
                    // The item also leaves the group's other sets and its pending update, so the
                    // group neither activates it again nor reports it.
                    _activeItems.Remove(item);
                    _deadBandOverriddenItems.Remove(item);
                    _updateRateOverriddenItems.Remove(item);
                    _updates = _updates
                        .Where(x => !x.Value.Contains(item))
                        .ToDictionary(x => x.Key, x => x.Value);
                    item.Dispose();

                    _serverDiagnostics.RemoveItem(_opcServerHandle, _serverGroupHandle, serverHandle);
                }
                else
                {
                    result = false;
                    error = OpcError.OPC_E_INVALIDHANDLE;
                }
                errors[i] = error;
            }
            return result;
        }

        /// <summary>
        ///   Gets the item attributes.
        /// </summary>
        /// <returns>The attributes of every item in the group.</returns>
        public OpcItemAttributes[] GetItemAttributes()
        {
            var itemAttributes = new OpcItemAttributes[_items.Count];
            int i = 0;
            foreach (var pair in _items)
            {
                var item = pair.Value;
                itemAttributes[i].ItemID = item.ItemID;
                itemAttributes[i].ClientHandle = item.ClientHandle;
                itemAttributes[i].ServerHandle = item.ServerHandle;
                // Active is reported from group membership (_activeItems), not item.Active, so it
                // stays correct while the group is inactive.
                itemAttributes[i].Active = _activeItems.Contains(item);
                itemAttributes[i].AccessRights = item.AccessRights;
                itemAttributes[i].DataType = item.DataType;
                itemAttributes[i].RequestedVariantType = item.RequestedVariantType;
                itemAttributes[i].RequestedDataType = item.RequestedDataType;
                i++;
            }
            return itemAttributes;
        }

        /// <summary>
        ///   Sets whether items are active.
        /// </summary>
        /// <param name="serverHandles">The server handles of the items.</param>
        /// <param name="active">if set to <c>true</c> set items to be active; otherwise set items to be inactive.</param>
        /// <param name = "errors">A error for each item identifier indicating whether the active state could be set.</param>
        /// <returns>
        ///   <c>true</c> if <c>serverHandles.Length</c> &gt; 0 and all requests were successful; otherwise <c>false</c>.
        /// </returns>
        public bool SetActiveState(uint[] serverHandles, bool active, OpcError[] errors)
        {
            if (serverHandles.Length <= 0)
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "No item handles specified");

            var result = true;
            for (uint i = 0; i < serverHandles.LongLength; i++)
            {
                OpcError error = OpcError.S_OK;
                        
                if (_items.TryGetValue(serverHandles[i], out IItem item))
                {
                    // item.Active is set even when the group is inactive, whereas SetState keeps
                    // items inactive while the group is inactive.
                    item.Active = active;
                    if (active)
                    {
                        _activeItems.Add(item);
                    }
                    else
                    {
                        _activeItems.Remove(item);

                        //remove any outstanding udpates for the item as well
                        _updates = _updates
                            .Where(x => !x.Value.Contains(item))
                            .ToDictionary(x => x.Key, x => x.Value);
                    }
                }
                else
                {
                    result = false;
                    error = OpcError.OPC_E_INVALIDHANDLE;
                }
                errors[i] = error;
            }
            return result;
        }

        /// <summary>
        ///   Sets the client handles of the items.
        /// </summary>
        /// <param name = "serverHandles">The server handles of the items.</param>
        /// <param name = "clientHandles">The new client handles.</param>
        /// <param name = "errors">A error for each item identifier indicating whether the client handle could be set.</param>
        /// <returns>
        ///   <c>true</c> if <c>serverHandles.Length</c> &gt; 0 and all requests were successful; otherwise <c>false</c>.
        /// </returns>
        public bool SetClientHandles(uint[] serverHandles, uint[] clientHandles, OpcError[] errors)
        {
            if (serverHandles.Length <= 0)
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "No item handles specified");

            var result = true;
            for (uint i = 0; i < serverHandles.LongLength; i++)
            {
                OpcError error = OpcError.S_OK;
                IItem item;
                if (_items.TryGetValue(serverHandles[i], out item))
                {
                    item.ClientHandle = clientHandles[i];
                }
                else
                {
                    result = false;
                    error = OpcError.OPC_E_INVALIDHANDLE;
                }
                errors[i] = error;
            }
            return result;
        }

        /// <summary>
        ///   Sets the item data types - which directly influence how the item value is populated.
        /// </summary>
        /// <param name = "serverHandles">The server handles.</param>
        /// <param name="variantTypes">The variant types.</param>
        /// <param name="dataTypes">The data types.</param>
        /// <param name = "errors">A error for each item identifier indicating whether the data type could be set.</param>
        /// <returns>
        ///   <c>true</c> if <c>serverHandles.Length</c> &gt; 0 and all requests were successful; otherwise <c>false</c>.
        /// </returns>
        public bool SetDataTypes(uint[] serverHandles, VarEnum[] variantTypes, TypeCode[] dataTypes, OpcError[] errors)
        {
            if (serverHandles.Length <= 0)
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "No item handles specified");

            var result = true;

            for (uint i = 0; i < serverHandles.LongLength; i++)
            {
                OpcError error = OpcError.S_OK;
                IItem item;
                if (_items.TryGetValue(serverHandles[i], out item))
                {
                    // An Empty data type is rejected per item, and neither type field is changed
                    // in that case.
                    if (dataTypes[i] != TypeCode.Empty)
                    {
                        item.RequestedDataType = dataTypes[i];
                        item.RequestedVariantType = variantTypes[i];
                    }
                    else
                    {
                        result = false;
                        error = OpcError.OPC_E_BADTYPE;
                    }
                }
                else
                {
                    result = false;
                    error = OpcError.OPC_E_INVALIDHANDLE;
                }
                errors[i] = error;
            }
            return result;
        }

        /// <summary>
        ///   Sets the dead-band for each item.
        /// </summary>
        /// <param name = "serverHandles">The server handles of the items.</param>
        /// <param name = "deadbands">Percentage dead-band, each specified with an individual item.</param>
        /// <param name="errors">A error for each item identifier indicating whether the dead-band could be set.</param>
        /// <returns>
        ///   <c>true</c> if <c>serverHandles.Length</c> &gt; 0 and all requests were successful; otherwise <c>false</c>.
        /// </returns>
        public bool SetItemDeadband(uint[] serverHandles, float[] deadbands, OpcError[] errors)
        {
            var result = true;
            for (uint i = 0; i < serverHandles.LongLength; i++)
            {
                OpcError error = OpcError.S_OK;
                IItem item;
                if (_items.TryGetValue(serverHandles[i], out item))
                {
                    float deadband = deadbands[i];
                    // An out-of-range deadband leaves the item unchanged and not marked as
                    // overridden.
                    if (deadband < 0 || deadband > 100) error = OpcError.E_INVALIDARG;
                    else
                    {
                        item.Deadband = deadband;
                        _deadBandOverriddenItems.Add(item);
                    }
                }
                else
                {
                    error = OpcError.OPC_E_INVALIDHANDLE;
                }
                result &= error == OpcError.S_OK;
                errors[i] = error;
            }
            return result;
        }

        /// <summary>
        ///   Gets the dead-band for each item.
        /// </summary>
        /// <param name = "serverHandles">The server handles of the items.</param>
        /// <param name = "deadbands">Percentage dead-band, each specified with an individual item.</param>
        /// <param name="errors">A error for each item identifier indicating whether the dead-band could be retrieved.</param>
        /// <returns>
        ///   <c>true</c> if <c>serverHandles.Length</c> &gt; 0 and all requests were successful; otherwise <c>false</c>.
        /// </returns>
        public bool GetItemDeadband(uint[] serverHandles, float[] deadbands, OpcError[] errors)
        {
            var result = true;
            for (uint i = 0; i < serverHandles.LongLength; i++)
            {
                OpcError error = OpcError.S_OK;
                IItem item;
                if (_items.TryGetValue(serverHandles[i], out item))
                {
                    // Only an explicitly set deadband is returned; an inherited group deadband
                    // reports OPC_E_DEADBANDNOTSET.
                    if (_deadBandOverriddenItems.Contains(item))
                    {
                        deadbands[i] = item.Deadband;
                    }
                    else
                    {
                        error = OpcError.OPC_E_DEADBANDNOTSET;
                        // just in case
                        _deadBandOverriddenItems.Remove(item);
                    }
                }
                else
                {
                    error = OpcError.OPC_E_INVALIDHANDLE;
                }
                result &= error == OpcError.S_OK;
                errors[i] = error;
            }
            return result;
        }

        /// <summary>
        ///   Clears the dead-band for each item.
        /// </summary>
        /// <param name = "serverHandles">The server handles of the items.</param>
        /// <param name="errors">A error for each item identifier indicating whether the dead-band could be cleared.</param>
        /// <returns>
        ///   <c>true</c> if <c>serverHandles.Length</c> &gt; 0 and all requests were successful; otherwise <c>false</c>.
        /// </returns>
        public bool ClearItemDeadband(uint[] serverHandles, OpcError[] errors)
        {
            var result = true;
            for (uint i = 0; i < serverHandles.LongLength; i++)
            {
                OpcError error = OpcError.S_OK;
                IItem item;
                if (_items.TryGetValue(serverHandles[i], out item))
                {
                    if (_deadBandOverriddenItems.Contains(item))
                    {
                        // A cleared item falls back to the current group deadband and follows
                        // later group changes again.
                        item.Deadband = _percentDeadband;
                        _deadBandOverriddenItems.Remove(item);
                    }
                    else
                    {
                        error = OpcError.OPC_E_DEADBANDNOTSET;
                    }
                }
                else
                {
                    error = OpcError.OPC_E_INVALIDHANDLE;
                }
                result = result && error == OpcError.S_OK;
                errors[i] = error;
            }
            return result;
        }



        /// <summary>
        ///   This method will read all (and only) items specified.
        /// </summary>
        /// <param name = "maxAgeValues">The maximum age of item values - i.e. the maximum age of the *cached* item value that we are willing to accept (in milliseconds).</param>
        /// <param name = "serverHandles">The server handles of the items.</param>
        /// <param name = "errors">An error for each item identifier indicating whether the item could be read.</param>
        /// <returns>
        /// A <see cref="ForkJoinTask"/> producing a <see cref="ReadItemResult"/> for each item read together with its index.
        /// </returns>
        public ForkJoinTask ReadAllItems(uint[] maxAgeValues, uint[] serverHandles,
                                         out OpcError[] errors)
        {
            if (serverHandles.LongLength <= 0)
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "No item handles specified"); 
            
            // Invalid handles are still passed to ForkRead, so each of their reads also produces
            // OPC_E_INVALIDHANDLE.
            errors = serverHandles
                .Select(handle => _items.ContainsKey(handle) ? OpcError.S_OK : OpcError.OPC_E_INVALIDHANDLE)
                .ToArray();

            return new ForkJoinTask(_taskQueue,
                                    (ForkJoinTask x) => ForkRead(maxAgeValues, serverHandles));
        }

        /// <summary>
        /// This method will only read items specified in the serverHandles parameter that are in the set of current items
        /// </summary>
        /// <param name="maxAgeValues">The maximum age of the cached value accepted for each item.</param>
        /// <param name="serverHandles">The server handles of the items.</param>
        /// <param name="errors">An error for each item identifier indicating whether the item could be read.</param>
        /// <returns>A <see cref="ForkJoinTask"/> reading the valid items.</returns>
        public ForkJoinTask ReadValidItems(uint[] maxAgeValues, uint[] serverHandles, out OpcError [] errors)
        {
            if (serverHandles.LongLength <= 0)
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "No item handles specified"); 

            List<uint> validatedHandles = new List<uint>();
            List<uint> validatedMaxAgeValues = new List<uint>();
            errors = new OpcError [serverHandles.LongLength];

            for (long i = 0; i < serverHandles.LongLength; i++)
            {
                var error = OpcError.OPC_E_INVALIDHANDLE;
                var handleId = serverHandles[i];
                var maxAge = maxAgeValues[i];

                if (_items.ContainsKey(handleId))
                {
                    validatedHandles.Add(handleId);
                    validatedMaxAgeValues.Add(maxAge);
                    error = OpcError.S_OK;
                }
                errors[i] = error;
            }

            // Results are indexed by position in the filtered list, not by the caller's original
            // index.
            return new ForkJoinTask(_taskQueue,
                                    (ForkJoinTask x) => ForkRead(validatedMaxAgeValues.ToArray(), validatedHandles.ToArray()));
        }



        /// <summary>
        /// Forks the read.
        /// </summary>
        /// <param name="maxAgeValues">The max age values.</param>
        /// <param name="serverHandles">The server handles.</param>
        private IEnumerator<ITask> ForkRead(uint[] maxAgeValues, uint[] serverHandles)
        {
            int index = 0;
            foreach (var handle in serverHandles)
            {
                int localIndex = index;
                // maxAgeValues must be at least as long as serverHandles and aligned with it by
                // index.
                uint maxAge = maxAgeValues[localIndex];
                var task = new IterativeTask<ReadItemResult>(_taskQueue, (x) => ReadItem(x, maxAge, handle, localIndex));
                index++;
                yield return task;
            }
        }

        private IEnumerator<ITask> ReadItem(IterativeTask<ReadItemResult> parentTask, uint maxAgeValue, uint serverHandle, int index)
        {
            // The handle is checked again because the item may have been removed after validation.
            if (!_items.TryGetValue(serverHandle, out var item))
            {
                parentTask.Prop1 = new ReadItemResult { Error = OpcError.OPC_E_INVALIDHANDLE, Index = index };
                yield break;
            }

            var pastTime = DateTime.Now.ToFileTimeUtc() - maxAgeValue * 10000L;
            
            var opcState = item.State;
            // A cached value is accepted only once initial data has arrived and it is either young
            // enough or maxAge is uint.MaxValue, which means "any cached value". Otherwise the
            // item is read from the device.
            if ((opcState.Value.Quality != Torleren.Platform.PSI.Quality.BadWaitingForInitialData.Generic) && 
                ((maxAgeValue == uint.MaxValue) || (opcState.Value.TimeStamp >= pastTime )))
            {
                // use cached value 
                opcState = item.State;
            }
            else
            {
                // get Value from Library
                var directReadTask = item.DirectRead(parentTask.TaskQueue);
                yield return directReadTask;
                opcState = directReadTask.Prop1;
            }
            
            var result = new ReadItemResult();
            result.Index = index;
            result.Error = opcState.Error;
            result.Result = opcState;

            parentTask.Prop1 = result;
        }

        /// <summary>
        ///   Writes the item values as specified by the server handles.
        /// </summary>
        /// <param name = "serverHandles">The server handles.</param>
        /// <param name = "values">The values to write.</param>
        /// <param name = "errors">An error for each item identifier indicating whether the item could be read.</param>
        /// <returns>A <see cref="ForkJoinTask"/> producing a <see cref="WriteItemResult"/> for each item write.</returns>
        public ForkJoinTask Write(uint[] serverHandles, OpcItemVQT[] values, out OpcError[] errors)
        {            
            if (serverHandles.LongLength <= 0)
                throw new OpcDaServerException(OpcError.E_INVALIDARG, "No item handles specified");

            List<OpcItemVQT> validatedValues = new List<OpcItemVQT>();
            List<uint> validatedHandles = new List<uint>();
            errors = new OpcError[serverHandles.LongLength];

            for (int i = 0; i < serverHandles.LongLength; i++)
            {
                if (_items.ContainsKey(serverHandles[i]))
                {
                    validatedHandles.Add(serverHandles[i]);
                    validatedValues.Add(values[i]);
                    errors[i] = OpcError.S_OK;
                }
                else
                {
                    errors[i] = OpcError.OPC_E_INVALIDHANDLE;
                }
            }

            return new ForkJoinTask(_taskQueue, (ForkJoinTask x) => ForkWrite(validatedHandles.ToArray(), validatedValues.ToArray()));
        }

        /// <summary>
        /// Forks the write.
        /// </summary>
        /// <param name="serverHandles">The server handles.</param>
        /// <param name="values">The values.</param>
        private IEnumerator<ITask> ForkWrite(uint[] serverHandles, OpcItemVQT[] values)
        {            
            // Zip stops at the shorter array; both lists are built together, so they have equal
            // length.
            foreach (var value in values.Zip(serverHandles, (writeValue, handle) => new { Value = writeValue, Handle = handle }))
            {
                var task = new IterativeTask<WriteItemResult>(_taskQueue, (x) => WriteItem(x, value.Handle, value.Value));

                yield return task;
            }
        }


        /// <summary>
        /// Writes the item.
        /// </summary>
        /// <param name="parentTask">The parent task.</param>
        /// <param name="serverHandle">The server handle.</param>
        /// <param name="value">The value.</param>
        private IEnumerator<ITask> WriteItem(IterativeTask<WriteItemResult> parentTask, uint serverHandle, OpcItemVQT value)
        {
            if (!_items.TryGetValue(serverHandle, out var item))
            {
                parentTask.Prop1 = new WriteItemResult { Error = OpcError.OPC_E_INVALIDHANDLE, ServerHandle = serverHandle };
                yield break;
            }

            var writeTask = item.Write(parentTask.TaskQueue, value);
            yield return writeTask;
            
            var result = new WriteItemResult();
            result.Item = item;
            result.Error = writeTask.Prop1;
            result.ServerHandle = serverHandle;

            parentTask.Prop1 = result;
        }

        /// <summary>
        ///   Touches all the Values on the group server, new data will be sent to the client via callback - should be called
        ///   after a group is initially created.
        /// </summary>
        /// <returns> A <see cref="ForkJoinTask" /> producing a <see cref="ReadItemResult" /> for each item refresh together with its index.</returns>
        public ForkJoinTask Refresh(uint maxAge)
        {
            if (!_isActive)
            {
                throw new OpcDaServerException(OpcError.E_FAIL, "Cannot refresh inactive group");
            }

            // Only items whose own Active flag is set are refreshed. Handles and maxAges come from
            // the same filter in the same order, so the two arrays stay index-aligned.
            uint[] serverHandles = _items
                .Where(x => x.Value.Active)
                .Select(x => x.Key)
                .ToArray();

            uint[] maxAgeValues = _items
                .Where(x => x.Value.Active)
                .Select(x => maxAge)
                .ToArray();

            // Refresh fails with E_FAIL when the group is inactive or has no active items, rather
            // than returning an empty task.
            if (serverHandles.Length == 0)
            {
                // there are no active items - nothing to do
                throw new OpcDaServerException(OpcError.E_FAIL, "There are no active items in the group");
            }

            // flush any pending updates
            _updates.Clear();
            return new ForkJoinTask(_taskQueue,
                                    (ForkJoinTask x) => ForkRead(maxAgeValues, serverHandles));
        }

        /// <summary>
        ///   Clones the groups.
        /// </summary>
        /// <param name = "newName">The new name.</param>
        /// <param name="serverGroupHandle">The server group handle.</param>
        /// <returns>
        ///   A clone of the group and all its items.
        /// </returns>
        public IGroupInternal Clone(string newName, uint serverGroupHandle)
        {
            // The clone starts inactive whatever this group's state is, and each cloned item gets
            // a fresh handle from the clone's own counter.
            var clone = new Group(_opcServerHandle, _taskQueue, _groupStateManager, _cultures, _itemFactory, _periodicTimerFactory, newName,
                                  false, _updateRate, _clientGroupHandle, _timeBias, _percentDeadband, _locale, serverGroupHandle, _serverDiagnostics);

            foreach (var item in _items)
            {
                var itemClone = item.Value.Clone(clone.ServerGroupHandle);
                itemClone.ServerHandle = clone.GetNextItemHandle();
                clone.AddNewItem(itemClone);

                // check if update rate or dead-band has been overridden for this item
                if (_updateRateOverriddenItems.Contains(item.Value))
                {
                    clone._updateRateOverriddenItems.Add(itemClone);
                }
                if (_deadBandOverriddenItems.Contains(item.Value))
                {
                    clone._deadBandOverriddenItems.Add(itemClone);
                }
            }
            // The keep-alive is copied only when set, since the clone's interval already starts at
            // zero.
            if (_keepAliveInterval != 0)
            {
                clone.SetKeepAliveInterval(_keepAliveInterval);
            }
            return clone;
        }

        /// <summary>
        ///   Determines whether this instance is disposed. Used in Dispose by GroupOPCInterface. This allows us to check if this object has been disposed without throwing exceptions.
        /// </summary>
        /// <returns><c>true</c> if this instance has been disposed; otherwise <c>false</c>.</returns>
        public bool IsDisposed()
        {
            return _disposed;
        }

        /// <summary>
        ///   Gets the next unique item handle that can be used for this group. Returns 0 if no more item handles are available.
        /// </summary>
        /// <returns>The next unique item handle or zero if no handles are available.</returns>
        private uint GetNextItemHandle()
        {
            uint previousIndex = 0;
            bool wrapped = false;

            // check for duplicates (a simple solution to issues with wrap around)            
            do
            {
                // we must catch overflow and wrap around*
                // *we assume some server handles will expire (should if they are still in use - so the upper limit should not be reached
                try
                {
                    // The handle counter starts at 0, so the first handle issued is 1. On overflow
                    // the counter keeps its old value and the loop retries. A second overflow
                    // rethrows, which AddItem turns into E_FAIL.
                    previousIndex = _itemServerHandleIndex = checked((_itemServerHandleIndex + 1));
                }
                catch (OverflowException)
                {
                    if (wrapped)
                    {
                        throw; //we have already wrapped arround and have still not found a suitable/available item server handle
                    }
                    wrapped = true;                    
                }
            } while (_items.ContainsKey(previousIndex));

            return previousIndex;
        }

        /// <summary>
        ///   Used to generate a single item update, or add updates to the update list and start the background update thread.
        /// </summary>
        /// <param name = "item">The item to add/queue.</param>
        private void HandleItemUpdate(IItem item)
        {
            if (Logger.ShouldLog(20, TraceEventType.Information, "OpcDaDataCallback"))
            {
                string message = "HandleItemUpdate(0x" + _serverGroupHandle.ToString("X") + ") " +
                                 "Update for item \"" + item.ItemID;
                Logger.Write(message, 20, TraceEventType.Information, "OpcDaDataCallback");
            }

            // The update is keyed by client handle and replaces any pending update for that
            // handle. Between timer ticks only the newest value per item is sent; for example,
            // three changes produce one entry.
            _updates[item.ClientHandle] = new List<IItem> {item};
        }

        /// <summary>
        /// This is the callback for the updater timer.  It is called asynchrously (on a worker thread).
        /// </summary>
        private void SignalUpdate()
        {
            if (Logger.ShouldLog(20, TraceEventType.Information, "OpcDaDataCallback"))
            {
                string message = "SignalUpdate(0x" + _serverGroupHandle.ToString("X") + ") " +
                                 "OnDataChangeEnabled=" + _isOnDataChangeEnabled + " " +
                                 "Reporting " + _updates.Count() + " items";

                Logger.Write(message, 20, TraceEventType.Information, "OpcDaDataCallback");
            }

            // With nothing queued, no callback is made and the keep-alive timer is not restarted,
            // so SendKeepAlive can still fire.
            if (_disposed || _updates.Count == 0)
            {
                return;
            }

            // restart keep alive timer
            if (_keepAliveTimer != null)
            {
                // Stopping and restarting pushes the next keep-alive a full interval past this
                // data callback.
                _keepAliveTimer.Stop();
                _keepAliveTimer.Start();
            }

            // did someone forget to hook the delegate? - or is there a clever way to check if anyone has/may hook the event?
            if (GroupUpdate != null && _isOnDataChangeEnabled)
            {
                GroupUpdate(_clientGroupHandle, _updates.Values.SelectMany(x => x).ToList());
            }
            // The queue is cleared even when no handler is attached or callbacks are disabled, so
            // those updates are discarded rather than delivered later.
            _updates.Clear();
        }

        /// <summary>
        ///   Sends the keep alive.
        /// </summary>
        private void SendKeepAlive()
        {
            if (_disposed)
            {
                return;
            }

            // A keep-alive is an empty update list, sent only while no updates are pending.
            if (GroupUpdate != null && _updates.Count == 0)
            // only send iff the group hasn't send an update since the last keep alive was sent
            {
                GroupUpdate(_clientGroupHandle, new List<IItem>());
            }
        }

        /// <summary>
        ///   Adds a new item. Records first instance of item
        /// </summary>
        /// <param name="item">The item.</param>
        private void AddNewItem(IItem item)
        {
            _items.Add(item.ServerHandle, item);
            // Update events are subscribed here, so every item in _items reports value changes to
            // this group.
            item.ValueUpdated += HandleItemUpdate;
            _serverDiagnostics.AddItem(_opcServerHandle, _serverGroupHandle, item.ServerHandle, item.ItemID);
            // Items created active are recorded so that later group activation restores them.
            if (item.Active)
            {
                // create entry
                _activeItems.Add(item);
            }
        }

        /// <summary>
        ///   Stop observing the group.
        /// </summary>
        public void Dispose()
        {
            if (Logger.ShouldLog(30, TraceEventType.Information, "OpcDaGroup"))
            {
                string message = "Group " +
                                    " Dispose 0x" + _opcServerHandle.ToString("X") +
                                    " 0x" + _serverGroupHandle.ToString("X");
                Logger.Write(message, 30, TraceEventType.Information, "OpcDaGroup");
            }

            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///   Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The flag is set first so that timer callbacks and add-item tasks still in flight
                // see the disposal and stop.
                _disposed = true;

                _updaterTimer.Dispose();
                _keepAliveTimer.Dispose();

                // dispose items
                foreach (var item in _items)
                {
                    item.Value.Dispose();
                }
                _items.Clear();
            }
        }

        /// <summary>
        ///   Releases unmanaged resources and performs other cleanup operations before the <see cref = "Group" /> is reclaimed by garbage collection.
        /// </summary>
        ~Group()
        {
            // Dispose(false) releases nothing, because all resources held here are managed.
            Dispose(false);
        }
    }
}
