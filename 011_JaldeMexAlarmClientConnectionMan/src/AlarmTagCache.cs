using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using Opc.Ae;
using JaldeMex.Alarm.Client.Model.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Diagnostics;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Manages Cache of dynamic alarms for Connection Managers.
    /// </summary>
    internal class AlarmTagCache : BaseReleasable, IAlarmTagCache
    {

        private const int MaxRowsAllowedForRefreshByKeys = 500;
        private const int MaxRowsPerRefreshByKeys = 100;
        private const int MaxRowsPerRefreshByBlock = 5000;
        private delegate bool ConditionCheck();

        private readonly IRedundancyConnector _connector;
        private IEnumerator _cacheEnumerator;
        private DataTable _cacheTable;
        private DataView _cacheViewWithTagIndex; // This is a view over the _cacheTable
        private readonly Queue<BaseManualCompletionTask> _waitingTasks = new Queue<BaseManualCompletionTask>();
        private readonly TaskEvent<ConfigUpdatedEventArgs> _configUpdated = new TaskEvent<ConfigUpdatedEventArgs>();
        private readonly HashSet<int> _incompleteAlarmIds = new HashSet<int>();
        private readonly HashSet<int> _requestedAlarmIds = new HashSet<int>();
        private readonly HashSet<int> _pendingAlarmIds = new HashSet<int>();
        private Dictionary<byte, string> _stateLookup;
        private Dictionary<byte, string> _previousStateLookup; // hold the previous dictionary until the cache update has completed
        private Dictionary<byte, string> _logStateLookup;
        private Dictionary<byte, string> _tsQualityLookup;
        private Dictionary<byte, string> _previousTsQualityLookup; // hold the previous dictionary until the cache update has completed
        private Dictionary<string, SubscriptionEventType> _translationLookup;
        private Dictionary<short, string> _typeLookup;
        private ITask _processingTask;
        private string _lastPreferredServer = string.Empty;
        private readonly DelayedEnqueueManager _delayedEnqueueManager;
        private int _leaseId = -1;
        private RedundancyConnectorState _lastState;
        private ITask _pendingBasicRefreshTask;

        public AlarmTagCache(ITaskQueue assignedTaskQueue, IRedundancyConnector connector, DelayedEnqueueManager delayedEnqueueManager)
            : base(true)
        {
            CacheAccessTaskQueue = assignedTaskQueue;
            CacheTable = DataAccessCacheHelper.CreateCacheTable(FilterType.Alarm, true);
            _connector = connector;
            _connector.RedundantConnectionStateChanged.Register(CacheAccessTaskQueue, OnConnectionStateChanged);
            _connector.LocaleChanged.Register(CacheAccessTaskQueue, OnLocaleChanged);
            LocaleId = _connector.LocaleId;
            _lastState = _connector.State;
            _delayedEnqueueManager = delayedEnqueueManager;
        }

        /// <summary>
        /// Gets a value indicating whether the basic config has been retrieved.
        /// </summary>
        protected bool ConfigBasicRetrieved { get; private set; }

        /// <summary>
        /// Gets the queue on which all cache access is done.
        /// </summary>
        protected ITaskQueue CacheAccessTaskQueue { get; private set; }

        /// <summary>
        /// Gets a value indicating the locale identifier.
        /// </summary>
        protected int LocaleId { get; private set; }

        /// <summary>
        /// Gets a reference to the cache table
        /// </summary>
        protected DataTable CacheTable
        {
            get
            {
                return _cacheTable;
            }
            private set
            {
                // The old view and table are disposed before replacement. Setting null only tears
                // down, which is how Release purges the cache.
                if (_cacheViewWithTagIndex != null)
                {
                    _cacheViewWithTagIndex.Dispose();
                    _cacheViewWithTagIndex = null;
                }

                if (_cacheTable != null)
                {
                    _cacheTable.Clear();
                    _cacheTable.Dispose();
                    _cacheEnumerator = null;
                }

                _cacheTable = value;
                if (_cacheTable != null)
                {
                    // CLUSTER is removed from the primary key so that Rows.Find takes the RECNO
                    // alone, since one cache holds one cluster.
                    var primaryKeys = _cacheTable.PrimaryKey.ToList();
                    primaryKeys.RemoveAll(col => col.ColumnName.Equals("CLUSTER"));
                    _cacheTable.PrimaryKey = primaryKeys.ToArray();

                    // if the cache is modified in any way, it will invalidate the cache iterator.
                    // (a). clear the iterator.
                    // (b). attach to the table event that will set the iterator to null
                    _cacheTable.TableCleared += (sender, args) => { _cacheEnumerator = null; };
                    // Any change to the table nulls the shared enumerator, which
                    // GetNextRecordNumberTasks uses to detect that its position is stale.
                    _cacheTable.TableNewRow += (sender, args) => { _cacheEnumerator = null; };
                    _cacheTable.RowDeleted += (sender, args) => { _cacheEnumerator = null; };
                    _cacheTable.RowChanged += (sender, args) => { _cacheEnumerator = null; };

                    // The view is sorted by TAG so that Find can locate a record by exact tag.
                    _cacheViewWithTagIndex = new DataView(_cacheTable, "", "TAG", DataViewRowState.CurrentRows);
                }
            }
        }

        /// <summary>
        /// The name of the data cluster whose alarms are contained in the cache.
        /// </summary>
        protected string ClusterName
        {
            get { return _connector.ClusterName; }
        }

        #region Public Interface

        /// <summary>
        /// Gets an interface for registering for configuration update notifications.
        /// </summary>
        public IRegisterTaskCallback<ConfigUpdatedEventArgs> ConfigUpdated
        {
            get { return _configUpdated; }
        }

        /// <summary>
        /// Process OPC event that are requested from server
        /// </summary>
        public ITask<ProcessOpcEventTaskCompletedArgs> ProcessOpcEvent(SubscriptionEventInfo[] eventInfos)
        {
            return new IterativeTask<ProcessOpcEventTaskCompletedArgs>(CacheAccessTaskQueue,
                                                                        processOpcEventTask =>
                                                                            ProcessOpcEvent(processOpcEventTask, eventInfos));
        }

        /// <summary>
        /// Query alarms from the cache session.
        /// </summary>
        /// <param name="filterEngine">The filter engine.</param>
        /// <param name="waitForUpdate">If true then the task will wait for any updates from the server for
        /// any of the records in the filter's KeyRow to arrive before returning the results.</param>
        /// <param name="queryId">Optional query ID that will be returned to the client in the QueryEventTaskCompletedArgs
        /// object that is the result of the AsyncResult task.</param>
        /// <returns>
        /// The matching alarms.
        /// </returns>
        public ITask<QueryEventTaskCompletedArgs> Query(IDataAccessFilterEngine filterEngine,
                                                        bool waitForUpdate, ulong queryId)
        {
            var filterEngineCopy = filterEngine == null ? null : filterEngine.Copy();
            return new IterativeTask<QueryEventTaskCompletedArgs>(new QueryEventTaskCompletedArgs(null, queryId),
                                                                    CacheAccessTaskQueue,
                                                                    task =>
                                                                        Query(task, filterEngineCopy,
                                                                                waitForUpdate, queryId));
        }

        /// <summary>
        /// Returns the record number of the record after the given 1-based record number.  If
        /// filterEngine is null then it returns simply the next record number.  If currentRecord
        /// is -1, then it will return the number of the first matching record, if any.  Returns
        /// -1 if there is no next record or no match at all.
        /// </summary>
        /// <param name="filterEngine">The filter engine.</param>
        /// <param name="currentRecord">The current record.</param>
        /// <returns>
        /// The next record number.
        /// </returns>
        public ITask<int> GetNextRecordNumber(IDataAccessFilterEngine filterEngine, int currentRecord)
        {
            return new IterativeTask<int>(CacheAccessTaskQueue, t => GetNextRecordNumberTasks(t, filterEngine, currentRecord));
        }

        /// <summary>
        /// Returns the index of the matching tag if found. If no match is found then -1 is returned.
        /// </summary>
        /// <param name="tag">The tag.</param>
        /// <returns>
        /// Integer index or -1 if not found.
        /// </returns>
        public ITask<int> GetRecordNumberByTag(string tag)
        {
            return new Task<int>(-1, CacheAccessTaskQueue, t =>
            {
                var index = _cacheViewWithTagIndex.Find(tag);
                if (index >= 0)
                {
                    t.Prop1 = _cacheViewWithTagIndex[index].Row.Field<int>("RECNO");
                }
            });
        }

        /// <summary>
        /// Releases the cache on the cache access queue.
        /// </summary>
        public override ITask Release()
        {
            return new Task(CacheAccessTaskQueue, Release);
        }
        #endregion


        #region Private Methods

        protected virtual void Release(ITask task)
        {
            if (_isValid)
            {
                _isValid = false;

                // The lease id is reset only when a relinquish task was produced, and that task is
                // not awaited.
                if (_leaseId != -1)
                {
                    var relinquishLeaseTask = _connector.RelinquishLease(_leaseId);
                    if (relinquishLeaseTask != null)
                    {
                        _leaseId = -1;
                        relinquishLeaseTask.Enqueue();
                    }
                }

                if (CacheTable != null)
                {
                    CacheTable.Clear();
                    CacheTable.Dispose();
                    CacheTable = null;
                }

                _processingTask = null;
                _cacheEnumerator = null;
                _connector.RedundantConnectionStateChanged.Unregister(OnConnectionStateChanged);
                _connector.LocaleChanged.Unregister(OnLocaleChanged);
                _incompleteAlarmIds.Clear();
                _pendingAlarmIds.Clear();
                ResumePendingCalls();
                _waitingTasks.Clear();
            }
        }

        private void UpdateDataTables(DataTable states, DataTable logStates, DataTable tsQuality, DataTable translation, DataTable types)
        {
            // hold the previous translations dictionary locally until the cache update is completed
            _previousStateLookup = _stateLookup;

            _stateLookup = states.AsEnumerable().ToDictionary(row => row.Field<byte>("STATEBITS"), row => row.Field<string>("STATEDESC"));

            _logStateLookup = logStates.AsEnumerable().ToDictionary(row => row.Field<byte>("STATEBITS"), row => row.Field<string>("STATEDESC"));

            _previousTsQualityLookup = _tsQualityLookup;

            _tsQualityLookup = tsQuality.AsEnumerable().ToDictionary(row => row.Field<byte>("TIMEQUALITY"), row => row.Field<string>("TIMEQUALITYDESC"));

            _translationLookup = translation.AsEnumerable().ToDictionary(row => row.Field<string>("DESCRIPTION"), row => (SubscriptionEventType)row.Field<byte>("TYPE"));

            _typeLookup = types.AsEnumerable().ToDictionary(row => row.Field<short>("TypeBits"), row => row.Field<string>("TypeDesc"));

            RefreshDynamicFieldsTranslations();
        }

        private void WriteConfigurationToCache(IEnumerable<DataRow> configurationRows, FieldInfoTypes updateFieldTypes)
        {
            // Guards against running when basic config has not been retrieved or having been evicted
            if (!_isValid) 
            {
                return;
            }

            if (configurationRows != null)
            {
                var configList = configurationRows.ToList();

                // This can be set to null if the cache is purged at some point.  Saving the ref to a local var
                // allows us to safely add to the table by guaranteeing it is not null. Also, because we are
                // now using a local var it avoids using the _cacheTable member directly.
                var cacheTable = CacheTable;
                cacheTable.BeginLoadData();
                foreach (var configurationRow in configList)
                {
                    var cacheRow = cacheTable.Rows.Find(configurationRow.Field<int>("RECNO"));
                    if (cacheRow != null)
                    {
                        // Update individual columns so as to not overwrite the values of other columns.
                        // Otherwise an event may revert other columns to a stale value.
                        var fieldsToUpdate = AlarmFilterConstants.AlarmModelFieldsTypes.Where(info => (info.Value.FieldInfoTypes & updateFieldTypes) != FieldInfoTypes.None)
                                            .Select(info => info.Key).ToList();
                        cacheRow.BeginEdit();
                        foreach (var fieldToUpdate in fieldsToUpdate)
                        {
                            cacheRow[fieldToUpdate] = configurationRow[fieldToUpdate];
                        }
                        UpdateAlarmRowCacheReadyState(cacheRow, updateFieldTypes);
                        cacheRow.EndEdit();
                    }
                    else
                    {
                        if (updateFieldTypes.HasFlag(FieldInfoTypes.Basic))
                        {
                            // If a new row arrives without its basic fields, the cached data is no longer valid and the cache is refreshed
                            var columnIds = AlarmFilterConstants.AlarmModelFieldsTypes.Where(info => (info.Value.FieldInfoTypes & FieldInfoTypes.Basic) != FieldInfoTypes.None).Select(info => CacheTable.Columns.IndexOf(info.Key)).ToList();
                            // A row that is new to the cache but has any basic column null is not
                            // merged. A full basic refresh is queued on the cache queue instead,
                            // and the rest of this batch is discarded.
                            if (columnIds.Any(columnId => DBNull.Value == configurationRow[columnId]))
                            {
                                // Important! Clear needs to be Cleared on the CacheAccessTaskQueue to ensure ordering
                                // otherwise the DAS update and clear will become out of sync.
                                ITask alarmClearQueue = new IterativeTask(CacheAccessTaskQueue, t => RefreshTasks(t, true));
                                alarmClearQueue.Enqueue();

                                // EndLoadData must pair the BeginLoadData above on this early
                                // return too.
                                cacheTable.EndLoadData();
                                return;
                            }
                        }
                        // New rows get derived flags, the cluster name and default dates before
                        // their ready state is recorded.
                        cacheRow = DataAccessCacheHelper.MergeRowToTable(CacheTable, configurationRow);
                        cacheRow.BeginEdit();
                        InitializeAlarmFields(cacheRow);
                        UpdateAlarmRowCacheReadyState(cacheRow, updateFieldTypes);
                        cacheRow.EndEdit();
                    }
                }
                cacheTable.EndLoadData();

                ResumePendingCalls();
            }
        }

        private IEnumerator<ITask> ProcessOpcEvent(ITask<ProcessOpcEventTaskCompletedArgs> task, SubscriptionEventInfo[] eventInfos)
        {
            if (CacheTable == null || _isValid == false || task.IsCanceled)
            {
                yield break;
            }

            // Checks that the cache is in a valid state (ie basic config has been retrieved) and not having been evicted
            // after hydration but before running
            ConditionCheck cacheChecks = () => _lastState != RedundancyConnectorState.AllDisconnected && !ConfigBasicRetrieved && !task.IsCanceled;

            if (cacheChecks())
            {
                var conditionWaitTask = WaitForCondition(cacheChecks);
                if (conditionWaitTask != null)
                {
                    yield return conditionWaitTask;

                    if (!_isValid || _lastState == RedundancyConnectorState.AllDisconnected || task.IsCanceled)
                    {
                        yield break;
                    }
                }
            }

            var missingOrExpiredAlarms = new HashSet<int>();
            var addedAlarms = new HashSet<int>();

            HashSet<DataRow> modifiedRows = new HashSet<DataRow>();
            DataTable valuesTable = DataAccessCacheHelper.CreateCacheTable(FilterType.Alarm, true);
            DataTable deletedTable = DataAccessCacheHelper.CreateCacheTable(FilterType.Alarm, true);
            HashSet<DataRow> disabledRows = new HashSet<DataRow>();

            // Create the event result data table - this will also return with the result
            foreach (var eventInfo in eventInfos)
            {
                if (eventInfo == null)
                {
                    continue;
                }

                DataRow cachedRow = null;

                SubscriptionEventType eventType = SubscriptionEventType.Unknown;
                if (eventInfo.EventType == EventType.Condition)
                {
                    // OPC2.0 has no event type. It is always "Condition with ActiveChange" instead.
                    eventType = SubscriptionEventType.Condition;
                }
                else
                {
                    SubscriptionEventType subscriptionEventType;
                    // Non-condition events are classified by their message text through the
                    // DTTranslation table. An unknown message becomes Unknown and is skipped by
                    // the default case.
                    if (_translationLookup != null && _translationLookup.TryGetValue(eventInfo.Message, out subscriptionEventType))
                    {
                        eventType = subscriptionEventType;
                    }
                }

                switch (eventType)
                {
                    case SubscriptionEventType.AlarmsAddedTracking:
                        break;
                    default:
                        {
                            // For all other cases we need to update the cache
                            // Find the row in the cache (may not exist yet so it may be null)
                            cachedRow = CacheTable.Rows.Find(new object[] { eventInfo.RecNo });
                            break;
                        }
                }

                // Keep track of the list of fields - this will start with the fields provided by the event
                var recConfiguration = eventInfo.Fields == null ? new List<KeyValuePair<string, object>>() : new List<KeyValuePair<string, object>>(eventInfo.Fields);
                switch (eventType)
                {
                    case SubscriptionEventType.Condition:
                        // These events already have the correct fields - no need to process further
                        break;
                    case SubscriptionEventType.AlarmsDisabledTracking:
                    case SubscriptionEventType.AlarmsEnabledTracking:
                        // These events will updates the Disabled field and will suppress updating of fields if disabled.
                        // The event does not come with other info.
                        if (cachedRow != null)
                        {
                            // The DISABLED value is applied through UpdateAlarmFields below, and
                            // the row's state consistency is checked after all events are applied.
                            recConfiguration.Add(new KeyValuePair<string, object>("DISABLED", (eventType == SubscriptionEventType.AlarmsDisabledTracking)));
                            if (!disabledRows.Contains(cachedRow))
                            {
                                disabledRows.Add(cachedRow);
                            }
                        }
                        break;
                    case SubscriptionEventType.AlarmsAddedTracking:
                        // Added alarms are fetched from the server
                        addedAlarms.Add(eventInfo.RecNo);
                        continue;
                    case SubscriptionEventType.AlarmsDeletedTracking:
                    case SubscriptionEventType.AlarmsModifiedTracking:
                        // The old values of the removed rows are logged in a separate data table which will be sent to
                        // the Client level to pass to their delete/modified delegates.
                        if (cachedRow != null)
                        {
                            if (disabledRows.Contains(cachedRow))
                            {
                                disabledRows.Remove(cachedRow);
                            }
                            if (modifiedRows.Contains(cachedRow))
                            {
                                modifiedRows.Remove(cachedRow);
                            }
                            // The old row is copied into the deleted table before removal so that
                            // listeners receive its previous values. It is also dropped from the
                            // sets processed later, because removed rows cannot be read.
                            deletedTable.ImportRow(cachedRow);
                            CacheTable.Rows.Remove(cachedRow);
                        }

                        if (eventType != SubscriptionEventType.AlarmsModifiedTracking)
                        {
                            continue;
                        }

                        // For modified events we will fetch the row from the server again
                        addedAlarms.Add(eventInfo.RecNo);
                        continue;
                    default:
                        continue;
                }

                // Update cached row if it exists.
                if (cachedRow != null)
                {
                    var convertedList = recConfiguration;

                    // Apply the changes
                    UpdateAlarmFields(cachedRow, convertedList.ToArray());
                    if (!modifiedRows.Contains(cachedRow))
                    {
                        modifiedRows.Add(cachedRow);
                    }
                }
            }

            // look on disabledRows for any rows which are set to disabled, and push that state to the row.
            foreach (var disabledRow in disabledRows)
            {
                var disabled = (bool)disabledRow["DISABLED"];
                short stateInt;
                if (!CheckCacheStateConsistency(disabledRow, disabled, out stateInt))
                {
                    // True if the inconsistency can be resolved simply, by specifying the setting of STATENUMERIC
                    var simpleResolutionPossible = disabled ||
                            (!AlarmFilterConstants.IsAlarmOn(stateInt) && AlarmFilterConstants.IsAck(stateInt));

                    if (simpleResolutionPossible)
                    {
                        UpdateAlarmFields(disabledRow, new[] { new KeyValuePair<string, object>("STATENUMERIC", stateInt) });
                    }
                    else
                    {
                        // Fetch missing data from the server, this must be performed at the end of the function,
                        // to allow the processing of the standard events to take place first.
                        var logMessage = string.Format("AlarmTagCache.ProcessOpcEvent: Received standalone {0} tracking event for alarm {{[TagEx,{1}], [StateNumeric,{2}]}}. Re-fetching record from DB Configuration.", SubscriptionEventType.AlarmsEnabledTracking, disabledRow["TAGEX"], disabledRow["STATENUMERIC"]);
                        Logger.Write("Unusual Event", logMessage, 0, TraceEventType.Error, "ConnectionManager");

                        // We will reregister it as a row to update, to treat the event as a new event and fetch the information from the server,
                        // and we will remove it from the cache table, as we are not confident it contains all the config.
                        addedAlarms.Add((int)disabledRow["RECNO"]);
                        deletedTable.ImportRow(disabledRow);
                        modifiedRows.Remove(disabledRow);
                        CacheTable.Rows.Remove(disabledRow);
                    }
                }
            }

            // Rows without detailed config are re-fetched, the others are reported as updated.
            foreach (var modifiedRow in modifiedRows)
            {
                var state = GetAlarmRowCacheReadyState(modifiedRow);

                // Rows that lack detailed config are held back from the result and fetched again,
                // so listeners only get fully detailed rows.
                if ((state & FieldInfoTypes.Detailed) == FieldInfoTypes.None)
                {
                    missingOrExpiredAlarms.Add((int)modifiedRow["RECNO"]);
                }
                else
                {
                    valuesTable.ImportRow(modifiedRow);
                }
            }

            if (missingOrExpiredAlarms.Any() || addedAlarms.Any())
            {
                // Update outdated config & re-hydrate.
                yield return new IterativeTask(CacheAccessTaskQueue, task1 => UpdateOutdatedAlarms(task1, missingOrExpiredAlarms, false, addedAlarms));
            }

            task.Prop1 = new ProcessOpcEventTaskCompletedArgs(valuesTable, deletedTable);
        }

        protected virtual IEnumerator<ITask> Query(ITask<QueryEventTaskCompletedArgs> task,
                                                    IDataAccessFilterEngine filterEngine,
                                                    bool waitForUpdate, ulong queryId)
        {
            if (_isValid && !task.IsCanceled)
            {
                var incompleteAlarms = new List<int>();
                var filter = filterEngine != null ? filterEngine.Filter : null;
                ConditionCheck cacheChecks = () => _lastState != RedundancyConnectorState.AllDisconnected && !ConfigBasicRetrieved && !task.IsCanceled;

                if (cacheChecks())
                {
                    var conditionWaitTask = WaitForCondition(cacheChecks);
                    yield return conditionWaitTask;

                    if (!_isValid || _lastState == RedundancyConnectorState.AllDisconnected || !ConfigBasicRetrieved || task.IsCanceled)
                    {
                        yield break;
                    }
                }

                // Incomplete rows relevant to the filter's fields are fetched first. Without
                // waitForUpdate the query returns the current data and the fetch continues in the
                // background.
                if (GetIncompleteAlarms(CacheTable.AsEnumerable().Select(row => row.Field<int>("RECNO")),
                                         filter, true, out incompleteAlarms))
                {
                    var processIncompleteTask = new IterativeTask(CacheAccessTaskQueue,
                                                                  t => UpdateOutdatedAlarms(t, new HashSet<int>(incompleteAlarms), waitForUpdate));
                    if (waitForUpdate)
                    {
                        yield return processIncompleteTask;
                        if (!_isValid)
                        {
                            yield break;
                        }
                    }
                    else
                    {
                        processIncompleteTask.Enqueue();
                    }
                }

                // Copy results into new table which will be passed back in the async result
                DataTable table = null;
                if (CacheTable != null)
                {
                    // Use of the Keys property is currently designed for GetDetails performance, i.e. Get the details of a list of keys,
                    // while filtering by a list of fields contained in those rows. This can be used to optimise the performance of UAs
                    // via suppressing some of the regular GetDetails calls, as the Detail Pane requires information on all fields displayed
                    // simultaneously. Usage of the Keys property is restricted to a GetDetails call.
                    var requiredFieldInfoTypes = FieldInfoTypesRequiredForFilter(filter);
                    IEnumerable<DataRow> matchingRows;
                    if (filter != null && filter.Keys != null)
                    {
                        // Key lookups only consider keys of this cluster, compared
                        // case-insensitively. Keys that are not in the cache are dropped silently.
                        var filterKeys = filterEngine.Filter.Keys.Where(keyRow => ClusterName.Equals(keyRow.Field<string>("CLUSTER"), StringComparison.InvariantCultureIgnoreCase))
                                                        .Select(keyRow => new {keyRow, row = CacheTable.Rows.Find(DataAccessCacheHelper.GetKeysFromDataRow(keyRow, CacheTable))})
                                                        .Where(a => a.row != null)
                                                        .Select(a => a.row);

                        matchingRows = filterKeys;
                    }
                    else
                    {
                        matchingRows = CacheTable.AsEnumerable();
                    }

                    // Deleted rows and rows that lack fields needed by the filter are excluded, so
                    // incomplete rows never reach the filter engine.
                    matchingRows = matchingRows.Where(row => DataRowIsUsable(row) && AlarmTagCache.CheckCacheReadyState(row, requiredFieldInfoTypes)).ToList();

                    IEnumerable<DataRow> filteredRows = null;
                    if(matchingRows.Any())
                    {
                        if (filterEngine != null)
                        {
                            IEnumerable<DataRow> unfilteredRows;
                            filterEngine.FilterRows(matchingRows, out filteredRows, out unfilteredRows);

                            if (filteredRows != null)
                            {
                                filteredRows = filteredRows.ToList();
                            }
                        }
                        else
                        {
                            filteredRows = matchingRows;
                        }
                    }

                    table = CacheTable.Clone();

                    if (filteredRows != null && filteredRows.Any())
                    {
                        var recNos = filteredRows.Select(row => row.Field<int>("RECNO"));
                        var requestedRecNos = new HashSet<int>(recNos);
                        // A second check covers the fields requested for display as well as the
                        // filter fields, since filterOnly is false here.
                        if (GetIncompleteAlarms(requestedRecNos.ToArray(), filter, false, out incompleteAlarms))
                        {
                            var processIncompleteTask = new IterativeTask(CacheAccessTaskQueue,
                                                                            t => UpdateOutdatedAlarms(t, new HashSet<int>(incompleteAlarms), waitForUpdate));
                            if (waitForUpdate)
                            {
                                yield return processIncompleteTask;
                                if (!_isValid)
                                {
                                    yield break;
                                }
                            }
                            else
                            {
                                processIncompleteTask.Enqueue();
                            }
                        }

                        // With all servers disconnected the query ends without setting a result,
                        // leaving the initial args with a null table.
                        if (_lastState == RedundancyConnectorState.AllDisconnected)
                        {
                            yield break;
                        }
                        try
                        {
                            table.BeginLoadData();
                            // Rows are re-found by RECNO because the fetch may have replaced them
                            // with new rows.
                            foreach (var row in requestedRecNos
                                .Select(i => CacheTable.Rows.Find(i)).Where(row => row != null))
                            {
                                table.ImportRow(row);
                            }
                            table.EndLoadData();
                        }
                        catch (Exception e)
                        {
                            Logger.Write("Exception", "An error occurred in AlarmTagCache::Query: {0}", 0, TraceEventType.Critical, "ConnectionManager", e.ToString());
                            throw;
                        }
                    }
                }

                // We use the result object to pass back our computed result and any exceptions encountered
                task.Prop1 = new QueryEventTaskCompletedArgs(table, queryId);
            }
        }

        private static bool DataRowIsUsable(DataRow row)
        {
            // A deleted row will return null for its RECNO field
            return (row.RowState != DataRowState.Deleted);
        }

        private IEnumerator<ITask> GetNextRecordNumberTasks(ITask<int> parentTask, IDataAccessFilterEngine filterEngine, int currentRecord)
        {
            if (_isValid && !parentTask.IsCanceled)
            {
                parentTask.Prop1 = -1;
                ConditionCheck cacheChecks = () => _lastState != RedundancyConnectorState.AllDisconnected && !ConfigBasicRetrieved && !parentTask.IsCanceled;

                while (cacheChecks())
                {
                    var conditionWaitTask = WaitForCondition(cacheChecks);
                    if (conditionWaitTask != null)
                    {
                        yield return conditionWaitTask;

                        if (!_isValid || _lastState == RedundancyConnectorState.AllDisconnected || parentTask.IsCanceled)
                        {
                            yield break;
                        }
                    }
                }

                // A single filter string is first tried as an exact TAG. Example: the filter
                // TAG="Pump1" fails as a whole, then the part after '=' is trimmed and stripped of
                // quotes to give Pump1.
                if (filterEngine != null && filterEngine.Filter != null && filterEngine.Filter.RowFilterList.Count == 1)
                {
                    // The cache view is indexed by TAG: try the filter string first, then the value part of a "FIELD=value" filter
                    var tagFilter = filterEngine.Filter.RowFilterList[0];
                    var index = _cacheViewWithTagIndex.Find(tagFilter);
                    if (index < 0)
                    {
                        var splitTagFilter = tagFilter.Split('=');
                        if (splitTagFilter.Count() == 2)
                        {
                            index = _cacheViewWithTagIndex.Find(splitTagFilter[1].Trim().Replace("\"", ""));
                        }
                    }
                    if (index >= 0)
                    {
                        var row = _cacheViewWithTagIndex[index];
                        parentTask.Prop1 = row.Row.Field<int>("RECNO");
                        yield break;
                    }
                }

                // The enumerator is kept between calls so that sequential next-record requests
                // continue from the last position without rescanning.
                if (_cacheEnumerator == null)
                {
                    _cacheEnumerator = CacheTable.Rows.GetEnumerator();
                }

                // Set the cache iterator to the same point as supplied by the end-user
                MoveToSpecifiedRecord(currentRecord);

                while (_cacheEnumerator.MoveNext())
                {
                    var currentRow = _cacheEnumerator.Current as DataRow;
                    if (currentRow != null)
                    {
                        if (filterEngine != null && filterEngine.Filter != null && filterEngine.Filter.RowFilterList.Count > 0
                            && !CheckCacheReadyState(currentRow, filterEngine.Filter))
                        {
                            var incompleteAlarms = new HashSet<int>();
                            incompleteAlarms.Add(currentRow.Field<int>("RECNO"));

                            // The row must contain the fields required for the filter before it can be matched.
                            var processIncompleteTask = new IterativeTask(CacheAccessTaskQueue,
                                                                          t => UpdateOutdatedAlarms(t, incompleteAlarms, true));
                            yield return processIncompleteTask;

                            if (!_isValid)
                            {
                                yield break;
                            }

                            // A null enumerator means the fetch changed the table. The fetched row
                            // is checked directly, and the search otherwise restarts as a new task
                            // from the same record.
                            if (_cacheEnumerator == null)
                            {
                                // The cache was modified while updating, so the iterator can no longer be used
                                if (currentRow.RowState != DataRowState.Detached && filterEngine.IsMatchingRow(currentRow))
                                {
                                    parentTask.Prop1 = currentRow.Field<int>("RECNO");
                                    yield break;
                                }

                                var nextRecordTask = GetNextRecordNumber(filterEngine, currentRecord);
                                if (nextRecordTask != null)
                                {
                                    yield return nextRecordTask;
                                    parentTask.Prop1 = nextRecordTask.Prop1;
                                }
                                yield break;
                            }

                            // The fetch may have completed without the needed fields, and the
                            // search stops here with -1 instead of looping on this row.
                            if (!CheckCacheReadyState(currentRow, filterEngine.Filter))
                            {
                                yield break;
                            }
                        }

                        if (filterEngine == null || filterEngine.IsMatchingRow(currentRow))
                        {
                            parentTask.Prop1 = currentRow.Field<int>("RECNO");
                            yield break;
                        }
                    }

                    // A table change caused by the filter engine is recovered by re-seeking to the
                    // caller's record.
                    if (_cacheEnumerator == null)
                    {
                        _cacheEnumerator = CacheTable.Rows.GetEnumerator();
                        MoveToSpecifiedRecord(currentRecord);
                    }
                }
            }
        }

        private static FieldInfoTypes FieldInfoTypesRequiredForFilter(IAlarmFilter filter, bool filterOnly = true)
        {
            // No filter, or no display fields when those are counted, means every config and
            // client-state field is required.
            if (filter == null || (!filterOnly && !filter.FieldNameList.Any()))
            {
                return FieldInfoTypes.AllConfigAndClientState;
            }

            // Determine the list of fields required, including those required by the filter in addition to those required by the client
            var requiredFields = new List<string>();
            requiredFields.AddRange(filter.OrderbyKeyList.Select(sortField => sortField.Key));
            // The field name is the part before the first '='. Example: "TAG=Pump1" requires TAG.
            requiredFields.AddRange(filter.RowFilterList.Select(rowFilter => rowFilter.Split('=').First()));
            if (!filterOnly)
            {
                requiredFields.AddRange(filter.FieldNameList.ToList());
            }
            requiredFields = requiredFields.Distinct().ToList();

            // From the above fields, find which FieldType the fields correspond to
            var fieldInfoTypes = requiredFields.Join(AlarmFilterConstants.AlarmModelFieldsTypes, field => field, pair => pair.Key,
                                                (s, pair) => pair.Value.FieldInfoTypes);

            // Sum of the parts
            return fieldInfoTypes.Aggregate(FieldInfoTypes.None,
                                                    (current, fieldInfoTypes1) => current | fieldInfoTypes1 & FieldInfoTypes.AllConfigAndClientState);
        }

        private void MoveToSpecifiedRecord(int currentRecord)
        {
            // A negative record number means the search starts before the first row. When
            // currentRecord is not found, the enumerator ends up exhausted and the next MoveNext
            // returns false.
            if (currentRecord >= 0)
            {
                // Set the cache iterator to the same point as supplied by the end-user
                var correctRecordLocationFound = false;
                var currentRow = _cacheEnumerator.Current as DataRow;
                if (currentRow != null && currentRow.Field<int>("RECNO") == currentRecord)
                {
                    // The enumerator is already at the correct location
                    correctRecordLocationFound = true;
                }
                else
                {
                    // The enumerator is not at the correct location so we will need to reset it and start again
                    _cacheEnumerator.Reset(); // MUST be at start for iterator to work
                }

                while (!correctRecordLocationFound)
                {
                    if (!_cacheEnumerator.MoveNext())
                    {
                        break;
                    }

                    currentRow = _cacheEnumerator.Current as DataRow;
                    if (currentRow != null && currentRow.Field<int>("RECNO") == currentRecord)
                    {
                        correctRecordLocationFound = true;
                    }
                }
            }
            else
            {
                // Setting as start of iterator
                _cacheEnumerator.Reset();
            }
        }

        private IEnumerator<ITask> UpdateLocaleTasks(ServerLocaleChangedEventArgs args)
        {
            // Guards against running when basic config has not been retrieved or having been evicted
            if (_isValid && _lastState != RedundancyConnectorState.AllDisconnected && args.LocaleId != LocaleId)
            {
                // If locale has changed to something new, update and re-fetch all the rows previously marked as detailed
                LocaleId = args.LocaleId;

                // The set is captured before the detailed config is cleared, because clearing
                // marks every row incomplete.
                var detailedRecords = new HashSet<int>(GetConfigDetailedAlarms());

                var clearDetailedTask = new IterativeTask(CacheAccessTaskQueue, task => RefreshTasks(task, false));
                yield return clearDetailedTask;

                // Guards against running when basic config has not been retrieved or having been evicted
                if (_isValid)
                {
                    var refreshTask = new IterativeTask(CacheAccessTaskQueue, task => UpdateOutdatedAlarms(task, detailedRecords, false));
                    yield return refreshTask;
                }
            }
        }

        private IEnumerator<ITask> RefreshTasks(IterativeTask task, bool refreshBasic)
        {
            // Guards against running when basic config has not been retrieved or having been evicted
            if (!_isValid || task.IsCanceled)
            {
                // Exit loop if purging
                yield break;
            }
            
            Logger.Write("AlarmTagCache.RefreshTasks", 0, TraceEventType.Information, "ConnectionManager");

            // The translation tables are re-read on every refresh.
            // For a basic refresh, a lease is obtained, the cache is synchronised with the server using the configuration timestamps
            // and the changed alarms are fetched again. Otherwise only the detailed config is cleared.
            var translationTableNames = new List<string>
                                        { 
                                            "DTAlarmState",
                                            "DTAlarmLogState",
                                            "DTTimeQuality",
                                            "DTTranslation",
                                            "DTAlarmType"
                                        };
            var retunedTranslations = _connector.GetRawDataTables(translationTableNames);
            if (retunedTranslations != null)
            {
                yield return retunedTranslations;
            }

            if (!_isValid || task.IsCanceled)
            {
                yield break;
            }

            var failedPurge = false;
            var refetchBasicFromLease = false;

            // Every translation table must be returned and non-null, or the refresh fails and is
            // retried.
            if (retunedTranslations == null || retunedTranslations.Prop1 == null || retunedTranslations.Prop1.Count != translationTableNames.Count
                || retunedTranslations.Prop1.Any(kvp => kvp.Value == null))
            {
                failedPurge = true;
            }
            else
            {
                var translationTables = retunedTranslations.Prop1;
                UpdateDataTables(translationTables["DTAlarmState"],
                                 translationTables["DTAlarmLogState"],
                                 translationTables["DTTimeQuality"],
                                 translationTables["DTTranslation"],
                                 translationTables["DTAlarmType"]);
            }

            if (!failedPurge)
            {
                if (refreshBasic)
                {
                    var obtainLeaseTask = _connector.ObtainLease();
                    if (obtainLeaseTask == null)
                    {
                        failedPurge = true;
                    }
                    else
                    {
                        yield return obtainLeaseTask;

                        if (!_isValid || task.IsCanceled)
                        {
                            yield break;
                        }

                        // A lease left over from an earlier refresh is given up before the new
                        // lease id is stored. This runs after the new lease is obtained, so at
                        // most one id is tracked at a time.
                        if (_leaseId != -1) // Hydrating without relinquishing might constitute a memory leak
                        {
                            var relinquishLeaseTasks = _connector.RelinquishLease(_leaseId); // Connection Manager has its own error handling for failure
                            if (relinquishLeaseTasks != null)
                            {
                                _leaseId = -1;
                                relinquishLeaseTasks.Enqueue();
                            }
                        }

                        // A null result or a Retry request counts as failure. A lease id of -1
                        // with success proceeds without marking the lease for relinquishing at the
                        // end.
                        failedPurge = (obtainLeaseTask.Prop1 == null || obtainLeaseTask.Prop1.Retry);
                        if (!failedPurge && obtainLeaseTask.Prop1.LeaseId != -1)
                        {
                            _leaseId = obtainLeaseTask.Prop1.LeaseId;
                            refetchBasicFromLease = true;
                        }
                    }

                    var requestRefetchIds = new HashSet<int>();

                    if (!failedPurge)
                    {
                        // Can be cleared, as if the basic post process fails we will reclear and not hydrate again.
                        _pendingAlarmIds.Clear();
                        
                        var refreshTask = _connector.GetAlarmConfiguration(null,
                                                                            string.Empty,
                                                                            FieldInfoTypes.TimestampsOnly,
                                                                            new List<string>
                                                                            {
                                                                                "CONFIGTIME",
                                                                                "ALARMLASTUPDATETIME"
                                                                            });
                        if (refreshTask != null)
                        {
                            yield return refreshTask;

                            if (!_isValid || task.IsCanceled)
                            {
                                yield break;
                            }

                            var dataReadyArgs = refreshTask.Prop1;
                            if (dataReadyArgs != null && dataReadyArgs.ReadyType == DataReadyType.Success)
                            {
                                var removedIds = new HashSet<int>();

                                // Remove all alarms from the cache that are no longer on the server
                                var oldKeys = CacheTable.AsEnumerable().Select(row => row.Field<int>("RECNO")).ToList();
                                var updatedKeys = dataReadyArgs.UpdatedEvents.Select(row => row.Field<int>("RECNO")).ToList();

                                // Rows whose RECNO is absent from the server's timestamp list are
                                // removed and reported as removed.
                                oldKeys.RemoveAll(updatedKeys.Contains);

                                foreach (var id in oldKeys)
                                {
                                    var row = CacheTable.Rows.Find(id);
                                    if (row != null)
                                    {
                                        CacheTable.Rows.Remove(row);
                                        _incompleteAlarmIds.Remove(id);
                                        removedIds.Add(id);
                                    }
                                }

                                var alarmTimestampsDictionary = dataReadyArgs.UpdatedEvents.ToLookup(row => row.Field<int>("RECNO"), row => row); // It does not matter if these are duplicated.
                                foreach (var incompleteIdsGrouping in alarmTimestampsDictionary)
                                {
                                    var timestamps = incompleteIdsGrouping.First();
                                    var configTime = timestamps.Field<DateTime>("CONFIGTIME");
                                    var alarmUpdateTime = timestamps.Field<DateTime>("ALARMLASTUPDATETIME");
                                    var cacheRow = CacheTable.Rows.Find(incompleteIdsGrouping.Key);
                                    // Rows that are new, or whose CONFIGTIME or
                                    // ALARMLASTUPDATETIME is older than the server's, are removed
                                    // and refetched. Rows with equal timestamps are kept as
                                    // cached. Only the first row per RECNO is used.
                                    if (cacheRow == null || (cacheRow.Field<DateTime>("CONFIGTIME") < configTime || cacheRow.Field<DateTime>("ALARMLASTUPDATETIME") < alarmUpdateTime))
                                    {
                                        if (cacheRow != null)
                                        {
                                            removedIds.Add(incompleteIdsGrouping.Key);
                                            CacheTable.Rows.Remove(cacheRow);
                                        }

                                        // New or outdated alarms are fetched again
                                        requestRefetchIds.Add(incompleteIdsGrouping.Key);
                                        _incompleteAlarmIds.Add(incompleteIdsGrouping.Key);
                                    }
                                }

                                OnConfigUpdated(null, removedIds, false);
                            }
                            else
                            {
                                failedPurge = true;
                            }
                        }
                        else
                        {
                            failedPurge = true;
                        }
                    }

                    if (!failedPurge && requestRefetchIds.Any())
                    {
                        // Request the incomplete IDs to be expanded and the cache to be hydrated
                        var hydrateTask = new IterativeTask<bool>(CacheAccessTaskQueue, t => FetchAndStoreConfigurationTasks(t, requestRefetchIds.ToList(), FieldInfoTypes.AllBasic));
                        yield return hydrateTask;

                        if (!_isValid || task.IsCanceled)
                        {
                            yield break;
                        }

                        if (!hydrateTask.Prop1)
                        {
                            failedPurge = true;
                        }
                    }

                    // Waiting queries and events are only released once the whole basic hydration
                    // has succeeded. On failure ConfigBasicRetrieved keeps its previous value.
                    if (!failedPurge) //Mark service as ready to accept requests
                    {
                        ConfigBasicRetrieved = true;

                        ResumePendingCalls();
                    }
                }
                else
                {
                    ClearDetailedConfig();
                }
            }

            // The lease obtained by this refresh is relinquished once the refresh is over
            if (refetchBasicFromLease)
            {
                var relinquishLeaseTasks = _connector.RelinquishLease(_leaseId);
                if (relinquishLeaseTasks != null)
                {
                    _leaseId = -1;
                    yield return relinquishLeaseTasks;

                    if (!_isValid || task.IsCanceled)
                    {
                        yield break;
                    }
                }
            }

            // Only the refresh currently registered as pending clears the slot, so a cancelled
            // older refresh cannot erase a newer one.
            if (refreshBasic && _pendingBasicRefreshTask == task)
            {
                _pendingBasicRefreshTask = null;
            }

            if (failedPurge)
            {
                Logger.Write("Basic config retrieval failed, retrying", 0, TraceEventType.Error, "ConnectionManager");

                // Any failure, whether translations, lease, timestamps or hydration, schedules the
                // same kind of refresh again after 1000 ms. A basic retry is registered as pending
                // so a later failover can cancel it.
                var retryTask = new IterativeTask(CacheAccessTaskQueue, t => RefreshTasks(t, refreshBasic));
                _delayedEnqueueManager.EnqueueDelayed(retryTask, 1000);

                if (refreshBasic)
                {
                    _pendingBasicRefreshTask = retryTask;
                }
            }
        }

        private void OnConfigUpdated(IEnumerable<DataRow> configurationRows, IEnumerable<int> removedRecNos, bool refresh)
        {
            if (_configUpdated.HasRegisteredCallbacks)
            {
                DataTable added;
                if (refresh)
                {
                    // A refresh reports the whole table as added. Otherwise only the given rows
                    // are reported, taken from the cache when present so that CACHESTATE is
                    // current.
                    added = CacheTable.Copy();
                }
                else if (configurationRows != null)
                {
                    added = CacheTable.Clone();
                    foreach (DataRow configurationRow in configurationRows)
                    {
                        var keys = DataAccessCacheHelper.GetKeysFromDataRow(configurationRow, null);
                        var cacheRow = CacheTable.Rows.Find(keys);
                        // re-fetch from cache - this ensures that the CacheState field is correctly recorded.
                        added.ImportRow(cacheRow ?? configurationRow);
                    }
                }
                else
                {
                    added = CacheTable.Clone();
                }

                DataTable removed = CacheTable.Clone();

                if (removedRecNos != null)
                {
                    foreach (var recNo in removedRecNos)
                    {
                        var newRow = removed.NewRow();
                        newRow["CLUSTER"] = ClusterName;
                        newRow["RECNO"] = recNo;
                        removed.Rows.Add(newRow);
                    }
                }

                // Only rows with all config and client-state fields are announced as added.
                var addedRows = added.AsEnumerable().Where(row => CheckCacheReadyState(row, FieldInfoTypes.AllConfigAndClientState));
                var removedRows = removed.AsEnumerable();

                if (addedRows.Any() || removedRows.Any())
                {
                    _configUpdated.EnqueueCallbackTasks(new ConfigUpdatedEventArgs(addedRows, removedRows, refresh));
                }
            }
        }

        private void OnConnectionStateChanged(RedundantConnectionStateChangedEventArgs args)
        {
            Logger.Write("AlarmTagCache.OnConnectionStateChanged", 0, TraceEventType.Information, "ConnectionManager");
            var lastPreferredServer = _lastPreferredServer;
            _lastState = args.State;
            _lastPreferredServer = args.PreferredServer;

            // A refresh is only needed when a connection exists and the preferred server changed.
            // Otherwise waiting tasks are just resumed so their conditions re-check the new state.
            if (_lastState == RedundancyConnectorState.AllDisconnected || _lastPreferredServer == lastPreferredServer)
            {
                // No refresh needed; let the waiting tasks re-evaluate their conditions
                ResumePendingCalls();
                return;
            }

            // If there is a currently pending basic refresh task we must cancel it to avoid any possible issues,
            // simply because the outdated refresh task may run after the new connection, and we will wind up with
            // a cache in an unexpected state
            if (_pendingBasicRefreshTask != null)
            {
                _pendingBasicRefreshTask.Cancel();
            }

            // The flag is reset before waiters resume, so the waiters wait again until the new
            // basic refresh completes.
            ConfigBasicRetrieved = false;
            ResumePendingCalls();

            _pendingBasicRefreshTask = new IterativeTask(CacheAccessTaskQueue, t => RefreshTasks(t, true)); // Cancels on shutdown, implicit.
            _pendingBasicRefreshTask.Enqueue();
        }

        private void OnLocaleChanged(ServerLocaleChangedEventArgs args)
        {
            Logger.Write("AlarmTagCache.OnLocaleChanged", 0, TraceEventType.Information, "ConnectionManager");

            // Cancels on shutdown, implicit.
            var updateLocaleTask = new IterativeTask(CacheAccessTaskQueue, t => UpdateLocaleTasks(args));
            updateLocaleTask.Enqueue();
        }

        /// <summary>
        /// Utilised as a callback mechanism to defer processing until certain events are triggered.
        /// Applicable to waiting for Lease Initialization and Data Retrieval.
        /// </summary>
        /// <param name="waitCondition">Delegate to be used to execute criteria for completing the wait for condition.
        /// it returns false if the condition will not be met.</param>
        private ITask WaitForCondition(ConditionCheck waitCondition)
        {
            return new Task<QueryEventTaskCompletedArgs>(CacheAccessTaskQueue, waitTask =>
            {
                if (!_isValid)
                {
                    return;
                }
                // When the condition already holds on the cache queue, the task is parked as
                // manual-completion and finishes only when ResumePendingCalls re-enqueues it.
                // Otherwise it completes immediately. Callers re-check their state afterwards
                // because a resume does not imply the condition has cleared.
                if (waitCondition())
                {
                    waitTask.CompleteManually = true;
                    _waitingTasks.Enqueue(waitTask);
                }
            });
        }

        /// <summary>
        /// Will enqueue any pending calls that are added.
        /// </summary>
        private void ResumePendingCalls()
        {
            // Every parked task is released. Each one re-evaluates its condition and may park
            // itself again.
            while (_waitingTasks.Count > 0)
            {
                var resumeTask = _waitingTasks.Dequeue();
                if (resumeTask != null)
                {
                    resumeTask.CompleteManually = false;
                    resumeTask.Enqueue();
                }
            }
        }

        /// <summary>
        /// Applies the supplied field values to an alarm row in the cache.
        /// </summary>
        /// <param name="alarmRow">The alarm row to update.</param>
        /// <param name="fields">The fields.</param>
        private void UpdateAlarmFields(DataRow alarmRow, KeyValuePair<string, object>[] fields)
        {
            alarmRow.BeginEdit();

            var updateDescription = true;

            if (alarmRow.Field<short>("TYPENUM") == 1 ||
                alarmRow.Field<short>("TYPENUM") == 9)
            {
                var fieldList = fields.ToList();
                var index = fieldList.FindIndex(0, kvp => kvp.Key == "STATENUMERIC");
                if (index < 0)
                {
                    updateDescription = false;
                }
                else
                {
                    var stateNumericValue = alarmRow["STATENUMERIC"];
                    if (DBNull.Value != fieldList[index].Value)
                    {
                        var state = (short)fieldList[index].Value;
                        // For variable alarm types, the description is only updated when the
                        // incoming state is non-negative and the row had no state yet or the state
                        // value is non-zero. An event without STATENUMERIC never updates the
                        // description.
                        updateDescription = state >= 0 && (stateNumericValue == DBNull.Value || AlarmFilterConstants.StateValue(state) != 0);
                    }
                }
            }
            foreach (var field in fields)
            {
                var key = field.Key;
                var value = field.Value;

                // If the field is null then ignore.
                if (DBNull.Value != value)
                {
                    if (key == "VALUE"
                        || key == "SETPOINT")
                    {
                        // Only update these fields the alarm is variable
                        if ((short)alarmRow["TYPENUM"] == 1
                            || (short)alarmRow["TYPENUM"] == 9)
                        {
                            if (value != DBNull.Value)
                            {
                                alarmRow[key] = value;
                            }
                        }
                        continue;
                    }

                    if (key == "DESCRIPTION")
                    {
                        // This field must not be updated if a different field was not updated, and the state-derived descriptions hence cannot be updated.
                        if (updateDescription)
                        {
                            alarmRow["DESCRIPTION"] = value;
                        }
                        continue;
                    }

                    if (key == "STATENUMERIC")
                    {
                        var stateInt = (short)value;
                        string description;
                        if (_stateLookup.TryGetValue((byte)AlarmFilterConstants.StateValue(stateInt), out description))
                        {
                            if (updateDescription)
                            {
                                alarmRow["STATE"] = description;
                            }

                            var logStateType = AlarmFilterConstants.GetLogStateType(stateInt);
                            if (logStateType == AlarmFilterConstants.LogStateType.Unknown)
                            {
                                alarmRow["LOGSTATE"] = description;
                            }
                            else
                            {
                                if (_logStateLookup.TryGetValue((byte)logStateType, out description))
                                {
                                    alarmRow["LOGSTATE"] = description;
                                }
                            }

                        }

                        if (stateInt > 0)
                        {
                            var stateType = AlarmFilterConstants.GetStateType(stateInt);
                            if (_typeLookup.TryGetValue(stateType, out description))
                            {
                                alarmRow["TYPE"] = description;
                            }
                        }
                        else
                        {
                            alarmRow["TYPE"] = string.Empty;
                        }

                        var sumStateNumericValue = alarmRow["SUMSTATENUMERIC"];
                        // SUMSTATE is only seeded when it is empty, or moved off a zero state
                        // value to a non-zero one. Once a summary state is non-zero, later state
                        // changes leave it alone.
                        if (sumStateNumericValue == DBNull.Value || (AlarmFilterConstants.StateValue((short)sumStateNumericValue) == 0 && AlarmFilterConstants.StateValue(stateInt) != 0))
                        {
                            alarmRow["SUMSTATENUMERIC"] = stateInt;
                            alarmRow["SUMSTATE"] = alarmRow["STATE"];
                        }
                    }
                    else if (key == "QUALITYNUMERIC")
                    {
                        // The high byte of the quality value is the key into the timestamp quality
                        // table. Example: 0x0140 >> 8 gives 0x01. The unboxing cast requires the
                        // boxed value to be a uint.
                        var qualityHigh = (byte)(((uint)value) >> 8);
                        string tsQuality;
                        if (_tsQualityLookup.TryGetValue(qualityHigh, out tsQuality))
                        {
                            alarmRow["TIMESTAMPQUALITY"] = tsQuality;
                        }
                    }

                    // Every non-null field other than VALUE, SETPOINT and DESCRIPTION, including
                    // STATENUMERIC and QUALITYNUMERIC, is written to the column of the same name
                    // after its derived columns are set.
                    alarmRow[key] = value;
                }
            }

            alarmRow.EndEdit();
        }

        /// <summary>
        /// Updates an alarm row when it is *added* to the cache.
        /// Sets default values for fields that are not explicitly set in the supplied row.
        /// </summary>
        /// <param name="row">The datarow.</param>
        private void InitializeAlarmFields(DataRow row)
        {
            // ACKNOWLEDGED / ACTIVE flags are dervied from the StateNumeric field, but are not taken
            // directly from the model/server, and as such must be derived here, so as not to be
            // unrecognized by the data and correctly compute the cache state.
            if (row["STATENUMERIC"] == DBNull.Value)
            {
                // A row without a state is treated as acknowledged and inactive.
                row["ACKNOWLEDGED"] = true;
                row["ACTIVE"] = false;
            }
            else
            {
                var stateNumericField = (short)row["STATENUMERIC"];
                row["ACKNOWLEDGED"] = AlarmFilterConstants.IsAck(stateNumericField);
                row["ACTIVE"] = AlarmFilterConstants.IsAlarmOn(stateNumericField);
            }

            if (row["CLUSTER"] == DBNull.Value)
            {
                row["CLUSTER"] = ClusterName;
            }

            // Dates can't be null
            foreach (DataColumn dataColumn in row.Table.Columns)
            {
                if (dataColumn.DataType == typeof(DateTime) && row[dataColumn.ColumnName] == DBNull.Value)
                {
                    // Empty DateTime columns are set to 1970-01-01 so that timestamp comparisons
                    // in RefreshTasks and Field<DateTime> never meet DBNull.
                    row[dataColumn.ColumnName] = new DateTime(1970, 1, 1);
                }
            }
        }

        private IEnumerator<ITask> UpdateOutdatedAlarms(ITask task, HashSet<int> outdatedAlarms, bool waitForUpdate, HashSet<int> addedAlarms = null)
        {
            if (_isValid)
            {
                // Fetch updated details on these records
                if (addedAlarms != null && addedAlarms.Any())
                {
                    var newRowTask =
                        new IterativeTask<bool>(CacheAccessTaskQueue,
                                                t => FetchAndStoreConfigurationTasks(t, addedAlarms.ToList(), FieldInfoTypes.AllBasic));
                    yield return newRowTask;
                }
            }

            if (!_isValid)
            {
                yield break;
            }

            if (outdatedAlarms.Any() || (addedAlarms != null && addedAlarms.Any()))
            {
                var detailedAlarms = _requestedAlarmIds;

                // Queue the alarms for retrieval, skipping those already being fetched.
                detailedAlarms.UnionWith(outdatedAlarms.Where(id => !_pendingAlarmIds.Contains(id)));

                if (addedAlarms != null)
                {
                    detailedAlarms.UnionWith(addedAlarms);
                }

                // At most one processing task runs. New requests accumulate in _requestedAlarmIds
                // and are picked up by the next cycle.
                if (_processingTask == null)
                {
                    _processingTask = new IterativeTask(CacheAccessTaskQueue, t => ProcessIncompleteAlarmsTasks());
                    _processingTask.Enqueue();
                }

                // A waiting caller blocks until none of its requested ids are incomplete, the
                // connection is lost, or the task is cancelled.
                ConditionCheck waitForUpdateChecks = () => !task.IsCanceled && waitForUpdate && _incompleteAlarmIds.Intersect(outdatedAlarms).Any() && _lastState != RedundancyConnectorState.AllDisconnected;

                if (waitForUpdateChecks())
                {
                    yield return WaitForCondition(waitForUpdateChecks);
                }
            }
        }

        private static int GetUpdateRequestCriteria(List<int> outdatedAlarms, int current, out int[] partAlarms, out string rowFilterString)
        {
            var totalOutdated = outdatedAlarms.Count;
            partAlarms = null;
            rowFilterString = string.Empty;
            int nextIndex;
            // Up to MaxRowsAllowedForRefreshByKeys ids are requested by explicit key,
            // MaxRowsPerRefreshByKeys at a time. Example: 250 ids become requests of 100, 100 and
            // 50. Larger sets switch to RECNO range filters, which relies on the list being
            // sorted.
            if (totalOutdated <= MaxRowsAllowedForRefreshByKeys)
            {
                var count = Math.Min(totalOutdated - current, MaxRowsPerRefreshByKeys);
                partAlarms = outdatedAlarms.GetRange(current, count).ToArray();
                nextIndex = current + count;
            }
            else
            {
                var lowAlarm = outdatedAlarms[current];
                var highAlarm = lowAlarm;
                nextIndex = current;
                while (nextIndex < totalOutdated)
                {
                    // The block mode only groups ids whose distance from the first id of the block
                    // is below MaxRowsPerRefreshByBlock. Example: sorted ids 10, 4000, 5009, 5010
                    // give the filter "RECNO>=10 AND RECNO<=5009", and the next block starts at
                    // 5010.
                    if (outdatedAlarms[nextIndex] - lowAlarm >= MaxRowsPerRefreshByBlock)
                    {
                        break;
                    }
                    highAlarm = outdatedAlarms[nextIndex];
                    nextIndex++;
                }
                rowFilterString = "RECNO>=" + lowAlarm + " AND RECNO<=" + highAlarm;
            }
            return nextIndex;
        }

        /// <summary>
        /// This method makes an outstanding call to the API for more information pertaining to the current set of outdated alarms.
        /// It is cued by the UpdateOutdatedAlarms with requested values.
        /// After the completion of the fetch, it cues itself again, till the new set of _requestedAlarms is empty.
        /// </summary>
        private IEnumerator<ITask> ProcessIncompleteAlarmsTasks()
        {
            if (!_isValid)
            {
                yield break;
            }

            var outdatedAlarms = _requestedAlarmIds.ToList();
            // Ids move from requested to pending before the fetch, so concurrent callers do not
            // request them twice.
            _pendingAlarmIds.UnionWith(_requestedAlarmIds);
            _requestedAlarmIds.Clear();
            
            if (outdatedAlarms.Any())
            {
                var fetchConfigTask = new IterativeTask<bool>(CacheAccessTaskQueue,
                                                                t => FetchAndStoreConfigurationTasks(t, outdatedAlarms, FieldInfoTypes.Detailed));
                yield return fetchConfigTask;

                if (!_isValid)
                {
                    yield break;
                }

                // No longer pending as a fetch cycle has completed
                var acceptedRequests = _pendingAlarmIds.Intersect(outdatedAlarms).ToList();
                foreach (var acceptedRequest in acceptedRequests)
                {
                    _pendingAlarmIds.Remove(acceptedRequest);
                }
            }

            if (_requestedAlarmIds.Any())
            {
                _processingTask = new IterativeTask(CacheAccessTaskQueue, t => ProcessIncompleteAlarmsTasks());
                _processingTask.Enqueue();
            }
            else
            {
                _processingTask = null;
            }
        }

        private IEnumerator<ITask> FetchAndStoreConfigurationTasks(ITask<bool> parentTask, List<int> toBeRetrieved, FieldInfoTypes configTypes)
        {
            if (_isValid)
            {
                parentTask.Prop1 = true;

                var removedRecNos = new HashSet<int>();
                List<DataRow> dataRows = new List<DataRow>();

                // The list is sorted in place, and the caller's list is mutated. The block mode of
                // GetUpdateRequestCriteria depends on ascending order to build contiguous RECNO
                // ranges.
                toBeRetrieved.Sort();
                var fetchingArrayInLowestOrder = toBeRetrieved;

                var toBeRetrievedCount = toBeRetrieved.Count;
                var nextIndex = 0;
                // The do/while always issues at least one request, so an empty list would call
                // GetRange(0, 0) and request zero keys. A failed chunk stops the loop with Prop1
                // false, and rows written by earlier chunks stay in the cache.
                do
                {
                    int[] partAlarms;
                    string rowFilterString;
                    nextIndex = GetUpdateRequestCriteria(fetchingArrayInLowestOrder, nextIndex, out partAlarms, out rowFilterString);
                    IDataReadyEventArgs dataReadyArgs = null;
                    var refreshTask = _connector.GetAlarmConfiguration(partAlarms, rowFilterString, configTypes, null);
                    if (refreshTask != null)
                    {
                        yield return refreshTask;
                        dataReadyArgs = refreshTask.Prop1;
                    }

                    if (_isValid && dataReadyArgs != null && dataReadyArgs.ReadyType != DataReadyType.Failed)
                    {
                        WriteConfigurationToCache(dataReadyArgs.UpdatedEvents, configTypes);
                        dataRows.AddRange(dataReadyArgs.UpdatedEvents);
                    }
                    else
                    {
                        // Failure processings
                        // Since we don't remove them as pending, if this case arises, we won't be able to update the cache until such a time as
                        // they are actually placed back into the queue.
                        parentTask.Prop1 = false;
                        yield break;
                    }
                }
                while (nextIndex < toBeRetrievedCount);

                // All data received, fire events
                OnConfigUpdated(dataRows, removedRecNos, false);
            }
        }

        private bool GetIncompleteAlarms(IEnumerable<int> idsToCheck, IAlarmFilter inputFilter, bool filterOnly, out List<int> incompleteAlarms)
        {
            incompleteAlarms = new List<int>();

            // Find all of our current alarms that are incomplete and collect the rec numbers
            // From this, create the list of alarms that must be hydrated for this specific filter.
            var infoTypesRequired = FieldInfoTypesRequiredForFilter(inputFilter, filterOnly);

            if (infoTypesRequired.HasFlag(FieldInfoTypes.Detailed))
            {
                // This looks up the row by its record number in the cache table
                incompleteAlarms.AddRange(_incompleteAlarmIds.Intersect(idsToCheck)
                                                             .Join(CacheTable.AsEnumerable(), i => i, row => row.Field<int>("RECNO"), (i, row) => row)
                                                             .Where(row => !CheckCacheReadyState(row, infoTypesRequired))
                                                             .Select(row => row.Field<int>("RECNO")));
            }

            if (inputFilter != null && inputFilter.Keys != null)
            {
                // When the filter has explicit keys, only those RECNOs are kept.
                incompleteAlarms.RemoveAll(id => !inputFilter.Keys.Select(row => (int)row["RECNO"]).Contains(id));
            }

            return incompleteAlarms.Count > 0;
        }

        private IEnumerable<int> GetConfigDetailedAlarms()
        {
            // Check list of completed alarms, and request a re-retrieve of the remainder
            var detailedRecords = from alarm in CacheTable.AsEnumerable()
                                    where !_incompleteAlarmIds.Contains((int)alarm["RECNO"])
                                    select (int)alarm["RECNO"];
            return detailedRecords;
        }

        private void ClearDetailedConfig()
        {
            if (CacheTable != null)
            {
                // Find a list of columns that are refreshed/detailed as part of detailed config
                var columnIds = AlarmFilterConstants.AlarmModelFieldsTypes
                                    .Where(kvp => (kvp.Value.FieldInfoTypes & FieldInfoTypes.Detailed) == FieldInfoTypes.Detailed)
                                        .Select(kvp => CacheTable.Columns.IndexOf(kvp.Key)).ToList();

                // Get the row field state / parameters.
                var modifiedRows = new List<int>();
                foreach (var row in CacheTable.AsEnumerable())
                {
                    // Check if it is detailed
                    var state = row.Field<FieldInfoTypes>("CACHESTATE");
                    if ((state & FieldInfoTypes.Detailed) == FieldInfoTypes.Detailed)
                    {
                        var recordNumber = row.Field<int>("RECNO");
                        _incompleteAlarmIds.Add(recordNumber);

                        // Edit the state and remove the (no longer valid) detailed fields
                        row["CACHESTATE"] = state & ~FieldInfoTypes.Detailed;
                        foreach (var index in columnIds)
                        {
                            row[index] = DBNull.Value;
                        }

                        modifiedRows.Add(recordNumber);
                    }
                }

                if (modifiedRows.Any())
                {
                    OnConfigUpdated(new List<DataRow>(), modifiedRows, false);
                }
            }
        }

        /// <summary>
        /// Updates the cache ready state flag on a cache record and tracks whether the record is incomplete.
        /// </summary>
        /// <param name="row">The cache record.</param>
        /// <param name="additionalStates">The additional field information types that will be set to marked as fetched.</param>
        private void UpdateAlarmRowCacheReadyState(DataRow row, FieldInfoTypes additionalStates)
        {
            //Set the new state - make sure not to overwrite existing fields if we are setting the data to is updating only a subset of rows.
            var existingState = GetAlarmRowCacheReadyState(row);
            // Flags are only ORed in, never cleared, so a partial fetch cannot drop fields that
            // were fetched earlier.
            if ((existingState & additionalStates) != additionalStates)
            {
                row["CACHESTATE"] = existingState | additionalStates;
            }
            var recordNumber = (int) row["RECNO"];
            // Update cache sets (we can't just use the cache state as we may have removed a basic cache state for a cettain reason)
            var newCacheState = (existingState | additionalStates);
            // Detailed data makes a row complete. Otherwise it is recorded as incomplete even if
            // its CACHESTATE flags were left unchanged.
            if ((newCacheState & FieldInfoTypes.Detailed) != FieldInfoTypes.None)
            {
                _incompleteAlarmIds.Remove(recordNumber);
                _pendingAlarmIds.Remove(recordNumber);
            }
            else
            {
                if (!_incompleteAlarmIds.Contains(recordNumber))
                {
                    _incompleteAlarmIds.Add(recordNumber);
                }
            }
        }

        /// <summary>
        /// Refresh all dynamic fields' translations. These are translations for State description which
        /// is based on DTAlarmState, TimestampQuality which is based on DTTimeQuality and LogState which
        /// is based on DTAlarmLogState.
        /// </summary>
        private void RefreshDynamicFieldsTranslations()
        {
            RefreshStateDescriptionTranslations();
            RefreshTimestampQualityTranslations();
        }

        /// <summary>
        /// Apply the latest State, LogState and Type translations to already
        /// fetched events. This is done after every state translation update.
        /// </summary>
        private void RefreshStateDescriptionTranslations()
        {
            var rows = CacheTable.AsEnumerable().Where(alarm => alarm["STATENUMERIC"] != DBNull.Value);
            foreach (var alarm in rows)
            {
                var alarmType = alarm.Field<AlarmType>("TYPENUM");
                var stateValue = (short)alarm["STATENUMERIC"];
                byte translationValue = 0;
                bool updateTranslation = true;

                // Handle Limit and Deviation alarms using their previous state language.
                if (alarmType == AlarmType.Limit || alarmType == AlarmType.Deviation)
                {
                    // find the stateValue using the present (will be previous on upgrade) translation.
                    var previousTranslation = alarm["STATE"].ToString();
                    // _previousStateLookup holds the dictionary that was in force before
                    // UpdateDataTables replaced it. On the first load it is null and the current
                    // dictionary is used instead.
                    var stateLookup = _previousStateLookup ?? _stateLookup;
                    try
                    {
                        // Limit and Deviation alarms are re-translated by reverse-looking up their
                        // current STATE text in the previous dictionary, not by recomputing from
                        // STATENUMERIC. If no entry matches, First throws and the row keeps its
                        // old text. If several bytes map to the same text, the first one found
                        // wins.
                        translationValue = stateLookup.Keys.First(value => stateLookup[value] == previousTranslation);
                    }
                    catch (InvalidOperationException)
                    {
                        // the value may not exist, this is unexpected.
                        updateTranslation = false;
                        var logMessage = string.Format("The previous State translation could not be identified: Cluster={0}, Alarm={1}, State={2}", ClusterName, (string)alarm["TAG"], previousTranslation);
                        Logger.Write("Warning", logMessage, 0, TraceEventType.Warning, "ConnectionManager");
                    }
                }
                else
                {
                    // Handle all other alarms using the current state language translations
                    translationValue = (byte)AlarmFilterConstants.StateValue(stateValue);
                }

                alarm.BeginEdit();
                string description = null;
                if (updateTranslation && _stateLookup.TryGetValue(translationValue, out description))
                {
                    alarm["STATE"] = description;
                }
                var logStateType = AlarmFilterConstants.GetLogStateType(stateValue);
                if (logStateType == AlarmFilterConstants.LogStateType.Unknown)
                {
                    // For an Unknown log-state type, LOGSTATE takes the state description. That
                    // description is null when the state lookup failed or was skipped, so LOGSTATE
                    // becomes null rather than keeping its old value.
                    alarm["LOGSTATE"] = description;
                }
                else
                {
                    if (_logStateLookup.TryGetValue((byte)logStateType, out description))
                    {
                        alarm["LOGSTATE"] = description;
                    }
                }
                if (stateValue > 0)
                {
                    var stateType = AlarmFilterConstants.GetStateType(stateValue);
                    if (_typeLookup.TryGetValue(stateType, out description))
                    {
                        alarm["TYPE"] = description;
                    }
                }
                else
                {
                    alarm["TYPE"] = string.Empty;
                }
                alarm.EndEdit();
            }
        }

        /// <summary>
        /// Re-apply translations for TimestampQuality field to all alarms in
        /// the cache.
        /// </summary>
        /// <remarks>
        /// The translations are taken from the table DTTimeQuality.
        /// </remarks>
        private void RefreshTimestampQualityTranslations()
        {
            var rows = CacheTable.AsEnumerable().Where(alarm => alarm["TIMESTAMPQUALITY"] != DBNull.Value);
            foreach (var alarm in rows)
            {
                // find the state value based on the present timestamp quality value
                var previousTranslation = (string)alarm["TIMESTAMPQUALITY"];
                var tsQualityLookup = _previousTsQualityLookup ?? _tsQualityLookup;
                byte stateValue = 0;
                bool updateTranslation = true;
                try
                {
                    // The same reverse lookup applies to every row with a timestamp quality. A
                    // text that appears in neither the previous nor the first dictionary is only
                    // logged, not changed.
                    stateValue = tsQualityLookup.Keys.First(value => tsQualityLookup[value] == previousTranslation);
                }
                catch (InvalidOperationException)
                {
                    // the value may not exist, this is unexpected.
                    updateTranslation = false;
                    var logMessage = string.Format("The previous TimestampQuality translation could not be identified: Cluster={0}, Alarm={1}, TimestampQuality={2}", ClusterName, (string)alarm["TAG"], previousTranslation);
                    Logger.Write("Warning", logMessage, 0, TraceEventType.Warning, "ConnectionManager");
                }

                if (updateTranslation)
                {
                    alarm.BeginEdit();
                    string description;
                    if (_tsQualityLookup.TryGetValue(stateValue, out description))
                    {
                        alarm["TIMESTAMPQUALITY"] = description;
                    }
                    alarm.EndEdit();
                }
            }
        }

        private static FieldInfoTypes GetAlarmRowCacheReadyState(DataRow row)
        {
            return (row["CACHESTATE"] == DBNull.Value) ? FieldInfoTypes.None : (FieldInfoTypes)row["CACHESTATE"];
        }

        private static bool CheckCacheReadyState(DataRow row, FieldInfoTypes infoTypesRequired)
        {
            return row != null && (GetAlarmRowCacheReadyState(row) & infoTypesRequired) == infoTypesRequired;
        }

        /// <summary>
        /// Check a specific row is ready in the cache
        /// </summary>
        /// <param name="row">The row to check.</param>
        /// <param name="filter">The filter that contains the information about the row that is required</param>
        /// <returns>
        /// Returns true if the row is ready in the cache, otherwise false
        /// </returns>
        private static bool CheckCacheReadyState(DataRow row, IAlarmFilter filter)
        {
            var infoTypesRequired = FieldInfoTypesRequiredForFilter(filter);
            return CheckCacheReadyState(row, infoTypesRequired);
        }

        /// <summary>
        /// Resolves inconsistency between DISABLED and STATENUMERIC.
        /// </summary>
        private static bool CheckCacheStateConsistency(DataRow row, bool disabledNew, out short stateNumeric)
        {
            var statenumValue = row["STATENUMERIC"];
            stateNumeric = (DBNull.Value == statenumValue) ? (short)0 : (short)statenumValue;
            const short mask = 512;
            // The comparison reads as ((stateNumeric & mask) == mask) == disabledNew, so it is
            // true when bit 512 of STATENUMERIC already agrees with the DISABLED value. Example:
            // stateNumeric 512 with disabledNew true gives true == true, consistent.
            var logicalEquivalance = (stateNumeric & mask) == mask == disabledNew;
            if (!logicalEquivalance)
            {
                // On mismatch, bit 512 is flipped so it agrees with disabledNew, the log-state
                // bits are stripped, and one of two fixed log-state patterns is ORed in depending
                // on the direction. The adjusted value is returned through the out parameter while
                // the method returns false.
                stateNumeric = (short)(stateNumeric ^ mask);
                // If setting disabled, clear all logstates.
                stateNumeric = AlarmFilterConstants.StripLogStateBits(stateNumeric);
                stateNumeric = (short)(stateNumeric | (disabledNew ? 224 : 208));
            }
            return logicalEquivalance;
        }

        #endregion
    }
}
