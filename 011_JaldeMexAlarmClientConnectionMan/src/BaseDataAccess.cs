using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;

using JaldeMex.Alarm.Client.Model.Interfaces;

using Torleren.Platform.Tasks;


namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Base for alarm and event data access: owns a keyed cache table, the current filter copy and
    /// a filter cookie, and raises DataReady whenever the cache changes or is cleared.
    /// </summary>
    internal abstract class BaseDataAccess : BaseReleasable, IDataAccess
    {
        #region Variables

        private AlarmViewState _state;
        private DataTable _table;
        private bool _isSingleCluster;

        /// <summary>
        /// The internal filter id
        /// </summary>
        private int _filterCookie = -1;

        /// <summary>
        /// The event that is signalled if a call back registers
        /// </summary>
        private TaskEvent<IDataReadyEventArgs> _dataReady = new TaskEvent<IDataReadyEventArgs>();

        #endregion //variables

        /// <summary>
        /// Constructor for DataAccess
        /// </summary>
        protected BaseDataAccess(ITaskQueue taskQueue, IRedundancyConnector connector, IAlarmFilter filter)
            : base(true)
        {
            // The table layout depends on whether this instance is a single-cluster access, so
            // this flag must be set before the table is created.
            _isSingleCluster = this is ISingleClusterDataAccess;
            _table = DataAccessCacheHelper.CreateCacheTable(filter.Type, _isSingleCluster);
            TaskQueue = taskQueue;
            Connector = connector;
            // A value of -1 means no query row limit has been set yet.
            QueryRowLimit = -1;
            Filter = filter;
            LastKnownConnectionState = RedundancyConnectorState.Disabled;

            if (connector != null)
            {
                // The connector state is read before registering, so the first change notification
                // is logged against the real starting state.
                LastKnownConnectionState = connector.State;

                // hook the redundant connections state changed event
                connector.RedundantConnectionStateChanged.Register(TaskQueue, RedundancyConnector_ConnectionStateChanged);
            }
            LoggingHelper.WriteLog(
                    LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                    LoggingHelper.FormattedMethodName("BaseDataAccess.BaseDataAccess"),
                    LoggedInternals());
        }

        /// <summary>
        /// Gets and sets the state of the current view
        /// </summary>
        public virtual AlarmViewState State
        {
            get
            {
                return _state;
            }

            protected set
            {
                _state = value;
            }
        }
        /// <summary>
        /// Gets and sets the query row limit.
        /// </summary>
        public virtual int QueryRowLimit { get; protected set; }

        /// <summary>
        /// The alarms or events table
        /// </summary>
        protected virtual DataTable Table
        {
            get { return _table; }
            // A null value never replaces the table; it only empties the current one, so Table
            // stays non-null while the object is valid.
            set
            {
                if (value != null)
                {
                    // Formatting runs before the swap so readers on the queue never see an
                    // unformatted table.
                    FormatTable(value);
                    _table = value;
                }
                else
                {
                    _table.Clear();
                }
            }
        }

        internal virtual IRedundancyConnector Connector { get; private set; }

        /// <summary>
        /// Gets a value indicating the max number of rows to show. 
        /// </summary>
        protected virtual int MaxRows
        {
            get
            {
                if (Filter != null)
                    return Filter.MaxRows;

                // When there is no filter the result is 0, which the row-cap checks treat as no
                // limit.
                return 0;
            }
        }

        /// <summary>
        /// Gets a callback object that is called when ever there is new data.
        /// </summary>
        public IRegisterTaskCallback<IDataReadyEventArgs> DataReady
        {
            get { return _dataReady; }
        }

        /// <summary>
        /// Gets and set the internal id of the current filter
        /// </summary>
        protected int FilterCookie
        {
            get { return _filterCookie; }
        }

        /// <summary>
        /// Sets the new filter id
        /// </summary>
        /// <param name="value">The new filter id</param>
        protected void SetFilterCookie(ITask task, int value)
        {
            // The task argument is not used here; the cookie is stored directly.
            _filterCookie = value;
        }

        private RedundancyConnectorState LastKnownConnectionState { get; set; }
        protected ITaskQueue TaskQueue { get; private set; }
        protected IAlarmFilter Filter { get; set; }

        /// <summary>
        /// Overridden ToString, returns a more interesting debug string
        /// </summary>
        public override String ToString()
        {
            return (TaskQueue != null ? TaskQueue.Name : "<null>") + "[" + _filterCookie.ToString() + "]";
        }

        /// <summary>
        /// Refreshes the data to the current state
        /// </summary>
        public virtual ITask Refresh()
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("BaseDataAccess.Refresh"),
                LoggedInternals());
            if (!_isValid)
                return null;

            return new IterativeTask(TaskQueue, this.RefreshTasks);
        }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <param name="task">The iterative task that is currently executing.</param>
        protected abstract IEnumerator<ITask> RefreshTasks(IterativeTask task);

        /// <summary>
        /// Gets a deep copy of the actual data.
        /// </summary>
        public virtual ITask<DataTable> GetTable()
        {
            if (!_isValid)
                return null;

            ITask<DataTable> t = new Task<DataTable>(TaskQueue, t1 =>
                {
                    // Validity is checked again when the task runs, because Release may have
                    // completed between creation and execution.
                    if (!_isValid)
                        return;

                    if (Table == null || Table.Rows == null)
                    {
                        t1.Prop1 = null;
                        return;
                    }

                    // Only the first MaxRows rows are copied. For example, with 1200 rows and
                    // MaxRows 1000, the result has the schema plus rows 0 to 999.
                    if (Filter != null && Filter.MaxRows > 0 && Table.Rows.Count > Filter.MaxRows)
                    {
                        t1.Prop1 = Table.Clone();
                        var sourceRowsRange = Table.AsEnumerable().Take(Filter.MaxRows);
                        // Load mode suspends index and constraint upkeep while the rows are
                        // imported in bulk.
                        t1.Prop1.BeginLoadData();

                        foreach (var sourceRow in sourceRowsRange)
                        {
                            t1.Prop1.ImportRow(sourceRow);
                        }
                        t1.Prop1.EndLoadData();
                    }
                    else
                    {
                        t1.Prop1 = Table.Copy();
                    }
                });
            return t;
        }

        /// <summary>
        /// Gets a deep copy of part of the actual data.
        /// </summary>
        public virtual ITask<DataTable> GetPartOfTable(int offset, int rowCount)
        {
            if (!_isValid)
                return null;

            ITask<DataTable> t = new Task<DataTable>(TaskQueue, t1 =>
            {
                if (!_isValid)
                    return;

                if (Table != null)
                {
                    t1.Prop1 = Table.Clone();
                    // An offset past the end gives an empty table with the full schema, not null.
                    var sourceRowsRange = Table.AsEnumerable().Skip(offset).Take(rowCount);
                    foreach (var sourceRow in sourceRowsRange)
                    {
                        t1.Prop1.ImportRow(sourceRow);
                    }
                }
            });
            return t;
        }


        /// <summary>
        /// Gets a number of total availabe records in this dataaccess object.
        /// </summary>
        public virtual ITask<int> GetAvailableRecords()
        {
            ITask<int> t = new Task<int>(
                TaskQueue, t1 =>
                    {
                        // A count of -1 means the data is not usable yet, either because there is
                        // no table or because the state is not Ok.
                        t1.Prop1 = Table != null && State == AlarmViewState.Ok ? Table.Rows.Count : -1;

                        LoggingHelper.WriteLog(
                            LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                            LoggingHelper.FormattedMethodName("BaseDataAccess.GetAvailableRecords"),
                            LoggedInternals(),
                            FormatHelper.Create(" Table={0} Count={1}", Table != null, t1.Prop1));
                    });
            return t;
        }

        /// <summary>
        /// Sets the filter for selecting the correct rows from the backend
        /// </summary>
        /// <param name="filter">The filter criteria.</param>
        /// <returns>ITask.</returns>
        public virtual ITask SetFilter(IAlarmFilter filter)
        {
            // Each filter change gets the next cookie when its task runs, so listeners can tell
            // results of the new query apart from stale ones.
            return SetFilter(filter, -1);
        }

        /// <summary>
        /// Sets the filter for selecting the correct rows from the backend
        /// </summary>
        /// <param name="filter">The filter criteria.</param>
        /// <param name="cookie">The cookie to be used at the filter calback to indentify which query triggered it.</param>
        public virtual ITask SetFilter(IAlarmFilter filter, int cookie)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("BaseDataAccess.SetFilter"),
                LoggedInternals(),
                FormatHelper.Create(" newCookie={0:8X} filter=({1})", cookie, filter != null ? filter.ToString() : "<null>"));

            IterativeTask task;
            task = new IterativeTask(TaskQueue, (parentTask) => { return SetFilterTask(parentTask, filter, cookie); });
            return task;
        }

        /// <summary>
        /// Sets the filter for selecting the correct rows from the backend
        /// </summary>
        /// <param name="parentTask">The iterative task that is currently executing this task.</param>
        /// <param name="filter">The filter criteria.</param>
        /// <param name="cookie">The cookie to be used at the filter calback to indentify which query triggered it.</param>
        protected virtual IEnumerator<ITask> SetFilterTask(IterativeTask parentTask, IAlarmFilter filter, int cookie)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(40, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("BaseDataAccess.SetFilterTask"),
                LoggedInternals());

            if (_isValid)
            {
                // The view stays Initializing until the next OnDataReady sets it back to Ok.
                State = AlarmViewState.Initializing;

                IAlarmFilter filterCopy = null;
                if (filter != null)
                {
                    // The cache is rebuilt for the new filter type before the copy is awaited, so
                    // rows from the old filter cannot survive the change.
                    Table = DataAccessCacheHelper.CreateCacheTable(filter.Type, this._isSingleCluster);

                    var filterCopyTask = this._isSingleCluster ? filter.GetFilterForSingleCluster(TaskQueue, this.Connector.ClusterName):
                        filter.Copy(TaskQueue);
                    if (filterCopyTask != null)
                    {
                        yield return filterCopyTask;
                        // If the object was released while the copy was awaited, or the copy
                        // failed, the step stops early and the old Filter and cookie are kept.
                        if ((_isValid == false) || (filterCopyTask.Prop1 == null))
                            yield break;

                        filterCopy = filterCopyTask.Prop1;
                    }
                }

                // A null filter argument leaves Filter as null, which also disables the MaxRows
                // cap.
                Filter = filterCopy;

                // A cookie of -1 asks for automatic numbering, the same as the one-argument
                // overload.
                if (cookie == -1)
                {
                    SetFilterCookie(parentTask, (FilterCookie + 1));
                }
                else
                {
                    SetFilterCookie(parentTask, cookie);
                }
            }
        }

        /// <summary>
        /// Release all resources that are reference by this dataaccess object.
        /// </summary>
        public override ITask Release()
        {
            return new IterativeTask(TaskQueue, this.ReleaseTasks);
        }

        protected virtual IEnumerator<ITask> ReleaseTasks(IterativeTask task)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("BaseDataAccess.Release"),
                LoggedInternals());

            if (_isValid)
            {
                // no longer valid for requests
                _isValid = false;

                // unhook the redundant connection state change event first
                if (Connector != null)
                    Connector.RedundantConnectionStateChanged.Unregister(RedundancyConnector_ConnectionStateChanged);

                if (_table != null)
                {
                    _table.Dispose();
                    _table = null;
                }

                // notify the proxy that we are cleared
                OnDataReady(true,
                            null,
                            null,
                            DataReadyType.CacheReadConnectionLost);

                Connector = null;
            }

            yield break;
        }

        protected static string Normalize(string value, ref bool changed)
        {
            string normValue = value;

            if (value != null)
            {
                // Every "$Root" in the string is removed, and changed is only ever set to true
                // here, never reset, so one flag can collect the result over several calls.
                if (value.Contains("$Root"))
                {
                    normValue = value.Replace("$Root", "");
                    changed = true;
                }
            }

            return normValue;
        }


        /// <summary>
        /// Called when [data is actually ready].
        /// </summary>
        protected virtual void OnDataReady(bool isRefresh,
            IEnumerable<DataRow> updatedEvents,
            IEnumerable<DataRow> removedEvents,
            DataReadyType ready)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("BaseDataAccess.OnDataReady"),
                LoggedInternals(),
                FormatHelper.Create(" isRefresh={0}", isRefresh.ToString()));

            // Any data notification marks the view as Ok, even a clear after connection loss.
            State = AlarmViewState.Ok;

            if (_dataReady.HasRegisteredCallbacks)
            {
                // Listeners get a copy, so later cache edits on the queue do not change rows they
                // are still reading.
                DataTable duplicateCacheTable = Table != null ? Table.Copy() : Table;
                // On a refresh the whole cache is sent; otherwise only the updated rows given by
                // the caller are sent.
                IEnumerable<DataRow> cachedEvents = isRefresh ? (duplicateCacheTable != null ? duplicateCacheTable.AsEnumerable() : null) : updatedEvents;

                // tell the connector about the new data
                IDataReadyEventArgs args = new DataReadyEventArgs(this,
                                                                  isRefresh,
                                                                  ready,
                                                                  _filterCookie,
                                                                  cachedEvents,
                                                                  removedEvents);

                _dataReady.EnqueueCallbackTasks(args);
            }
        }

        /// <summary>
        /// Called when the dataaccess's cluster changed it's connection state.
        /// </summary>
        protected virtual void RedundancyConnector_ConnectionStateChanged(RedundantConnectionStateChangedEventArgs e)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("BaseDataAccess.RedundancyConnector_ConnectionStateChanged"),
                LoggedInternals(),
                FormatHelper.Create(" {0}->{1}", LastKnownConnectionState.ToString(), e.State.ToString()));

            // Notifications that arrive after Release are ignored, because the table and the
            // connector are already gone.
            if (_isValid == true)
            {
                LastKnownConnectionState = e.State;

                // When the link is Disabled the cache is cleared; any other state triggers a full
                // refresh and does not try to keep partial data.
                if (LastKnownConnectionState == RedundancyConnectorState.Disabled)
                {
                    ClearData(DataReadyType.CacheReadConnectionLost);
                }
                else
                {
                    Refresh().Enqueue();
                }
            }
        }


        /// <summary>
        /// Use this function to enforce changes to the DataTabel that was received from the data device 
        /// in terms of formatting or otherwise.
        /// </summary>
        /// <param name="table">The table to format.</param>
        protected virtual void FormatTable(DataTable table)
        {
        }

        protected virtual void ClearData(DataReadyType ready)
        {
            // This relies on Table being non-null, so it must not run after Release.
            Table.Clear();
            OnDataReady(true, null, null, ready);
        }

        /// <summary>
        /// This function is used while logging to collect all the basic logging for this class
        /// </summary>
        /// <returns>the formatted string</returns>
        protected virtual FormatHelper LoggedInternals()
        {
            return FormatHelper.Create(" TaskQueueName={0,-32} ClusterName={1,-16} cookie={2:X8} valid={3} hash={4:X8}",
                TaskQueue != null ? TaskQueue.Name : "<null>",
                Connector != null ? Connector.ClusterName : "<null>",
                _filterCookie,
                _isValid,
                GetHashCode());
        }

        /// <summary>
        /// On return, rowsToRemove holds every row that left the cache: the explicit removals plus
        /// the overflow trimmed by MaxRows. Each row appears once and is copied into a detached
        /// table.
        /// </summary>
        protected virtual void ApplyDeltasToCache(ref IEnumerable<DataRow> rowsToRemove, IEnumerable<DataRow> sortedRowsToAdd)
        {
            // This is an empty clone with the same schema and key, used to collect the rows that
            // leave the cache.
            DataTable cachedTable = Table.Clone();

            if ((rowsToRemove != null) && rowsToRemove.Any())
            {
                Table.BeginLoadData();

                foreach (DataRow rowToRemove in rowsToRemove)
                {
                    object[] keys = DataAccessCacheHelper.GetKeysFromDataRow(rowToRemove, Table);
                    // Rows are matched by primary key, and rows not found in the cache are skipped
                    // without error.
                    DataRow foundDatarow = Table.Rows.Find(keys);
                    if (foundDatarow != null)
                    {
                        cachedTable.ImportRow(foundDatarow);
                        Table.Rows.Remove(foundDatarow);
                    }
                }

                Table.EndLoadData();
            }

            if ((sortedRowsToAdd != null) && sortedRowsToAdd.Any())
            {
                DataTable table = Table;
                // Rows are merged in the filter's sort order, which assumes Filter is not null
                // whenever rows are added.
                DataAccessCacheHelper.MergeToCachedTable(ref table, sortedRowsToAdd, Filter.OrderbyKeyList);
            }

            if ((MaxRows > 0) && (Table.Rows.Count > MaxRows))
            {
                // The list is materialized with ToList so rows can be removed while looping. For
                // example, with 1005 rows and MaxRows 1000, the last 5 rows are trimmed.
                var rowsToCache = Table.AsEnumerable().Skip(MaxRows).ToList();

                Table.BeginLoadData();
                foreach (DataRow rowToRemove in rowsToCache)
                {
                    object[] keys = DataAccessCacheHelper.GetKeysFromDataRow(rowToRemove, Table);
                    // This lookup stops a row from being reported twice when it was both removed
                    // above and pushed past the cap.
                    DataRow foundDatarow = cachedTable.Rows.Find(keys);
                    if (foundDatarow == null)
                    {
                        cachedTable.ImportRow(rowToRemove);
                    }

                    Table.Rows.Remove(rowToRemove);
                }

                Table.EndLoadData();
                rowsToRemove = cachedTable.AsEnumerable();
            }
            else
            {
                rowsToRemove = cachedTable.AsEnumerable();
            }
        }
    }
}
