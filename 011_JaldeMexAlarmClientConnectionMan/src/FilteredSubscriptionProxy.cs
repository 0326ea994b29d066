/*
 * Sits in front of another subscription and narrows its events through a filter engine. Change
 * events from the wrapped subscription are split by the engine: rows that pass are reported as
 * updated, and rows that fail are added to the removed list. Refresh runs its own tag cache query
 * with the engine and raises a single Reset carrying the whole result. The _isValid flag, cleared
 * by Release, stops every later refresh, filter change and relayed event, and _pendingRefreshTask
 * tracks the one refresh allowed in flight.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal class FilteredSubscriptionProxy : BaseSubscription
    {
        private readonly ISubscription _baseSubscription;
        private readonly IDataAccessFilterEngine _filterEngine;
        private readonly IAlarmTagCache _tagCache;

        private ITask _pendingRefreshTask;

        internal FilteredSubscriptionProxy(ISubscription baseSubscription, IAlarmFilter filter, IDataAccessFilterEngine filterEngine, ITaskQueue taskQueue, IAlarmTagCache tagCache) : base(taskQueue)
        {
            _tagCache = tagCache;

            _filterEngine = filterEngine;
            // TrySetFilter is only called when the engine does not already hold this filter; a
            // rejected filter aborts construction.
            if ((_filterEngine.Filter != filter) && (_filterEngine.TrySetFilter(filter) != AlarmError.NoError))
            {
                throw new ArgumentException("Tried to construct FilteredSubscriptionProxy with an invalid filter");
            }
            _baseSubscription = baseSubscription;
            // A null wrapped subscription is accepted; events then come only from Refresh.
            if (_baseSubscription != null)
            {
                _baseSubscription.SubscriptionChanged.Register(TaskQueue, SubscriptionChangedHandler);
            }
        }

        protected override IEnumerator<ITask> RefreshTasks(ITask task)
        {
            if (_isValid)
            {
                // A newer refresh cancels the older one, which sees IsCanceled after its query
                // returns and exits without raising anything.
                if (_pendingRefreshTask != null)
                {
                    _pendingRefreshTask.Cancel();
                }
                _pendingRefreshTask = task;
                ITask<QueryEventTaskCompletedArgs> queryTask = _tagCache.Query(_filterEngine, true);
                if (queryTask != null)
                {
                    yield return queryTask;
                    if (!_isValid || task.IsCanceled)
                    {
                        // Exiting here skips clearing _pendingRefreshTask, so an older, cancelled
                        // refresh never clears the slot a newer refresh now holds.
                        yield break;
                    }
                    if (queryTask.Prop1 != null)
                    {
                        // A null QueryResult is replaced with a table from CreateCacheTable, so
                        // listeners still receive a Reset.
                        var table = queryTask.Prop1.QueryResult ?? DataAccessCacheHelper.CreateCacheTable(FilterType.Alarm, true);
                        SubscriptionEventArgs args = new SubscriptionEventArgs
                                                         {
                                                             NotifyType =
                                                                 SubscriptionEventNotifyType.Reset,
                                                             UpdatedEvents = table.AsEnumerable(),
                                                             RemovedEvents = new List<DataRow>()
                                                         };

                        OnSubscriptionChanged(args);
                    }
                }
                _pendingRefreshTask = null;
            }
        }

        protected override IEnumerator<ITask> SetFilterTasks(ITask<AlarmError> task, IAlarmFilter filter)
        {
            if (_isValid)
            {
                // The engine's result becomes the task result; after Release, Prop1 is left unset.
                task.Prop1 = _filterEngine.TrySetFilter(filter);
            }

            yield break;
        }

        protected override IEnumerator<ITask> ReleaseTasks(ITask task)
        {
            if (_isValid)
            {
                // Cleared first so that refreshes and handler calls already queued see the proxy
                // as released.
                _isValid = false;

                if (_pendingRefreshTask != null)
                {
                    _pendingRefreshTask.Cancel();
                    _pendingRefreshTask = null;
                }
                if (_baseSubscription != null)
                {
                    _baseSubscription.SubscriptionChanged.Unregister(SubscriptionChangedHandler);
                }
            }

            yield break;
        }

        private void SubscriptionChangedHandler(SubscriptionEventArgs args)
        {
            if (!_isValid)
            {
                return;
            }

            // NotifyType is passed through unchanged; only the row sets are filtered.
            SubscriptionEventArgs newArgs = new SubscriptionEventArgs() {NotifyType = args.NotifyType};

            IEnumerable<DataRow> updatedEvents;
            IEnumerable<DataRow> removedEvents;
            IEnumerable<DataRow> matchingRows;

            // Sort the events based on the filter, we need to check returned events against failing events so that the consumers
            // will clean up their containers appropriately if they are removed
            if (_filterEngine != null)
            {
                // updatedEvents gets the rows that pass the filter; matchingRows gets the rest,
                // which are reported as removed so that consumers drop them.
                _filterEngine.FilterRows(args.UpdatedEvents, out updatedEvents, out matchingRows);
                // The removed list is null when either the incoming removed rows or the failing
                // rows are null; otherwise, for example, 2 removed rows plus 3 failing rows give a
                // list of 5.
                removedEvents = args.RemovedEvents != null && matchingRows != null
                                    ? args.RemovedEvents.Concat(matchingRows).ToList()
                                    : null;
            }
            else
            {
                updatedEvents = args.UpdatedEvents ?? null;
                removedEvents = args.RemovedEvents ?? null;
            }

            newArgs.UpdatedEvents = updatedEvents;
            newArgs.RemovedEvents = removedEvents;

            OnSubscriptionChanged(newArgs);
        }
    }
}
