using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Collections;
using System.Linq;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;
using AlarmViewState = JaldeMex.Alarm.Client.Model.Interfaces.AlarmViewState;
using LoggingHelper = JaldeMex.Alarm.Client.Model.Interfaces.LoggingHelper;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Access to 1 or more clusters.
    /// </summary>
    internal class MultipleClusterDataAccess : BaseDataAccess
    {
        private List<ISingleClusterDataAccess> _dataAccessList = null;
        private StatusAccumulator _status;
        private bool _waitForAllClusters;

        /// <summary>
        /// Initializes a new instance of the MultipleClusterDataAccess class.
        /// </summary>
        /// <param name="taskQueue">the taskQueue to execute on</param>
        /// <param name="dataAccessList">list of objects that accesses the server</param>
        /// <param name="filter">the filter to initialise with</param>
        public MultipleClusterDataAccess(ITaskQueue taskQueue, List<ISingleClusterDataAccess> dataAccessList, IAlarmFilter filter)
            : base(taskQueue, null, filter)
        {
            _dataAccessList = dataAccessList;

            // The status accumulator holds the same list of clusters that receives DataReady
            // events, and Merge is called with the sender of each event.
            _status = new StatusAccumulator(dataAccessList);

            foreach (var singleClusterDataAccess in dataAccessList)
            {
                // Each handler is registered on the shared TaskQueue, so cluster events are
                // handled on the queue and not on the thread of the cluster that raised them.
                singleClusterDataAccess.DataReady.Register(TaskQueue, singleClusterDataAccess_DataReady);
            }

            LoggingHelper.WriteLog(
                LoggingConstraint.Create(
                    30,
                    TraceEventType.Information,
                    "ConnectionManager"),
                LoggingHelper.FormattedMethodName("SubscribedDataAccess.SubscribedDataAccess"),
                LoggedInternals());
        }

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether to wait on retrieval of data from all clusters before returning data
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1004:GenericMethodsShouldProvideTypeParameter")]
        internal bool WaitForAllClusters
        {
            get
            {
                return _waitForAllClusters;
            }

            set
            {
                _waitForAllClusters = value;
            }
        }


        /// <summary>
        /// The maximum number of collected alarms to keep in the cache.
        /// </summary>
        /// <remarks> Override in subscribed data access since this data access can have more entries in 
        /// the cache.
        /// </remarks>
        protected override int MaxRows
        {
            // Each cluster gets its own share of the base row limit, so the shared cache grows
            // with the cluster count. For example, a base of 1000 rows with 3 clusters gives 3000.
            get { return base.MaxRows * _dataAccessList.Count; }
        } //MaxRows

        #endregion

        /// <summary>
        /// The number of available records that can be returned by this
        /// IDataAccess.
        /// </summary>
        /// <remarks>The available record may be larger than the actual number
        /// of rows in a table due to filtering.</remarks>
        /// <returns>the task to retrieve the number of available records</returns>
        public override ITask<int> GetAvailableRecords()
        {
            if(!_isValid)
            {
                // A released data access returns null instead of a task, so callers must check the
                // result before enqueuing it.
                return null;
            }
            return new IterativeTask<int>(this.TaskQueue, task => this.GetAvailableRecordsTasks(task));
        }
        
        #region RefreshTasks

        /// <summary>
        /// Refresh the cache with data from the server by requesting a download of all
        /// the data and then requesting updates with server data.
        /// </summary>
        /// <param name="task">the task that calls this method</param>
        /// <returns>an iterator for the refresh tasks</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        [SuppressMessage("Microsoft.Design", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "This is a known issue based on the interaction with the OPC code.")]
        protected override IEnumerator<ITask> RefreshTasks(IterativeTask task)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(
                    30,
                    TraceEventType.Information,
                    "ConnectionManager"),
                LoggingHelper.FormattedMethodName("MultipleClusterDataAccess.RefreshTasks"),
                LoggedInternals());

            if (_isValid)
            {
                State = AlarmViewState.Initialising;
                // The accumulated status is cleared before the clusters are refreshed, so the
                // results of an earlier refresh are not mixed into the new combined status.
                _status.Clear();

                ForkJoinTask t = new ForkJoinTask(TaskQueue, _t => this.RefreshAllClusters(_t));
                if(t!=null)
                {
                    // Active is set from the completion callback as well as after the yield. This
                    // way the state still leaves Initialising if the fork-join finishes without
                    // this iterator being resumed.
                    t.Completed.Register(
                        TaskQueue,
                        _t =>
                        {
                            State = AlarmViewState.Active;
                        }
                    );
                    yield return t;
                }
                // _isValid is checked again because the data access may have been released while
                // the cluster refreshes were running.
                if (_isValid)
                {
                    if (WaitForAllClusters)
                    {
                        // By calling OnDataReady with IsRefresh and null event lists, we inform clients attached to this interface 
                        // that refresh has been completed (even though there were no actual events/data returned)
                        OnDataReady(true, null, null, _status.Status);
                    }

                    State = AlarmViewState.Active;
                }
            }
        }

        #endregion

        #region IsClusterSelected

        /// <summary>Returns a value indicating whether the cluster represented by the ISignleClusterDataAccess
        /// is selected in the filter
        /// </summary>
        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo")]
        protected bool IsClusterSelected(ISingleClusterDataAccess access)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(
                    30,
                    TraceEventType.Information,
                    "ConnectionManager"),
                LoggingHelper.FormattedMethodName("MultipleClusterDataAccess.IsClusterSelected"),
                LoggedInternals());

            bool isSelected = true;

            if(Filter != null)
            {
                IList<string> clusterList = Filter.ClusterNameList;

                // An empty cluster list in the filter means no restriction, so every cluster
                // counts as selected. The name comparison ignores case through the invariant
                // culture.
                if(clusterList.Any())
                {
                    string clustername = access.ClusterName.ToUpperInvariant();

                    isSelected = clusterList.Where(s => s.ToUpperInvariant() == clustername).Any();
                }
            }

            return isSelected;
        }

        #endregion
        #region SetFilterTask
        /// <summary>
        /// Sets the filter to apply to the underlying database query.
        /// </summary>
        /// <param name="filter">filter to set.</param>
        /// <returns>the task to set the filter</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "2")] // false positive
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "4")] // false positive
        [SuppressMessage("Microsoft.Design", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "This is a known issue based on the interaction with the OPC code.")]
        protected override IEnumerator<ITask> SetFilterTask(IterativeTask parentTask, IAlarmFilter originalFilter, int cookie)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(
                    30,
                    TraceEventType.Information,
                    "ConnectionManager"),
                LoggingHelper.FormattedMethodName("MultipleClusterDataAccess.SetFilterTask"),
                LoggedInternals(),
                FormatHelper.Create(
                    " filter=({0}:{1})",
                    originalFilter != null ? originalFilter.Type : (FilterType)(-1),
                    originalFilter != null ? originalFilter.RowFiltersAsString : "<null>"));

            // The base filter is applied first, and the sort-field additions and the per-cluster
            // filter below act on the Filter it leaves behind.
            IterativeTask applySubscriptionFilterTask = new IterativeTask(TaskQueue, t => base.SetFilterTask(parentTask, originalFilter, cookie));
            yield return applySubscriptionFilterTask;
            // Until issue is resolved we need to modify the original filter to include sorting in the filter being sent to OPC
            // Get all the sortings which are not part of Filter, i.e. Filter will not have sorting if it is not displayed in client
            if (_isValid)
            {
                if (Filter != null)
                {
                    IList<KeyValuePair<string, SortingDirection>> orderbyKeyList = Filter.OrderbyKeyList;
                    // Sort keys that are not among the displayed fields are added to
                    // FieldNameList, so the server can still sort on them. The comparison ignores
                    // case, so a key that differs only in case from a field already present is not
                    // added twice.
                    var notAddedSortFields = orderbyKeyList.Where(orderbyKey => !Filter.FieldNameList.Contains(orderbyKey.Key, StringComparer.OrdinalIgnoreCase)).ToList();

                    //Add all the sortings which are not part of Filter so that OPC can use it to sort
                    foreach (var notAddedSortField in notAddedSortFields)
                    {
                        Filter.FieldNameList.Add(notAddedSortField.Key);
                    }
                }

                // Create the refresh task to apply the changes to all the clusters.
                ForkJoinTask refreshFilterTask = new ForkJoinTask(TaskQueue, t => ApplyFilterToDataAccessList(t, Filter));
                // Every cluster receives the same Filter instance together with the current
                // FilterCookie, which lets later DataReady events be matched to this filter.
                yield return refreshFilterTask;
            }
        }

        #endregion

        #region ReleaseTasks
        /// <summary>
        /// Invalidate the data access.
        /// </summary>
        /// <param name="task">the task that calls this method</param>
        /// <returns>an iterator</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        protected override IEnumerator<ITask> ReleaseTasks(IterativeTask task)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(
                    30,
                    TraceEventType.Information,
                    "ConnectionManager"),
                LoggingHelper.FormattedMethodName("MultipleClusterDataAccess.ReleaseTasks"),
                LoggedInternals());

            // Releasing twice does nothing, because the first release invalidates the object and
            // clears the cluster list.
            if (!_isValid)
            {
                yield break;
            }

            IterativeTask baseReleaseTasks = new IterativeTask(TaskQueue, t => base.ReleaseTasks(t));
            if(baseReleaseTasks!=null)
            {
                yield return baseReleaseTasks;
            }
            _status = null;
            if (_dataAccessList != null)
            {
                foreach (var singleClusterDataAccess in _dataAccessList)
                {
                    // The handler is unregistered before each cluster is released, so late events
                    // from a cluster that is shutting down no longer reach this object.
                    singleClusterDataAccess.DataReady.Unregister(singleClusterDataAccess_DataReady);
                    ITask t = singleClusterDataAccess.Release();
                    if(t!=null)
                    {
                        // Each cluster release is only enqueued, not awaited, so this method
                        // returns without waiting for the clusters to finish releasing.
                        t.Enqueue();
                    }
                }
                _dataAccessList.Clear();
                _dataAccessList = null;
            }
        }
        #endregion

        #region ApplyFilterToDataAccessList
        /// <summary>Helper method to apply filter to all ISingleClusterDataAccess
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        [SuppressMessage("Microsoft.Design", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "This is a known issue based on the interaction with the OPC code.")]
        private IEnumerator<ITask> ApplyFilterToDataAccessList(ITask task, IAlarmFilter filter)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(
                    40,
                    TraceEventType.Information,
                    "ConnectionManager"),
                LoggingHelper.FormattedMethodName("MultipleClusterDataAccess.ApplyFilterToDataAccessList"),
                LoggedInternals());

            if (_isValid)
            {
                // The clusters are filtered one after another. If the object is invalidated
                // between two clusters, the loop stops and the remaining clusters keep their old
                // filter.
                foreach (ISingleClusterDataAccess singleAccess in _dataAccessList)
                {
                    // Set the filter for this ISingleClusterDataAccess
                    ITask singleClusterDataAccessTask = singleAccess.SetFilter(filter, FilterCookie);
                    if(singleClusterDataAccessTask!=null)
                    {
                        yield return singleClusterDataAccessTask;
                        if (!_isValid)
                        {
                            yield break;
                        }
                    }
                }
            }
        }
        #endregion

        #region RefreshAllClusters

        /// <summary>
        /// Refresh the data access.
        /// </summary>
        /// <param name="parentTask">the task that calls this method</param>
        /// <returns>an iterator for the refresh tasks</returns>
        [SuppressMessage("Microsoft.Design", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "This is a known issue based on the interaction with the OPC code.")]
        private IEnumerator<ITask> RefreshAllClusters(ForkJoinTask parentTask)
        {

            LoggingHelper.WriteLog(
                LoggingConstraint.Create(
                    40,
                    TraceEventType.Information,
                    "ConnectionManager"),
                LoggingHelper.FormattedMethodName("MultipleClusterDataAccess.RefreshAllClusters"),
                LoggedInternals());

            foreach (ISingleClusterDataAccess singleClusterDataAccess in _dataAccessList)
            {
                // Only clusters selected by the current filter are refreshed. Unselected clusters
                // keep whatever rows they already have in the table.
                if (IsClusterSelected(singleClusterDataAccess))
                {
                    ITask singleClusterDataAccessTask = singleClusterDataAccess.Refresh();
                    if (singleClusterDataAccessTask != null)
                    {
                        yield return singleClusterDataAccessTask;
                        // Once the data access has been released, the loop stops and no further
                        // cluster refreshes are started.
                        if (!_isValid)
                        {
                            yield break;
                        }
                    }
                }
            }
        }
        #endregion

        #region singleClusterDataAccess_DataReady

        /// <summary>
        /// Handles the DataReadytEvent of the ISingleClusterDataAccess.
        /// </summary>
        /// <param name="args">arguments the comes with the event</param>
        [SuppressMessage("Microsoft.Design", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "This is a known issue based on the interaction with the OPC code.")]
        private void singleClusterDataAccess_DataReady(IDataReadyEventArgs args)
        {
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(
                    30,
                    TraceEventType.Information,
                    "ConnectionManager"),
                LoggingHelper.FormattedMethodName("MultipleClusterDataAccess.singleClusterDataAccesss_DataReady"),
                LoggedInternals());

            if(!_isValid)
            {
                return;
            }

            // The event must be refreshed the caller's filter has been updated. 
            // Clients should check the update the event time. 
            if (args != null)
            {
                // Events tagged with an older filter cookie belong to a filter that has since been
                // replaced, so they are dropped instead of being merged into the shared table.
                if (args.Cookie != FilterCookie)
                {
                    return;
                }

                ISingleClusterDataAccess sender = args.Sender as ISingleClusterDataAccess;
                if (sender != null)
                {
                    DataTable table = Table;
                    {
                        string tempClusterName = sender.ClusterName;
                        IEnumerable<DataRow> removedRows = args.RemovedEvents;

                        // If this is an out of band refresh then we should only remove the
                        // rows that match the filter
                        // The cluster name must be in the selected filter
                        if (args.IsRefresh)
                        {
                            // A refresh replaces everything this cluster holds, so every cached
                            // row tagged with its CLUSTER name is removed, whatever the event
                            // listed as removed. The list is materialised before the deltas are
                            // applied so the query does not run over the table while rows are
                            // being deleted from it.
                            removedRows = table.AsEnumerable()
                                               .Where(row => row.Field<string>("CLUSTER") == tempClusterName)
                                               .ToList();
                        }

                        // removedRows is passed by ref, so it may be changed here, and the rows
                        // reported to clients afterwards are whatever this call leaves in it.
                        ApplyDeltasToCache(ref removedRows, args.UpdatedEvents);

                        // The status is merged after the cache has been updated, so the status
                        // passed to OnDataReady already includes this cluster.
                        _status.Merge(args.ReadyType, sender);

                        // While the initial refresh is running with WaitForAllClusters set,
                        // per-cluster notifications are held back. RefreshTasks then sends one
                        // combined refresh notification after the fork-join completes.
                        if (State != AlarmViewState.Initialising || WaitForAllClusters == false)
                        {
                            OnDataReady(args.IsRefresh, args.UpdatedEvents, removedRows, _status.Status);
                        }
                    }
                }
            }
        }

        #endregion

        #region GetAvailableRecordsTasks

        private IEnumerator<ITask> GetAvailableRecordsTasks(IterativeTask<int> task)
        {
            int count = 0;
            // Prop1 is the running total that callers read once the iteration ends, so it has to
            // start from zero before any cluster adds to it.
            task.Prop1 = 0;

            foreach (ISingleClusterDataAccess singleAccess in _dataAccessList)
            {
                ITask<int> t = singleAccess.GetAvailableRecords();
                if(t!=null)
                {
                    yield return t;
                    if (!_isValid)
                    {
                        yield break;
                    }
                    // A negative count from one cluster marks it as unable to report and is left
                    // out of the sum, so it cannot lower the total of the others.
                    if (t.Prop1 < 0)
                    {
                        ++count;
                    }
                    else
                    {
                        task.Prop1 += t.Prop1;
                    }
                }
                else
                {
                    ++count;
                }
            }
            // Prop1 becomes -1 only when every cluster gave no task or a negative count, so a
            // single cluster that reports a count is enough to make the total usable. With three
            // clusters reporting 10, -1 and 5 the result is 15; with 0 clusters the count of 0
            // meets the list count of 0 and the result is -1.
            if(count>=_dataAccessList.Count)
            {
                task.Prop1 = -1;
            }
            LoggingHelper.WriteLog(
                LoggingConstraint.Create(
                    30,
                    TraceEventType.Information,
                    "ConnectionManager"),
                LoggingHelper.FormattedMethodName("MultipleClusterDataAccess.GetAvailableRecordsTasks"),
                LoggedInternals(),
                FormatHelper.Create(" availableRecords={0}", task.Prop1));
        }

        #endregion
    }
}
