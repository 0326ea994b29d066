/*
 * Keeps a live alarm count for one cluster from a subscription's row updates and removals, held in
 * a dictionary keyed by RECNO. The constructor registers the subscription and connector handlers
 * on the task queue. Initialize marks the object valid, applies a copy of the filter and then
 * refreshes. Every recompute goes through OnCountChanged, which derives the count and priority and
 * reports them with the previous count. Release clears the valid flag, unregisters both handlers
 * and drops the subscription, so later Initialize, SetFilter and event calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Torleren.Platform.Tasks;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    class SingleClusterAlarmCount : BaseDataCount, ISingleClusterDataCount
    {
        private ISubscription _subscription;

        /// <summary>
        /// Key is RECNO, value is PRIORITY, or 0 once the alarm is acknowledged. Re-sending a
        /// record overwrites its entry, so duplicate updates never inflate the count.
        /// </summary>
        private readonly Dictionary<int, int> _recordIdsWithPriority = new Dictionary<int, int>();

        /// <summary>
        /// The refresh most recently started. A new refresh cancels it, so only the latest refresh
        /// is left pending.
        /// </summary>
        private ITask _pendingRefresh = null;

        /// <summary>
        /// The count sent in the previous notification, reported as the old count of the next one.
        /// </summary>
        private int _oldCount = 0;

        private readonly IRedundancyConnector _connector;

        public SingleClusterAlarmCount(ITaskQueue taskQueue, string clusterName, ISubscription subscription, 
            IRedundancyConnector connector) : base(taskQueue)
        {
            ClusterName = clusterName;

            _subscription = subscription;
            _subscription.SubscriptionChanged.Register(TaskQueue, SubscriptionChanged);

            _connector = connector;
            _connector.RedundantConnectionStateChanged.Register(TaskQueue, ConnectorStateChanged);
        }

        public string ClusterName { get; private set; }

        public override ITask Initialize(IAlarmFilter filter)
        {
            return new IterativeTask(TaskQueue, t => InitializeTasks(filter));
        }

        private IEnumerator<ITask> InitializeTasks(IAlarmFilter filter)
        {
            // A second Initialize does nothing, so the filter is applied only once. After Release
            // the subscription is gone, so Initialize does nothing either.
            if (!_isValid && _subscription != null)
            {
                _isValid = true;

                // The flag is set before the filter work because SetFilterTasks does nothing while
                // it is false.
                yield return new IterativeTask(TaskQueue, t2 => SetFilterTasks(filter));
            }
        }

        public override ITask Refresh()
        {
            return new IterativeTask(TaskQueue, RefreshTasks);
        }

        public override ITask SetFilter(IAlarmFilter filter)
        {
            return new IterativeTask(TaskQueue, t => SetFilterTasks(filter));
        }

        private IEnumerator<ITask> SetFilterTasks(IAlarmFilter filter)
        {
            // Before Initialize or after Release, SetFilter does nothing.
            if (_isValid)
            {
                IAlarmFilter filterCopy = null;

                // The changes below are made on this copy, not on the caller's filter.
                ITask<IAlarmFilter> copyTask = filter.Copy(TaskQueue);

                if (copyTask != null)
                {
                    yield return copyTask;

                    // Release can run while a step is awaited, so the flag is checked again after
                    // each step and the remaining steps are skipped once it is cleared.
                    if (!_isValid || copyTask.Prop1 == null)
                    {
                        yield break;
                    }

                    filterCopy = copyTask.Prop1;
                }

                ITask<AlarmError> setMaxRowsTask = filterCopy.SetMaxRows(0);

                if (setMaxRowsTask != null)
                {
                    yield return setMaxRowsTask;

                    if (!_isValid)
                    {
                        yield break;
                    }
                }

                ITask<AlarmError> clearOrderTask = filterCopy.SetOrderbyKeysAsString(string.Empty);

                if (clearOrderTask != null)
                {
                    yield return clearOrderTask;

                    if (!_isValid)
                    {
                        yield break;
                    }
                }

                // ApplyDataChangesToCount needs PRIORITY, so it is appended when missing; for
                // example "RECNO,ACKNOWLEDGED" becomes "RECNO,ACKNOWLEDGED,PRIORITY".
                if (!filterCopy.FieldNameList.Contains("PRIORITY"))
                {
                    ITask<AlarmError> selectPriorityTask = filterCopy.SetFieldNamesAsString(
                                                        string.Join(",", new[]{filterCopy.FieldNamesAsString, "PRIORITY"}));

                    if (selectPriorityTask != null)
                    {
                        yield return selectPriorityTask;

                        if (!_isValid)
                        {
                            yield break;
                        }
                    }
                }

                ITask<AlarmError> setFilterTask = _subscription.SetFilter(filterCopy);

                if (setFilterTask != null)
                {
                    yield return setFilterTask;

                    if (!_isValid)
                    {
                        yield break;
                    }
                }

                // The count is rebuilt under the new filter and then published.
                yield return new IterativeTask(TaskQueue, RefreshTasks);
            }
        }

        public override ITask Release()
        {
            return new IterativeTask(TaskQueue, ReleaseTasks);
        }

        private IEnumerator<ITask> ReleaseTasks(IterativeTask task)
        {
            // A second Release does nothing. The flag is cleared before the release is awaited, so
            // refreshes or filter steps still in progress stop at their next check.
            if (_isValid)
            {
                _isValid = false;

                if (_subscription != null)
                {
                    // The handler is unregistered before the release, so events raised during it
                    // no longer change the count.
                    _subscription.SubscriptionChanged.Unregister(SubscriptionChanged);

                    ITask releaseTask = _subscription.Release();

                    if (releaseTask != null)
                    {
                        yield return releaseTask;
                    }

                    _subscription = null;
                }
                _connector.RedundantConnectionStateChanged.Unregister(ConnectorStateChanged);
            }
        }

        /// <summary>
        /// The queue name, or "&lt;null&gt;" when there is no queue, is added to log lines.
        /// </summary>
        protected override FormatHelper LoggedInternals()
        {
            return FormatHelper.Create(" TaskQueueName={0,-32}", TaskQueue != null ? TaskQueue.Name : "<null>");
        }
            
        private void SubscriptionChanged(SubscriptionEventArgs e)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"), 
                LoggingHelper.FormattedMethodName("SingleClusterAlarmCount.SubscriptionChanged"),
                LoggedInternals());
            
            // On Clear, a zero count is published first; the event's rows are then applied and the
            // default branch publishes again.
            if (e.NotifyType == SubscriptionEventNotifyType.Clear)
            {
                ClearAndNotify();
            }

            // Timer events carry no rows to apply; the count is cleared instead.
            if (e.NotifyType != SubscriptionEventNotifyType.Timer)
            {
                ApplyDataChangesToCount(e.UpdatedEvents, e.RemovedEvents);
            }

            switch (e.NotifyType)
            {
                // Rows from a comms state change are applied but not announced; the next
                // notification includes them.
                case SubscriptionEventNotifyType.ClusterCommsStateChange:
                    break;

                case SubscriptionEventNotifyType.Timer:
                    ClearAndNotify();
                    break;

                default:
                    OnCountChanged(DataCountState.Normal);
                    break;
            }
        }

        private void ConnectorStateChanged(RedundantConnectionStateChangedEventArgs args)
        {
            if (!_isValid)
            {
                return;
            }

            // On disconnect the count is cleared, so alarms from the lost connection are not
            // counted.
            if (args.State == RedundancyConnectorState.Disconnected)
            {
                ClearAndNotify();
            }
        }

        protected IEnumerator<ITask> RefreshTasks(IterativeTask task)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("SingleClusterAlarmCount.Refresh"),
                LoggedInternals());
            
            if (!_isValid)
            {
                OnCountChanged(DataCountState.Cancelled);
            }
            else
            {
                // Only the newest refresh is kept pending; the earlier one is cancelled.
                if (_pendingRefresh != null)
                {
                    _pendingRefresh.Cancel();
                }

                _pendingRefresh = task;

                ITask refreshTask = _subscription.Refresh();

                // When the subscription returns no refresh task, the refresh is reported as
                // Cancelled.
                if (refreshTask == null)
                {
                    OnCountChanged(DataCountState.Cancelled);
                }
                else
                {
                    yield return refreshTask;

                    // If Release ran during the refresh, the refresh reports Cancelled rather than
                    // Normal.
                    if (!_isValid)
                    {
                        OnCountChanged(DataCountState.Cancelled);
                    }
                    else
                    {
                        OnCountChanged(DataCountState.Normal);
                    }
                }
            }
        }

        private void ClearAndNotify()
        {
            _recordIdsWithPriority.Clear();

            OnCountChanged(DataCountState.Normal);
        }

        private void ApplyDataChangesToCount(IEnumerable<DataRow> updatedData, IEnumerable<DataRow> removedData)
        {
            if (removedData != null)
            {
                foreach (DataRow row in removedData)
                {
                    // A RECNO that is not tracked is ignored, because Dictionary.Remove does not
                    // throw for a missing key.
                    _recordIdsWithPriority.Remove(row.Field<int>("RECNO"));
                }
            }

            if (updatedData != null)
            {
                foreach (DataRow row in updatedData)
                {
                    // A row with a null PRIORITY is skipped; it neither adds an entry nor changes
                    // an existing one.
                    if (!DBNull.Value.Equals(row["PRIORITY"]))
                    {
                        // Acknowledged records stay counted with value 0. For example, RECNO 7 at
                        // priority 3 is stored as {7:3}; once acknowledged it becomes {7:0} and is
                        // still counted.
                        _recordIdsWithPriority[row.Field<int>("RECNO")] = row.Field<bool>("ACKNOWLEDGED") ? 0 : row.Field<int>("PRIORITY");
                    }
                }
            }
        }

        private void OnCountChanged(DataCountState state)
        {
            int highestPriority = -1;
            int newCount = 0;

            // Cancelled and Disconnected report a count of 0 and priority -1 but leave the
            // dictionary unchanged.
            if (state != DataCountState.Cancelled && state != DataCountState.Disconnected)
            {
                if (_recordIdsWithPriority.Count > 0)
                {
                    // The priority is the smallest nonzero value. For example, {7:0, 9:4, 12:2}
                    // gives 2, and {7:0} gives -1 through DefaultIfEmpty.
                    highestPriority =
                        _recordIdsWithPriority.AsEnumerable().Where(row => row.Value != 0).Select(row => row.Value).DefaultIfEmpty(-1).Min();
                    highestPriority = highestPriority == 0 ? -1 : highestPriority;
                }

                // The count includes acknowledged entries.
                newCount = _recordIdsWithPriority.Count;
            }

            OnCountChanged(newCount, _oldCount, highestPriority, state);

            // Updated after reporting, so a Cancelled report sets the next old count to 0.
            _oldCount = newCount;
        }
    }
}
