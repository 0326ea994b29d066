/*
 * Keeps a paged alarm display view filled with rows fetched through two data accesses. A refresh
 * copies the view's filter and records the page offset and size. For Alarm and Summary filters it
 * first reads primary keys through a key data access, then builds a detail filter limited to the
 * current page's keys; for other filters the detail filter just caps the row count at offset plus
 * page size. When the detail access reports data, a flag is set on a sequential queue, and a
 * polling timer then reads the page and binds it to the view. After every yield the code rechecks
 * _isValid, because a release or session change can happen while a task is pending.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;

using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// Ties one IDisplayView to a key data access and a detail data access, and keeps its paging
    /// and refresh state.
    /// </summary>
    internal class AlarmDisplayViewManager : AlarmViewManagerBase
    {
        public const string LoggingCategory = "AlarmDisplayViewManager";
        /// <summary>
        /// Poll period handed to the timer's Start call in the constructor.
        /// </summary>
        private int _pollPeriod = 100;
        /// <summary>
        /// Total record count, or -1 while unknown. GetAvailableRecords reports ready only when
        /// this is zero or more.
        /// </summary>
        private int _availableRecords = -1;
        private IDisplayView _displayView = null;
        private ITask _displayView_RefreshTask = null;
        private IDataAccess _keyDataAccess = null;
        private ITask _keyDataAccess_RefreshTask = null;
        private IDataAccess _detailDataAccess = null;
        private ITask _detailDataAccess_RefreshTask = null;
        /// <summary>
        /// True when the detail filter holds only the current page's keys, so the whole detail
        /// table is the page. False when the detail filter caps rows at offset plus count, so the
        /// page has to be cut out with GetPartOfTable.
        /// </summary>
        private bool _detailViewIsPaginated = false;
        /// <summary>
        /// Copied from the display view on each refresh, raised to zero if negative, and moved back
        /// by CapOffset when it runs past the record count.
        /// </summary>
        private int _rowOffset = 0;
        /// <summary>
        /// Copied from the display view on each refresh and kept at least 1, because CapOffset
        /// divides by it.
        /// </summary>
        private int _rowCount = 0;
        /// <summary>
        /// Set by a task on _dataUpdateQueue when detail data is ready, and cleared only after a
        /// successful bind. It stays set when binding stops early, so the timer retries on its next
        /// tick.
        /// </summary>
        private bool _newData = false;
        private TimerTask _checkForNewDataTask = null;
        private ITaskQueue _dataUpdateQueue = null;
        /// <summary>
        /// Starts as (FilterType)(-1). RefreshTasks compares it with the view filter's type and
        /// releases both data accesses when they differ.
        /// </summary>
        private FilterType _lastFilterType = (FilterType)(-1);
        private string _lastClusterNames = string.Empty;
        /// <summary>
        /// True when the next refresh of a static-pagination filter must ask for primary keys. It
        /// is cleared when keys are requested and set again by OnDisplayViewFilterModified.
        /// </summary>
        private bool _requestKeys = true;
        /// <summary>
        /// Lets the timer queue only one bind task at a time. It is set before enqueueing and
        /// cleared when that task completes.
        /// </summary>
        private bool _updateRequested = false;

        public AlarmDisplayViewManager(IUserConnectionSession session, ITaskQueue taskQueue, IAlarmModel model)
        : base(session, taskQueue, model)
        {
            //  The DataUpdateQueue does sequential transactions.
            _dataUpdateQueue = new SequentialCompletionTaskQueue(TaskQueue, "dataUpdateQueue");

            //  A timer to check for new data and update the display. Doesn't (maybe shouldn't) execute
            //  the callback again until the callback is complete.
            _checkForNewDataTask = new TimerTask(TaskQueue, delegate(Task t)
            {
                //  If we're valid and we have new data (and an update isn't already requested)...
                if (_isValid == true && _newData == true && _updateRequested == false)
                {
                    // Queued on the sequential data-update queue, so binding is ordered with the
                    // tasks from SignalDataAvailable that set _newData.
                    var task = new IterativeTask(_dataUpdateQueue, bt => this.BindDetailViewTasks(bt));
                    if (task != null)
                    {
                        _updateRequested = true;
                        task.Completed.Register(TaskQueue, delegate(ITask p)
                        {
                            _updateRequested = false;
                        });
                        task.Enqueue();
                    }
                }
            });
            // The timer starts as soon as the object is built, before any view is bound; its
            // callback does nothing until _newData is set.
            _checkForNewDataTask.Start(_pollPeriod);
        }

        /// <summary>
        /// Returns null once the manager is no longer valid, so a second release does no work.
        /// </summary>
        public override ITask Release()
        {
            if (_isValid == false)
            {
                return null;
            }
            
            return new IterativeTask(TaskQueue, this.ReleaseTasks);
        }

        /// <summary>
        /// Stops the polling timer before clearing the data accesses so that no bind starts while
        /// they are being released. Base release runs last, and its task is awaited if it returns
        /// one.
        /// </summary>
        private IEnumerator<ITask> ReleaseTasks(IterativeTask task)
        {
            if (_isValid == true)
            {
                if (_checkForNewDataTask != null)
                {
                    _checkForNewDataTask.Stop();
                    _checkForNewDataTask.Dispose();
                    _checkForNewDataTask = null;
                }

                this.ClearDataAccess();

                ITask btask = base.Release();
                if (btask != null)
                {
                    yield return btask;
                }
            }
        }

        /// <summary>
        /// Unregisters the data-ready handler before releasing, so the released access no longer
        /// calls back here. The release task is enqueued but not awaited, and the field is cleared
        /// at once.
        /// </summary>
        private void ReleaseKeyDataAccess()
        {
            if (_keyDataAccess != null)
            {
                _keyDataAccess.DataReady.Unregister(this.KeyDataAccessDataReadyHandler);

                ITask releaseDataAccessTask = _keyDataAccess.Release();
                if (releaseDataAccessTask != null)
                {
                    releaseDataAccessTask.Enqueue();
                }
                _keyDataAccess = null;
            }
        }

        /// <summary>
        /// Mirrors ReleaseKeyDataAccess for the detail access and its
        /// DetailDataAccessDataReadyHandler.
        /// </summary>
        private void ReleaseDetailDataAccess()
        {
            if (_detailDataAccess != null)
            {
                _detailDataAccess.DataReady.Unregister(this.DetailDataAccessDataReadyHandler);

                ITask releaseDataAccessTask = _detailDataAccess.Release();
                if (releaseDataAccessTask != null)
                {
                    releaseDataAccessTask.Enqueue();
                }
                _detailDataAccess = null;
            }
        }

        /// <summary>
        /// Waits for the base session update, then drops both data accesses and binds an empty row
        /// list to the view until the next refresh. If _displayView is null, BindView does nothing,
        /// because the type check fails.
        /// </summary>
        protected override IEnumerator<ITask> UpdateSessionTasks(IUserConnectionSession session)
        {
            IterativeTask task = new IterativeTask(TaskQueue, (t) => base.UpdateSessionTasks(session));
            if (task != null)
            {
                yield return task;
            }
            
            this.ClearDataAccess();

            this.BindView(_displayView, null, DataReadyType.KeysAndValues);
        }

        /// <summary>
        /// Example: before any count arrives this returns -1 with ready false. After a count of 250
        /// it returns 250 with ready true, as long as the manager is still valid.
        /// </summary>
        public override int GetAvailableRecords(out bool ready)
        {
            ready = (_isValid == true && _availableRecords >= 0);

            return _availableRecords;
        }

        /// <summary>
        /// Only Alarm and Summary filters go through the key data access; all other types build the
        /// detail filter directly.
        /// </summary>
        static private bool StaticPagination(FilterType type)
        {
            return (FilterType.Alarm == type || FilterType.Summary == type);
        }

        /// <summary>
        /// Creates the key data access on first use or pushes the new filter into the existing one,
        /// then starts a refresh. Results arrive later through KeyDataAccessDataReadyHandler.
        /// </summary>
        private IEnumerator<ITask> CreateOrUpdateKeyDataAccessTasks(IterativeTask parentTask,
            IAlarmFilter keyFilter)
        {
            if (_keyDataAccess == null)
            {
                // The session is captured before the await so that a session swapped in during
                // creation can be detected afterwards.
                IUserConnectionSession connectionAtStart = this.Session;
                var createDataAccessTask = connectionAtStart.CreateDataAccess(keyFilter);
                if (createDataAccessTask != null)
                {
                    yield return createDataAccessTask;

                    // If the manager was released or the session changed while the access was
                    // being created, the new access is released instead of being stored, and the
                    // method stops.
                    if (_isValid == false || connectionAtStart != this.Session)
                    {
                        //  Release any data access that may have been created before we finish.
                        IDataAccess dataAccess = createDataAccessTask.Prop1;
                        if (dataAccess != null)
                        {
                            var releaseTask = dataAccess.Release();
                            if (releaseTask != null)
                            {
                                releaseTask.Enqueue();
                            }
                        }
                        yield break;
                    }
                    else
                    {
                        _keyDataAccess = createDataAccessTask.Prop1;
                    }
                }

                if (_keyDataAccess != null)
                {
                    //  register for new data actions
                    _keyDataAccess.DataReady.Register(TaskQueue, this.KeyDataAccessDataReadyHandler);
                }
                else
                {
                    // Reached when creation returned no task or no access; the check after the
                    // if/else then logs again and signals no data.
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, AlarmModel.LoggingCategory),
                        FormatHelper.Create(" this={0:X8}", GetHashCode()),
                        FormatHelper.Create(" Failed to create key view."));
                }
            }
            else
            {
                //  since the data set already exists update the filter
                var setFilterTask = _keyDataAccess.SetFilter(keyFilter);
                if (setFilterTask != null)
                {
                    yield return setFilterTask;

                    if (_isValid == false)
                    {
                        yield break;
                    }
                }
            }

            if (_keyDataAccess != null)
            {
                //  Continue to the refresh data access task ...
                if (_keyDataAccess_RefreshTask != null)
                {
                    // Only one key refresh is kept in flight; starting a new one cancels the older
                    // one.
                    _keyDataAccess_RefreshTask.Cancel();
                    _keyDataAccess_RefreshTask = null;
                }
                var refreshTask = _keyDataAccess.Refresh();
                if (refreshTask != null)
                {
                    // Clears the field only if it still holds this task, so an older refresh
                    // finishing late does not clear a newer one.
                    TaskCallbackMethod<ITask> onCompleteCallback = delegate(ITask t)
                    {
                        if (t == _keyDataAccess_RefreshTask)
                        {
                            _keyDataAccess_RefreshTask = null;
                        }
                    };
                    refreshTask.Completed.Register(TaskQueue, onCompleteCallback);
                    _keyDataAccess_RefreshTask = refreshTask;
                    yield return refreshTask;
                }
            }
            else
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, AlarmModel.LoggingCategory),
                    FormatHelper.Create(" this={0:X8}", GetHashCode()),
                    FormatHelper.Create(" Failed to create key view."));
                // Signalling None binds an empty row list to the view at once.
                this.SignalDataAvailable(DataReadyType.None);
            }
        }

        /// <summary>
        /// On any ready type other than None, enqueues two separate tasks on TaskQueue: one
        /// rebuilds the detail view from the keys, the other refreshes _availableRecords. Neither
        /// is awaited here. A null or None event clears the view instead.
        /// </summary>
        private void KeyDataAccessDataReadyHandler(IDataReadyEventArgs args)
        {
            if (_isValid == false)
            {
                return;
            }

            if (args != null && args.ReadyType != DataReadyType.None)
            {
                IterativeTask detailUpdateTask = new IterativeTask(TaskQueue, CreateOrUpdateDetailDataAccessTasks);
                if(detailUpdateTask != null)
                {
                    detailUpdateTask.Enqueue();
                }

                IterativeTask updateBufferCountTask = new IterativeTask(TaskQueue, t => this.UpdateAvailableRecordsFromKeyDataAccess());
                if(updateBufferCountTask != null)
                {
                    updateBufferCountTask.Enqueue();
                }
            }
            else
            {
                this.SignalDataAvailable(DataReadyType.None);
            }
        }

        /// <summary>
        /// Stores the key access's total record count. If the manager is invalid or the key access
        /// is gone, the count goes back to -1 (unknown).
        /// </summary>
        private IEnumerator<ITask> UpdateAvailableRecordsFromKeyDataAccess()
        {
            if (_isValid == true && _keyDataAccess != null)
            {
                var getAvailableRecordCountTask = _keyDataAccess.GetAvailableRecords();
                if(getAvailableRecordCountTask != null)
                {
                    yield return getAvailableRecordCountTask;

                    //  With every key data ready count events we get the total available record count.
                    _availableRecords = getAvailableRecordCountTask.Prop1;
                }
            }
            else
            {
                //  Since we've released our key data access set the buffer count to (unknown)
                _availableRecords = -1;
            }
        }

        /// <summary>
        /// Returns a copy of the display view's filter in parentTask.Prop1, adjusted for the
        /// current page. If a page of keys can be read, the filter is limited to those keys;
        /// otherwise it is capped at offset plus count rows.
        /// </summary>
        private IEnumerator<ITask> BuildDetailFilterFromKeyDataAccessTasks(IterativeTask<IAlarmFilter> parentTask)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create((int)BasicLoggingHelper.LoggingCategory.ClientModelAlarmSummary,
                TraceEventType.Information, AlarmModel.LoggingCategory),
                LoggingHelper.FormattedMethodName("AlarmDisplayViewManager.BuildDetailFilterFromKeyDataAccessTasks"),
                FormatHelper.Create(" this={0:X8}", GetHashCode()));
            if (_isValid == false)
            {
                yield break;
            }

            var getFilterTask = _displayView.Filter.Copy(TaskQueue);
            if(getFilterTask != null)
            {
                yield return getFilterTask;

                if (_isValid == false)
                {
                    yield break;
                }
                // The copy is changed below, not the view's own filter.
                parentTask.Prop1 = getFilterTask.Prop1;
            }

            IEnumerable<DataRow> keys = null;

            if (_keyDataAccess != null)
            {

                var getRecordCountTask = _keyDataAccess.GetAvailableRecords();
                if(getRecordCountTask != null)
                {
                    yield return getRecordCountTask;

                    if (_isValid == true && _keyDataAccess != null)
                    {
                        // A negative count means the key access is not ready. The keys stay null
                        // and the filter falls back to the row-cap branch below.
                        if (getRecordCountTask.Prop1 < 0)
                        {
                            LoggingHelper.WriteLog(LoggingConstraint.Create((int)BasicLoggingHelper.LoggingCategory.ClientModelAlarmSummary,
                                TraceEventType.Information, AlarmModel.LoggingCategory),
                                LoggingHelper.FormattedMethodName("AlarmDisplayViewManager.BuildDetailFilterFromKeyDataAccessTasks"),
                                FormatHelper.Create(" this={0:X8} _keyDataAccess={1:X8} getRecordCountTask.Prop2 != AlarmViewState.Ready", GetHashCode(), _keyDataAccess != null ? _keyDataAccess.GetHashCode() : 0));
                        }
                        else
                        {
                            // The offset is pulled back before the key page is read so it does not
                            // start past the end. Example: 45 keys, page size 20, offset 60 gives
                            // offset 40.
                            this.CapOffset(getRecordCountTask.Prop1);
                            
                            //  now get the data
                            var getPartTask = _keyDataAccess.GetPartOfTable(_rowOffset, _rowCount);
                            if(getPartTask != null)
                            {
                                yield return getPartTask;

                                if (_isValid == true && getPartTask.Prop1 != null)
                                {
                                    keys = getPartTask.Prop1.AsEnumerable();
                                }
                            }
                        }
                    }
                }
            }

            ITask updateTask = null;

            // Example: offset 40, count 20. The filter holds the 20 keys from rows 40 to 59 and a
            // row cap of 20, so the detail table itself is the page.
            if (keys != null && parentTask.Prop1 != null)
            {
                var args = FilterModifiedEventArgs.CreateBuilder(parentTask.Prop1)
                .MaxRowsCheckDefault(_rowCount)
                .KeysCheckDefault(keys)
                .Args;

                updateTask = parentTask.Prop1.UpdateProperties(args);
                _detailViewIsPaginated = true;

            }
            else
            {
                // Example: offset 40, count 20 gives a cap of 60 rows. BindDetailViewTasks then
                // takes rows 40 to 59 from that table.
                updateTask = parentTask.Prop1.SetMaxRows(_rowOffset + _rowCount);
                _detailViewIsPaginated = false;
            }

            if (updateTask != null)
            {
                yield return updateTask;
            }
        }

        /// <summary>
        /// Builds the detail filter, then creates the detail data access or sets the filter on the
        /// existing one, and starts a refresh. Finished data arrives through
        /// DetailDataAccessDataReadyHandler.
        /// </summary>
        private IEnumerator<ITask> CreateOrUpdateDetailDataAccessTasks(IterativeTask parentTask)
        {
            if (_isValid == false)
            {
                yield break;
            }

            //  Build the detail filter from the key data
            var buildFilterTask = new IterativeTask<IAlarmFilter>(TaskQueue, this.BuildDetailFilterFromKeyDataAccessTasks);
            if (buildFilterTask != null)
            {
                yield return buildFilterTask;

                if (_isValid == false)
                {
                    yield break;
                }
            }

            IAlarmFilter detailFilter = buildFilterTask.Prop1;
            if (detailFilter == null)
            {
                // No filter means nothing to query; the detail access and the view are left as
                // they are.
                yield break;
            }

            if (_detailDataAccess == null)
            {
                // Same session-change guard as in the key access creation.
                IUserConnectionSession connectionAtStart = this.Session;
                var createDataAccessTask = connectionAtStart.CreateDataAccess(detailFilter);
                if (createDataAccessTask != null)
                {
                    yield return createDataAccessTask;
                    
                    if (_isValid == false || connectionAtStart != this.Session)
                    {
                        //  Release any data access that may have been created before we finish.
                        IDataAccess dataAccess = createDataAccessTask.Prop1;
                        if (dataAccess != null)
                        {
                            var releaseTask = dataAccess.Release();
                            if (releaseTask != null)
                            {
                                releaseTask.Enqueue();
                            }
                        }
                        yield break;
                    }
                    else
                    {
                        // The data-ready handler is registered only when the access is new. An
                        // existing access keeps the registration it already has.
                        _detailDataAccess = createDataAccessTask.Prop1;
                        
                        if (_detailDataAccess != null)
                        {
                            //  register for new data actions
                            _detailDataAccess.DataReady.Register(TaskQueue, this.DetailDataAccessDataReadyHandler);
                        }
                    }
                }
            }
            else
            {
                //  since the data set already exists update the filter
                var setFilterTask = _detailDataAccess.SetFilter(detailFilter);
                if(setFilterTask != null)
                {
                    yield return setFilterTask;

                    if (_isValid == false)
                    {
                        yield break;
                    }
                }
            }

            if (_detailDataAccess != null)
            {
                //  Continue to the refresh data access task ...
                if (_detailDataAccess_RefreshTask != null)
                {
                    // Replaces any detail refresh still in flight, as the key path does.
                    _detailDataAccess_RefreshTask.Cancel();
                    _detailDataAccess_RefreshTask = null;
                }
                var refreshTask = _detailDataAccess.Refresh();
                if (refreshTask != null)
                {
                    TaskCallbackMethod<ITask> onCompleteCallback = delegate(ITask t)
                    {
                        if (t == _detailDataAccess_RefreshTask)
                        {
                            _detailDataAccess_RefreshTask = null;
                        }
                    };
                    refreshTask.Completed.Register(TaskQueue, onCompleteCallback);
                    _detailDataAccess_RefreshTask = refreshTask;
                    yield return refreshTask;
                }
            }
            else
            {
                // Without a detail access the view is bound empty with None.
                this.SignalDataAvailable(DataReadyType.None);
            }
        }

        /// <summary>
        /// Forwards the ready type: None binds an empty view at once, and any other type marks new
        /// data for the polling timer.
        /// </summary>
        private void DetailDataAccessDataReadyHandler(IDataReadyEventArgs args)
        {
            if (_isValid == false)
            {
                return;
            }

            this.SignalDataAvailable(args.ReadyType);
        }

        /// <summary>
        /// Acts only after keys were requested (_requestKeys false) for a static-pagination filter.
        /// It unregisters itself and sets _requestKeys, so the next refresh asks for keys again
        /// instead of reusing the old key set.
        /// </summary>
        private void OnDisplayViewFilterModified(FilterModifiedEventArgs args)
        {
            if (_isValid == false || _requestKeys || !StaticPagination(args.Sender.Type))
            {
                return;
            }
            args.Sender.FilterModified.Unregister(this.OnDisplayViewFilterModified);
            
            _requestKeys = true;
        }

        /// <summary>
        /// Handles a view refresh. It records the view and its paging, resets the data accesses
        /// when the filter type or cluster list changes, then runs the key path or the direct
        /// detail path. The success result is set only at the end; any early exit leaves task.Prop1
        /// unset.
        /// </summary>
        protected override IEnumerator<ITask> RefreshTasks(IterativeTask<RefreshCompletedArgs> task,
            IAlarmView alarmView)
        {
            if (_isValid == false || !(alarmView is IBindableView))
            {
                yield break;
            }

            //  Cancel any pending refresh
            CancelPendingRefreshTasks();

            //  Set the new data
            _displayView_RefreshTask = task;
            // Clears the field only when the completed task is still the current one.
            _displayView_RefreshTask.Completed.Register(TaskQueue, callback =>
                {
                    if (callback == _displayView_RefreshTask)
                        _displayView_RefreshTask = null;
                });
            _displayView = alarmView as IDisplayView;

            //  Sanity check the filter to see if we need keys.
            if (alarmView.Filter.Type != _lastFilterType || alarmView.Filter.ClusterNamesAsString != _lastClusterNames)
            {
                ReleaseKeyDataAccess();
                ReleaseDetailDataAccess();

                //  Remember the current filter
                _lastFilterType = alarmView.Filter.Type;
                _lastClusterNames = alarmView.Filter.ClusterNamesAsString;
            }

            var filterTask = alarmView.Filter.Copy(TaskQueue);
            // keyFilter is this copy, so changing its field names below does not change the view's
            // filter.
            yield return filterTask;

            if (_isValid == false)
            {
                yield break;
            }

            IAlarmFilter keyFilter = filterTask.Prop1;

            // A page size below 1 is raised to 1 and written back to the view, so the view and
            // this manager agree.
            _rowCount = _displayView.RowCount;
            if (_rowCount < 1)
            {
                _rowCount = 1;
                _displayView.RowCount = _rowCount;
            }

            // A negative offset is raised to 0 and written back to the view.
            _rowOffset = _displayView.RowOffset;
            if (_rowOffset < 0)
            {
                _rowOffset = 0;
                _displayView.RowOffset = _rowOffset;
            }

            FilterType filterType = alarmView.Filter.Type;
            // Keys are requested only on the first refresh after _requestKeys is set. Later
            // refreshes of the same static filter take the else branch and rebuild the detail
            // filter from the existing key access at the new offset.
            if (_requestKeys && StaticPagination(filterType))
            {
                _requestKeys = false;
                // Registered so that a later change to the view's filter sets _requestKeys again
                // through OnDisplayViewFilterModified.
                _displayView.Filter.FilterModified.Register(TaskQueue, this.OnDisplayViewFilterModified);

                //  Request the keys from the client
                string primaryKeys = string.Join(",", AlarmFilterConstants.PrimaryKeysByType[filterType]);
                // If the type has no primary keys, no key access is created and this refresh
                // changes no data.
                if(!string.IsNullOrEmpty(primaryKeys))
                {
                    var args = FilterModifiedEventArgs.CreateBuilder(keyFilter)
                        .FieldNames(primaryKeys)
                        .Args;
                    
                    ITask keyUpdateTask = keyFilter.UpdateProperties(args);
                    yield return keyUpdateTask;

                    if (_isValid == false)
                    {
                        yield break;
                    }

                    //  The key data ready callback takes care of the detail view.
                    IterativeTask updateKeyDataTask = new IterativeTask(TaskQueue, t => this.CreateOrUpdateKeyDataAccessTasks(t, keyFilter));
                    if (updateKeyDataTask != null)
                    {
                        yield return updateKeyDataTask;

                        if (_isValid == false)
                        {
                            yield break;
                        }
                    }
                }
            }
            else
            {
                // Used for non-static filter types, and for static ones whose keys were already
                // requested.
                IterativeTask updateDetailDataTask = new IterativeTask(TaskQueue, t => this.CreateOrUpdateDetailDataAccessTasks(t));
                if (updateDetailDataTask != null)
                {
                    yield return updateDetailDataTask;

                    if (_isValid == false)
                    {
                        yield break;
                    }
                }
            }

            task.Prop1 = new RefreshCompletedArgs(this, true);
        }

        /// <summary>
        /// Run by the timer on the data-update queue. Every early exit leaves _newData set, so the
        /// bind is tried again on the next tick.
        /// </summary>
        private IEnumerator<ITask> BindDetailViewTasks(IterativeTask task)
        {
            if (_isValid == true && _newData == true)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create((int)BasicLoggingHelper.LoggingCategory.ClientModelAlarmSummary,
                    TraceEventType.Information, AlarmModel.LoggingCategory),
                    LoggingHelper.FormattedMethodName("AlarmDisplayViewManager.BindDetailViewTasks"),
                    FormatHelper.Create(" this={0:X8}", GetHashCode()));
                
                DataTable detailData = null;
                if (_detailDataAccess != null)
                {
                    // A detail access that is not Ready is skipped until a later tick.
                    if(_detailDataAccess.State != AlarmViewState.Ready)
	                {
	                    LoggingHelper.WriteLog(LoggingConstraint.Create((int)BasicLoggingHelper.LoggingCategory.ClientModelAlarmSummary,
	                        TraceEventType.Information, AlarmModel.LoggingCategory),
	                        LoggingHelper.FormattedMethodName("AlarmDisplayViewManager.BindDetailViewTasks"),
	                        FormatHelper.Create(" this={0:X8} _detailDataAccess.State != AlarmViewState.Ready", GetHashCode()));
                        
	                    yield break;
	                }
                    
	                ITask<DataTable> getDetailDataTask = null;
	                if (_detailViewIsPaginated)
	                {
	                    // A paginated detail table already holds just the page, so it is read
	                    // whole.
	                    getDetailDataTask = _detailDataAccess.GetTable();
	                }
                    else
                    {
                        var getRecordCountTask = _detailDataAccess.GetAvailableRecords();
                        if(getRecordCountTask != null)
                        {
                            yield return getRecordCountTask;

                            if (_isValid == false)
                            {
                                yield break;
                            }

                            // A negative count means the detail access is not ready yet.
                            if (getRecordCountTask.Prop1 < 0)
                            {
                                LoggingHelper.WriteLog(LoggingConstraint.Create((int)BasicLoggingHelper.LoggingCategory.ClientModelAlarmSummary,
                                    TraceEventType.Information, AlarmModel.LoggingCategory),
                                    LoggingHelper.FormattedMethodName("AlarmDisplayViewManager.BindDetailViewTasks"),
                                    FormatHelper.Create(" this={0:X8} _detailDataAccess={1:X8} getRecordCountTask.Prop2 != AlarmViewState.Ready", GetHashCode(), _detailDataAccess != null ? _detailDataAccess.GetHashCode(): 0));
                                yield break;
                            }
                            _availableRecords = getRecordCountTask.Prop1;
                            // The offset is capped against the detail count before the page is
                            // read.
                            this.CapOffset(getRecordCountTask.Prop1);
                        }
                        
                        LoggingHelper.WriteLog(LoggingConstraint.Create((int)BasicLoggingHelper.LoggingCategory.ClientModelAlarmSummary,
                            TraceEventType.Information, AlarmModel.LoggingCategory),
                            LoggingHelper.FormattedMethodName("AlarmDisplayViewManager.BindDetailViewTasks"),
                            FormatHelper.Create(" this={0:X8} _detailDataAccess={1:X8}", GetHashCode(), _detailDataAccess != null ? _detailDataAccess.GetHashCode(): 0),
                            FormatHelper.Create(" _availableRecords={0}", _availableRecords));

                        if (_detailDataAccess != null)
                        {
                            getDetailDataTask = _detailDataAccess.GetPartOfTable(_rowOffset, _rowCount);
                        }
                    }
                    
                    
                    if (getDetailDataTask != null)
                    {
                        yield return getDetailDataTask;
                        if (_isValid == false)
                        {
                            yield break;
                        }
                        detailData = getDetailDataTask.Prop1;
                    }
                }

                // With no detail access the rows are null, and the view is bound empty with
                // KeysAndValues.
                IList rows = detailData == null ? null : detailData.AsEnumerable().ToList();
                
                this.BindView(_displayView, rows, DataReadyType.KeysAndValues);
                _newData = false;
            }
        }

        /// <summary>
        /// Binds only views that implement IBindableView; a null or other view is ignored.
        /// </summary>
        private void BindView(IAlarmView alarmView, IList rows, DataReadyType ready)
        {
            if (alarmView is IBindableView)
            {
                IBindableView bv = (IBindableView)alarmView;
                bv.Bind(rows, ready, true);
            }
        }

        /// <summary>
        /// If the offset is at or past maxCount, moves it to the start of the last full page and
        /// writes it back to the view. Example: maxCount 45, page 20 gives (44 / 20) * 20 = 40.
        /// With maxCount 0 and page 1, (-1 / 1) * 1 = -1, which the check below raises to 0.
        /// </summary>
        private void CapOffset(int maxCount)
        {
            if (_rowOffset >= maxCount)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create((int)BasicLoggingHelper.LoggingCategory.ClientModelAlarmSummary,
                        TraceEventType.Information, AlarmModel.LoggingCategory),
                    LoggingHelper.FormattedMethodName("AlarmDisplayViewManager.CapOffset"),
                    FormatHelper.Create(" this={0:X8}", GetHashCode()),
                    FormatHelper.Create(" AlarmDisplayViewManager.CapOffset - was {0} but maxCount is {1}", _rowOffset, maxCount));
                
                _rowOffset = ((maxCount - 1) / _rowCount) * _rowCount;
                if (_rowOffset < 0)
                {
                    _rowOffset = 0;
                }
                _displayView.RowOffset = _rowOffset;
                LoggingHelper.WriteLog(LoggingConstraint.Create((int)BasicLoggingHelper.LoggingCategory.ClientModelAlarmSummary,
                        TraceEventType.Information, AlarmModel.LoggingCategory),
                    LoggingHelper.FormattedMethodName("AlarmDisplayViewManager.CapOffset"),
                    FormatHelper.Create(" this={0:X8}", GetHashCode()),
                    FormatHelper.Create(" AlarmDisplayViewManager.CapOffset - capped to {0}", _rowOffset));
            }
        }

        /// <summary>
        /// Drops both data accesses, which also sets _requestKeys again if keys had been requested,
        /// then refreshes the current view so everything is rebuilt under the new configuration.
        /// </summary>
        protected override void SessionConfigurationChangedHandler(ConfigurationChangedEventArgs args)
        {
            if (_isValid == false)
            {
                return;
            }
            this.ClearDataAccess();
            if (_displayView != null)
            {
                ITask refreshTask = this.Refresh(_displayView);
                if (refreshTask != null)
                {
                    refreshTask.Enqueue();
                }
            }
        }

        /// <summary>
        /// Cancels the key, detail and view refreshes and clears each field, so their completion
        /// callbacks no longer match.
        /// </summary>
        private void CancelPendingRefreshTasks()
        {
            if (_keyDataAccess_RefreshTask != null)
            {
                _keyDataAccess_RefreshTask.Cancel();
                _keyDataAccess_RefreshTask = null;
            }
            if (_detailDataAccess_RefreshTask != null)
            {
                _detailDataAccess_RefreshTask.Cancel();
                _detailDataAccess_RefreshTask = null;
            }
            if (_displayView_RefreshTask != null)
            {
                _displayView_RefreshTask.Cancel();
                _displayView_RefreshTask = null;
            }
        }

        private void ClearDataAccess()
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create((int)BasicLoggingHelper.LoggingCategory.ClientModelAlarmSummary,
                        TraceEventType.Information, AlarmModel.LoggingCategory),
                    LoggingHelper.FormattedMethodName("AlarmDisplayViewManager.ClearDataAccess"));
            
            if (_displayView != null)
            {
                // Runs the handler so it unregisters itself from the view filter and sets
                // _requestKeys, so the next refresh asks for keys again. The handler does nothing
                // unless keys were requested for a static-pagination filter.
                this.OnDisplayViewFilterModified(new FilterModifiedEventArgs(_displayView.Filter));
            }

            // Pending refreshes are cancelled before the data accesses they belong to are
            // released.
            this.CancelPendingRefreshTasks();
            this.ReleaseKeyDataAccess();
            this.ReleaseDetailDataAccess();
        }

        /// <summary>
        /// A non-None signal only sets _newData through the sequential queue, which orders it with
        /// bind tasks on that queue; the timer does the actual bind. A None signal binds an empty
        /// view at once.
        /// </summary>
        private void SignalDataAvailable(DataReadyType ready)
        {
            if(ready != DataReadyType.None)
            {
                var signalTask = new Task(_dataUpdateQueue, delegate(Task t)
                {
                    _newData = true;
                });
                if(signalTask != null)
                signalTask.Enqueue();
            }
            else
            {
                this.BindView(_displayView, null, ready);
            }
        }
    }
}
