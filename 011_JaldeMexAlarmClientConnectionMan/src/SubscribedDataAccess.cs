/*
 * Keeps an alarm table fed by a subscription, with a separate record count, both reporting through
 * handlers registered on the task queue. Refresh clears the table and asks the subscription to
 * refresh, while SetFilter runs the base filter step and then passes Filter to the subscription
 * and the count. Each subscription change either triggers a full refresh, when a top-N window may
 * no longer be right, or is applied to the cached table and forwarded as a data-ready
 * notification. Release cancels any pending refresh, runs the base release, then unregisters from
 * and releases the subscription and count. _isValid is rechecked after awaited steps so work stops
 * once released.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using System.Diagnostics;

    internal class SubscribedDataAccess : BaseDataAccess, ISingleClusterDataAccess
    {
        private readonly ISubscription _subscription;
        private readonly IDataCount _count;
        /// <summary>
        /// Last count reported by DataCountChanged, 0 until the first report; used by
        /// GetAvailableRecords and the top-N window check.
        /// </summary>
        private int _availableRecords;
        /// <summary>
        /// Refresh task currently in flight, kept so that a newer refresh or Release can cancel it.
        /// </summary>
        private ITask _pendingRefresh = null;
        #region ISingleClusterDataAccess

        public virtual string ClusterName { get; private set; }

        #endregion

        internal SubscribedDataAccess(ITaskQueue taskQueue, IRedundancyConnector connector, IAlarmFilter filter, ISubscription subscription, IDataCount count)
            : base(taskQueue, connector, filter)
        {
            _availableRecords = 0;
            _count = count;
            // The handler is registered before Initialize is enqueued, so a count reported by
            // initialization can reach DataCountChanged.
            _count.CountChanged.Register(TaskQueue, DataCountChanged);
            _count.Initialize(filter).Enqueue();
            _subscription = subscription;
            _subscription.SubscriptionChanged.Register(TaskQueue, SubscriptionChanged);
            ClusterName = connector.ClusterName;
        }
        
        #region IDataAccess implementation

        public override ITask<int> GetAvailableRecords()
        {
            // Yields -1 unless the state is Ready, so callers can tell an unknown count from a
            // real zero; for example, a count of 120 while Loading gives -1.
            return new Task<int>(TaskQueue,
                task => task.Prop1 = (State == AlarmViewState.Ready) ? _availableRecords : -1);
        }

        #endregion

        #region BaseDataAccess implementation

        protected override IEnumerator<ITask> RefreshTasks(IterativeTask task)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information,
                "ConnectionManager"), LoggingHelper.FormattedMethodName("SubscribedDataAccess.Refresh"), LoggedInternals());
            State = AlarmViewState.Loading;
            // Without a usable connection the view still gets a Reset with no rows, so it does not
            // wait in Loading forever.
            if (!_isValid || Connector == null)
            {
                OnDataReady(true, null, null, DataReadyType.Reset);
                yield break;
            }

            Table.Clear();
            // only allow one pending refresh request for each subscription;
            if (_pendingRefresh != null)
            {
                // A refresh that is still waiting is cancelled and will stop at its own check
                // after the await.
                _pendingRefresh.Cancel();
            }
            _pendingRefresh = task;

            var refreshTask = _subscription.Refresh();
            if (refreshTask!=null)
            {
                yield return refreshTask;
                // Stops if released meanwhile or if a newer refresh cancelled this one.
                if (!_isValid || task.IsCanceled)
                {
                    yield break;
                }
            }
            // Cleared only if still ours, because a newer refresh may have replaced the field
            // while this one waited.
            if (_pendingRefresh == task)
            {
                _pendingRefresh = null;
            }
        }


        protected override IEnumerator<ITask> SetFilterTask(IterativeTask parentTask, IAlarmFilter originalFilter,
            int cookie)
        {
            // The base filter step finishes before the subscription and count are given Filter.
            yield return new IterativeTask(TaskQueue, t =>  base.SetFilterTask(parentTask, originalFilter, cookie));
            if (_isValid)
            {
                ITask task = _subscription.SetFilter(Filter);
                if (task!=null)
                {
                    yield return task;
                }
                if (!_isValid)
                {
                    yield break;
                }
                // The count is filtered after the subscription, with a validity check after each
                // awaited step.
                task = _count.SetFilter(Filter);
                if (task != null)
                {
                    yield return task;
                }
                if (!_isValid)
                {
                    yield break;
                }
            }
        }

        private void SubscriptionChanged(SubscriptionEventArgs eventArgs)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information,
                "ConnectionManager"), LoggingHelper.FormattedMethodName("SubscribedDataAccess.SubscriptionChanged"), LoggedInternals());
            if (!_isValid)
            {
                return;
            }

            // Runs only when the table shows a window of a larger result, e.g. MaxRows 100 with
            // 250 available records; Add and Refresh notifications skip it.
            if (MaxRows > 0 && _availableRecords > MaxRows)
            {
                if (eventArgs.NotifyType != SubscriptionEventNotifyType.Add &&
                    eventArgs.NotifyType != SubscriptionEventNotifyType.Refresh)
                {
                    // Think about if the updated row is now in the topN window of the result, perform refresh in this case

                    bool refreshRequired = eventArgs.RemovedEvents.Any() &&
                                           (Table.Rows.Count >= MaxRows);
                    if (!refreshRequired)
                    {
                        // Pairs each updated row with its keys so that only rows already in the
                        // cached window are checked.
                        var updateRows = eventArgs.UpdatedEvents.Cast<DataRow>().Select(row => new { row = row, keys = DataAccessCacheHelper.GetKeysFromDataRow(row, Table) });
                        var rowsInCache = updateRows.Where(a => Table.Rows.Find(a.keys) != null).Select(a => a.row);

                        foreach (var raw in rowsInCache)
                        {
                            // rows are in existing TopN window, so these will need action
                            // row in window that is updated might need to be sorted here
                            var oldRow = Table.Rows.Find(DataAccessCacheHelper.GetKeysFromDataRow(raw, Table));
                            // A negative comparison of the cached row with the updated one under
                            // the filter's order-by keys forces a refresh, stopping at the first
                            // such row.
                            if (DataAccessFilterEngineHelper.CompareDataRows(oldRow, raw, Filter.OrderbyKeyList) < 0)
                            {
                                refreshRequired = true;
                                break;
                            }
                        }
                    }

                    if (refreshRequired)
                    {
                        // The delta is not applied here because the enqueued refresh reloads the
                        // table.
                        Refresh().Enqueue();
                        return;
                    }
                }
            }
            // The cache is brought up to date before the view is told, so listeners see the new
            // table contents. On Reset the cached table is dropped entirely instead of patched.
            if (eventArgs.NotifyType == SubscriptionEventNotifyType.Reset)
                Table = null;
            // RemovedEvents is passed by ref, so the notification below uses whatever list
            // ApplyDeltasToCache leaves in it.
            ApplyDeltasToCache(ref eventArgs.RemovedEvents, eventArgs.UpdatedEvents);
            NotifyEvent(eventArgs);
        }

        private void NotifyEvent(SubscriptionEventArgs eventArgs)
        {
            // Add maps to Append, Reset to Reset and Update to Update, and only Update passes
            // false as the first argument. Any other type, such as Refresh, sends nothing but
            // still returns the state to Ready.
            State = AlarmViewState.Loading;
            switch (eventArgs.NotifyType)
            {
                case SubscriptionEventNotifyType.Add:
                    OnDataReady(true, eventArgs.UpdatedEvents, eventArgs.RemovedEvents, DataReadyType.Append);
                    break;
                case SubscriptionEventNotifyType.Reset:
                    OnDataReady(true, eventArgs.UpdatedEvents, eventArgs.RemovedEvents, DataReadyType.Reset);
                    break;
                case SubscriptionEventNotifyType.Update:
                    OnDataReady(false, eventArgs.UpdatedEvents, eventArgs.RemovedEvents, DataReadyType.Update);
                    break;
            }
            State = AlarmViewState.Ready;
        }

        private void DataCountChanged(IDataCountChangedEventArgs args)
        {
            _availableRecords = args.NewCount;
        }


        protected override IEnumerator<ITask> ReleaseTasks(IterativeTask task)
        {
            // Cancels the pending refresh first, then runs the base release, then unregisters each
            // handler before releasing its source, so no later event reaches a released object;
            // the release tasks are enqueued, not awaited.
            if (_isValid)
            {
                if (_pendingRefresh != null)
                {
                    _pendingRefresh.Cancel();
                    _pendingRefresh = null;
                }

                var refreshTask = new IterativeTask(TaskQueue, t => base.ReleaseTasks(t));
                if (refreshTask != null)
                {
                    yield return refreshTask;
                }

                _subscription.SubscriptionChanged.Unregister(SubscriptionChanged);
                var releaseTask = _subscription.Release();
                if (releaseTask != null)
                {
                    releaseTask.Enqueue();
                }
                _count.CountChanged.Unregister(DataCountChanged);
                releaseTask = _count.Release();
                if (releaseTask != null)
                {
                    releaseTask.Enqueue();
                }
            }
        }
        #endregion
    }
}
