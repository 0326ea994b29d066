/*
 * Keeps one data access object for an alarm view. It recreates that object when the filter type or
 * cluster names change, and otherwise pushes the new filter into the existing object before asking
 * it to refresh. Data arriving through the DataReady event becomes read-only row lists bound to
 * the stored alarm view, which also records how many rows are available. Each asynchronous step is
 * an iterator yielding platform tasks. After each wait the code rechecks _isValid, and when
 * creating data access it also rechecks the session, since Release or UpdateSessionTasks may have
 * run meanwhile.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Model
{
    internal class AlarmViewManager : AlarmViewManagerBase
    {
        private IDataAccess _dataAccess;

        /// <summary>
        /// Together with _lastClusterString, this remembers the filter the current data access was
        /// created for; RefreshTasks compares the next filter against both.
        /// </summary>
        FilterType _lastFilterType;
        string _lastClusterString = null;
        /// <summary>
        /// This is the target of each bind from DataAccessDataReadyHandler, and it is replaced only
        /// when a new data access is created.
        /// </summary>
        IAlarmView _alarmView = null;

        /// <summary>
        /// A value of -1 means unknown; BindView stores a count only for Add updates that carry
        /// rows.
        /// </summary>
        int _availableRecords = -1;

        public AlarmViewManager(IUserConnectionSession session, ITaskQueue taskQueue, IAlarmModel model)
            : base(session, taskQueue, model)
        {
        }

        public override int GetAvailableRecords(out bool ready)
        {
            // For example, binding 25 rows with Add gives 25 and true, while any other bind gives
            // -1 and false.
            ready = _isValid && _availableRecords >= 0;
            return _availableRecords;
        }

        public override ITask Release()
        {
            // Returns null once invalid, so releasing again schedules nothing.
            return _isValid ? new IterativeTask(TaskQueue, Release) : null;
        }

        private IEnumerator<ITask> Release(IterativeTask task)
        {
            if (_isValid)
            {
                // Unregister data access
                if (_dataAccess != null)
                {
                    _dataAccess.DataReady.Unregister(DataAccessDataReadyHandler);

                    // The data access release is enqueued and not awaited, unlike the base release
                    // below, which this iterator waits on.
                    var t = _dataAccess.Release();
                    if (t != null)
                    {
                        t.Enqueue();
                    }

                    _dataAccess = null;
                }

                // Release the base object's internal engines
                var baseTask = base.Release();
                if (baseTask != null)
                {
                    yield return baseTask;
                }
                _alarmView = null; 
            }
        }

        protected override IEnumerator<ITask> RefreshTasks(IterativeTask<RefreshCompletedArgs> task, IAlarmView alarmView)
        {
            if (_isValid && alarmView != null && alarmView.Filter != null)
            {
                // Copy the new filter's values to protect against filter changes while this code is executing
                var getFilterTask = alarmView.Filter.Copy(TaskQueue);
                yield return getFilterTask;

                if (_isValid)
                {
                    // On the first refresh _dataAccess is null, so the creation branch runs
                    // whatever the comparison gives. Later, a change in filter type or cluster
                    // names discards the old data access so it is rebuilt, while any other filter
                    // change goes through SetFilter.
                    var filter = getFilterTask.Prop1;

                    // If the filter changed...
                    if (filter.Type != _lastFilterType || filter.ClusterNamesAsString != _lastClusterString)
                    {
                        // Unregister data access
                        if (_dataAccess != null)
                        {
                            _dataAccess.DataReady.Unregister(DataAccessDataReadyHandler);

                            // Release the old data access object to make sure that all activities stop
                            var t = _dataAccess.Release();
                            if (t != null)
                            {
                                t.Enqueue();
                            }

                            // Erase the old data access.  
                            _dataAccess = null; 
                        }
                    }

                    // If data access is new
                    if (_dataAccess == null)
                    {
                        // Set the new filter parameters
                        _alarmView = alarmView; 
                        // The filter keys are stored before creation, so the next refresh compares
                        // against this filter even if creation fails.
                        _lastFilterType = filter.Type;
                        _lastClusterString = filter.ClusterNamesAsString;

                        // Enter a task to create a new data access object
                        var sess = Session; 
                        // sess holds the session used for creation. If UpdateSessionTasks replaces
                        // Session during the wait, the check after the yield treats the result as
                        // stale.
                        var createTask = Session.CreateDataAccess(filter);
                        if (createTask == null)
                        {
                            // Without a data access the view is bound with no rows as Init,
                            // available records go back to -1, and task.Prop1 is never set.
                            BindView(alarmView, null, DataReadyType.Init, true);
                            yield break;
                        }
                        yield return createTask;

                        if (_isValid && sess == Session)  
                        {
                            _dataAccess = createTask.Prop1;

                            if (_dataAccess != null)
                            {
                                // The handler is called through TaskQueue and binds into
                                // _alarmView.
                                _dataAccess.DataReady.Register(TaskQueue, DataAccessDataReadyHandler);
                            }
                            else
                            {
                                BindView(alarmView, null, DataReadyType.Init, true); 
                                yield break; 
                            }
                        }
                        else
                        {
                            // An object created for an expired manager or an outdated session is
                            // released at once rather than kept.
                            if (createTask.Prop1 != null)
                            {
                                // Order the new object released
                                var releaseTask = createTask.Prop1.Release();
                                if (releaseTask != null)
                                {
                                    releaseTask.Enqueue();
                                }
                            }

                            // if this component has expired then we can just exit without resetting the refresh semaphore
                            yield break; 
                        }
                    }
                    else
                    {
                        // When the filter type and clusters are unchanged, the existing data
                        // access only receives the new filter, and _alarmView is not replaced on
                        // this path.
                        var setFilterTask = _dataAccess.SetFilter(filter);
                        if (setFilterTask != null)
                        {
                            yield return setFilterTask;
                        }

                        if (!_isValid)
                        {
                            // if this component has expired then we can just exit without resetting the refresh semaphore
                            yield break;
                        }
                    }

                    if (_dataAccess != null)
                    {
                        // Wait for the data access object to execute the refresh.  This happens
                        // asynchronously while this portion of the method waits for the feedback.
                        var refreshTask = _dataAccess.Refresh();
                        if (refreshTask != null)
                        {
                            yield return refreshTask;
                        }

                        if (!_isValid)
                        {
                            // if this component has expired then we can just exit without resetting the refresh semaphore
                            yield break;
                        }

                        // Prop1 is set only when the refresh reached this point; every early exit
                        // leaves it unset.
                        task.Prop1 = new RefreshCompletedArgs(this, true); 
                    }
                }
            }
        }

        /// <summary>
        /// When the view has refresh data, BindView is called to
        /// apply the data to the client's view.  
        /// </summary>
        private void BindView(IAlarmView alarmView, IList rows, DataReadyType ready, bool isRefresh)
        {
            // Resetting first means any bind other than Add with rows reports no available
            // records. A view that is not IBindableView also reports none.
            _availableRecords = -1; 

            IBindableView bindableView = alarmView as IBindableView;
            if (bindableView != null)
            {
                if (ready == DataReadyType.Add && rows != null)
                {
                    _availableRecords = rows.Count; 
                }
                bindableView.Bind(rows, ready, isRefresh);
            }
        }

        private void DataAccessDataReadyHandler(IDataReadyEventArgs args)
        {
            // Events arriving after release, or after the data access was dropped, are ignored.
            if (_isValid && _dataAccess != null)
            {
                ReadOnlyCollection<DataRow> rows = null;
                if (args != null)
                {
                    if (args.IsRefresh)
                    {
                        if (args.UpdatedEvents != null)
                        {
                            // Refresh events carry their rows directly; a null UpdatedEvents binds
                            // null rows.
                            rows = args.UpdatedEvents.AsEnumerable().ToList().AsReadOnly();
                        }
                        BindView(_alarmView, rows, args.ReadyType, args.IsRefresh); 
                    }
                    else
                    {
                        // Other events fetch the full table from the sender asynchronously and
                        // bind it in the completion callback. Nothing is bound if the sender is
                        // not an IDataAccess or if GetTable returns null.
                        IDataAccess dataAccess =  args.Sender as IDataAccess; 

                        if(dataAccess != null)
                        {
                            var getTableTask = dataAccess.GetTable();
                            if(getTableTask != null)
                            {
                                // The completion handler is registered before the task is
                                // enqueued, so it is in place before the task can run.
                                getTableTask.Completed.Register(TaskQueue,
                                    t =>
                                        {
                                            rows = getTableTask.Prop1 != null
                                                       ? getTableTask.Prop1.AsEnumerable().ToList().AsReadOnly()
                                                       : null;

                                            BindView(_alarmView, rows, args.ReadyType, args.IsRefresh);
                                        });
                                getTableTask.Enqueue(); 
                            }
                        }
                    }
                }
                else
                {
                    // Null arguments are treated as an Init bind with no rows.
                    BindView(_alarmView, rows, DataReadyType.Init, true);
                }
            }
        }

        protected override IEnumerator<ITask> UpdateSessionTasks(IUserConnectionSession session)
        {
            // Only a different session does anything; for the same session the iterator yields
            // nothing.
            if (_isValid && Session != session)
            {
                // The Session object has modified.  The DataAccess must be released before 
                // the base session update runs. 

                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmModel"),
                                    LoggingHelper.FormattedMethodName("AlarmViewManager.SessionModifiedHandler"));

                // Release the old DataAccess: unregister the data ready message, 
                // release then unbind
                if (_dataAccess != null)
                {
                    _dataAccess.DataReady.Unregister(DataAccessDataReadyHandler);

                    // The release is enqueued, not awaited, so it can overlap the base session
                    // update below.
                    var releaseTask = _dataAccess.Release();
                    if (releaseTask != null)
                    {
                        releaseTask.Enqueue();
                    }
                    _dataAccess = null;
                }

                // The base update is wrapped in its own IterativeTask so that this iterator waits
                // for it to finish.
                var task =
                    new IterativeTask(TaskQueue,
                                      (t) => base.UpdateSessionTasks(session));

                if (task != null)
                {
                    yield return task;
                }
            }
        }
    }
}
