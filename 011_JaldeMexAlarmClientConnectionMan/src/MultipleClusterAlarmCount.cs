/*
 * Combines several per-cluster counters behind one task-based counter. Initialize registers a
 * handler on each counter's CountChanged event, copies the filter if one is given, initializes
 * every counter through a fork-join task and then raises one change event. SetFilter and Refresh
 * pass the call on to each counter in turn, and Release unregisters the handler, queues each
 * counter's release and drops the dictionary. All count updates arrive through the CountChanged
 * handler, which applies each delta, recomputes the lowest priority and merges the state. The
 * inherited _isValid flag is checked again after yields, so a Release that runs between steps
 * stops later work.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Sums alarm counts from several single-cluster counters into one total. It also keeps the
    /// lowest nonzero unacknowledged priority across clusters and one merged success state. Each
    /// counter's value in the dictionary is the last priority it reported, 0 for none.
    /// </summary>
    internal class MultipleClusterAlarmCount : BaseDataCount
    {
        /// <summary>
        /// Keys are fixed at construction. Release sets this to null, and
        /// InitializeSingleClusterDataCounts checks for that.
        /// </summary>
        private Dictionary<ISingleClusterDataCount, int> _singleClusterAlarmCountsWithPriority;
        private int _totalCount;
        /// <summary>
        /// Starts at -1 and Initialize resets it to 0; the handler then sets it to the lowest
        /// nonzero stored priority, or -1 when none is stored.
        /// </summary>
        private int _unackHighestPriority;
        /// <summary>
        /// True only while the per-cluster Initialize calls are in progress, so the handler reports
        /// Sync instead of the merged state.
        /// </summary>
        private bool _isInitializing;

        /// <summary>
        /// Starts as NA and is folded from each event's state by MergeState.
        /// </summary>
        private DataCountState _state;

        #region Constructor/Destructor
        public MultipleClusterAlarmCount(ITaskQueue taskQueue, IEnumerable<ISingleClusterDataCount> singleClusterAlarmCounts)
            : base(taskQueue)
        {
            if (singleClusterAlarmCounts == null)
            {
                throw new ArgumentNullException("MultipleClusterAlarmCount.ctor(): a null collection of singleClusterAlarmCounts were passed.");
            }
            _singleClusterAlarmCountsWithPriority = new Dictionary<ISingleClusterDataCount, int>();
            foreach (var count in singleClusterAlarmCounts)
            {
                // Assigning through the indexer collapses duplicate counters into one key, so each
                // is registered and summed once.
                _singleClusterAlarmCountsWithPriority[count] = 0;
            }
            _totalCount = 0;
            _unackHighestPriority = -1;
            _isInitializing = false;
            _state = DataCountState.NA;
        }
        #endregion

        #region Public Methods - IDataCount Members
        /// <summary>
        /// Only builds the task; the work runs when the task is executed on the queue.
        /// </summary>
        public override ITask Initialize(IAlarmFilter filter)
        {
            return new IterativeTask<IAlarmFilter>(filter, this.TaskQueue, InitializeTasks);
        }

        IEnumerator<ITask> InitializeTasks(IterativeTask<IAlarmFilter> task)
        {
            // While the counter is valid, a second Initialize does nothing.
            if (!_isValid)
            {
                _isValid = true;
                _totalCount = 0;
                _unackHighestPriority = 0;
                _isInitializing = true;
                foreach (var count in _singleClusterAlarmCountsWithPriority)
                {
                    // The handler is registered before the counters are initialized, so counts
                    // they report during their own initialization are added to the total.
                    count.Key.CountChanged.Register(TaskQueue, singleClusterDataCount_CountChanged);
                }
                var filter = default(IAlarmFilter);
                if (task.Prop1 != null)
                {
                    // The copy task is awaited, and the copied filter is shared by all counters;
                    // with a null filter, null is passed on.
                    ITask<IAlarmFilter> copyFilterTask = task.Prop1.Copy(TaskQueue);
                    yield return copyFilterTask;
                    filter = copyFilterTask.Prop1;
                }
                // Release may have run while the copy was pending.
                if (_isValid)
                {
                    // Resumes after the fork-join task over every counter's Initialize; events
                    // raised meanwhile are reported with Sync state.
                    yield return new ForkJoinTask<IAlarmFilter>(filter, TaskQueue, InitializeSingleClusterDataCounts);
                    _isInitializing = false;
                    if (_isValid)
                    {
                        // Old and new count are both the current total, with the merged state,
                        // after _isInitializing has been cleared.
                        OnCountChanged(_totalCount, _totalCount, _unackHighestPriority, _state);
                    }
                }
                else
                {
                    _isInitializing = false;
                }
            }
        }

        public override ITask SetFilter(IAlarmFilter filter)
        {
            // Unlike Initialize, the filter is not copied here; the same object goes to every
            // counter.
            return new ForkJoinTask(TaskQueue, t => SetFilterTasks(filter));
        }

        IEnumerator<ITask> SetFilterTasks(IAlarmFilter filter)
        {
            if (_isValid)
            {
                // The query is lazy, so each counter's SetFilter is called only when the foreach
                // reaches it. Null tasks are skipped, and a release stops the calls that have not
                // been made yet.
                var singleClusterDataCountTasks = from count in _singleClusterAlarmCountsWithPriority.Keys
                                      select count.SetFilter(filter);
                foreach (var setFilterTask in
                         from task in singleClusterDataCountTasks where task != null select task)
                {
                     yield return setFilterTask;
                    // for now it will exit if this multicluster has been released before one of the 
                    // Count's SetFilter was initiated.
                    if (!_isValid)
                    {
                        yield break;
                    }
                }
            }
        }

        public override ITask Refresh()
        {
            return new ForkJoinTask(TaskQueue, t => RefreshTasks());
        }

        IEnumerator<ITask> RefreshTasks()
        {
            if (_isValid)
            {
                // Same lazy, one-at-a-time pattern as SetFilterTasks, but for Refresh.
                var refreshTaskEnumerable = (from count in _singleClusterAlarmCountsWithPriority.Keys
                                             select count.Refresh());
                foreach (var refreshTask in
                         from task in refreshTaskEnumerable where task != null select task)
                {
                    yield return refreshTask;
                    // for now it will exit if this multicluster has been released before one of the 
                    // Count's Refresh was initiated.
                    if (!_isValid)
                    {
                        yield break;
                    }
                }
            }
        }

        public override ITask Release()
        {
            return new IterativeTask(TaskQueue, ReleaseTasks);
        }

        IEnumerator<ITask> ReleaseTasks(IterativeTask task)
        {
            // Unregistering only while valid keeps a second Release from unregistering twice.
            if (_isValid)
            {
                _isValid = false;
                foreach (var count in _singleClusterAlarmCountsWithPriority)
                {
                    count.Key.CountChanged.Unregister(singleClusterDataCount_CountChanged);
                }
            }
            // After the first Release the dictionary is null, so a later Release skips this block.
            if (_singleClusterAlarmCountsWithPriority != null)
            {
                foreach (var singleClusterDataCount in _singleClusterAlarmCountsWithPriority.Keys)
                {
                    // Data counts are always release asynchronously for now.
                    singleClusterDataCount.Release().Enqueue();
                }
                // Drops the references to the counters once their releases are queued; their
                // completion is not awaited.
                _singleClusterAlarmCountsWithPriority.Clear();
                _singleClusterAlarmCountsWithPriority = null;
            }
            yield break;
        }
        #endregion

        #region Logging Helper Methods
        protected override FormatHelper LoggedInternals()
        {
            return FormatHelper.Create(" TaskQueueName={0,-32}",
                TaskQueue != null ? TaskQueue.Name : "<null>");
        }
        #endregion

        #region Private MethodS
        IEnumerator<ITask> InitializeSingleClusterDataCounts(ForkJoinTask<IAlarmFilter> task)
        {
            if (_isValid)
            {
                if (_singleClusterAlarmCountsWithPriority != null)
                {
                    foreach (var count in _singleClusterAlarmCountsWithPriority)
                    {
                        // Counters are initialized with the shared filter from InitializeTasks,
                        // through the task passed in.
                        yield return count.Key.Initialize(task.Prop1);
                    }
                }
            }
        }

        private void singleClusterDataCount_CountChanged(IDataCountChangedEventArgs args)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                                   LoggingHelper.FormattedMethodName("MultipleClusterDataCount.singleClusterDataCount_CountChanged"),
                                   LoggedInternals());
            if (args == null)
            {
                throw new ArgumentNullException("MultipleClusterDataCount.singleClusterDataCount_CountChanged(): null event argument was passed.");
            }
            if (!_isValid)
            {
                return;
            }
            MergeState(args.State);
            var oldCount = _totalCount;
            // Applies only the change. For example, if the total is 10 and one cluster reports old
            // 3 and new 5, the total becomes 12 and 10 is passed on as the old count.
            _totalCount += args.NewCount - args.OldCount;
            // A report of zero or less (no unacknowledged alarm) is stored as 0, which the
            // minimum below skips. If Sender is not an ISingleClusterDataCount, the cast gives
            // null and the dictionary indexer throws ArgumentNullException.
            _singleClusterAlarmCountsWithPriority[args.Sender as ISingleClusterDataCount] = Math.Max(args.UnackHighestPriority, 0);
            // we need to choose the min recorded highest unack priority among this cluster and the rest, when there are no unacks, we set it to -1
            _unackHighestPriority = (from row in _singleClusterAlarmCountsWithPriority.AsEnumerable()
                                     where row.Value != 0
                                     select row.Value).DefaultIfEmpty(0).Min();
            // With stored values {2, 0, 4}, the minimum over the nonzero values is 2. With {0, 0},
            // DefaultIfEmpty yields 0, which becomes -1.
            _unackHighestPriority = _unackHighestPriority == 0 ? -1 : _unackHighestPriority;
            if (_isInitializing)
            {
                // During Initializing we use the Sync State to break up clients
                // sync/async count methods.
                OnCountChanged(_totalCount, oldCount, _unackHighestPriority, DataCountState.Sync);
            }
            else
            {
                OnCountChanged(_totalCount, oldCount, _unackHighestPriority, _state);
            }
        }

        /// <summary>
        /// Folds one per-cluster state into _state: the first Success or Failed replaces NA, and a
        /// mix of Success and Failed becomes PartialSuccess. Unknown overwrites any state.
        /// </summary>
        private void MergeState(DataCountState subState)
        {
            if (subState == DataCountState.Unknown)
            {
                // Unknown sub states means count didn't change
                // in most cases this won't happen since we filter
                // out these types of events.
                _state = subState;
                return;
            }
            switch (subState)
            {
                case DataCountState.Success:
                case DataCountState.Failed:
                    // PartialSuccess, Unknown and any other current state match no case here, so
                    // they stay as they are. For example, Success, then Failed, then Success
                    // leaves PartialSuccess.
                    switch (_state)
                    {
                        case DataCountState.NA:
                            _state = subState;
                            break;
                        case DataCountState.Success:
                            if (subState == DataCountState.Failed)
                            {
                                _state = DataCountState.PartialSuccess;
                            }
                            break;
                        case DataCountState.Failed:
                            if (subState == DataCountState.Success)
                            {
                                _state = DataCountState.PartialSuccess;
                            }
                            break;
                    }
                    break;
                default:
                    // Thrown from inside the CountChanged handler, because MergeState is called
                    // before any counts are updated.
                    throw new ArgumentException("MultipleClusterAlarmCount.MergeState(): expect sub state to be Success or Failure.");
            }
        }
        #endregion
    }
}
