/*
 * Keeps an in-memory, time-sorted table of alarm event rows for one session and answers per-tag
 * time-range queries from it, loading missing history on demand. GetEvents runs GetEventsTasks on
 * a private sequential queue: it resolves the tag to a record number, widens the cached span
 * through UpdateCacheRange and RequestData, reads a per-cluster, per-record view and appends the
 * latest earlier record. A long-lived timeline data access feeds HandleNewRecordsInRange, which
 * re-requests changed spans for AddDataToCache to merge. A timer trims old rows, and after Release
 * each iterator stops at its next _isValid check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal class EventCache : BaseReleasable, IEventCache, IReleasable
    {
        #region Internal Classes

        /// <summary>
        /// Wraps a DataView over the shared cache table, sorted newest first by RECORDTIME and
        /// optionally narrowed to one RECNO and CLUSTER; the view follows later inserts and deletes
        /// in the table, and LastAccessed drives the least-recently-read eviction in GetCacheView.
        /// </summary>
        internal class CacheView
        {
            DataView _view;

            /// <summary>
            /// UTC time of creation or of the latest read of View; GetCacheView evicts the view
            /// with the smallest value.
            /// </summary>
            internal DateTime LastAccessed;

            internal CacheView( DataTable cacheTable )
            {
                // The descending sort puts index 0 at the newest row, which CleanupCache relies on
                // to treat positions at or beyond _maxCacheLength as the oldest rows.
                string sort = string.Format("{0} DESC", "RECORDTIME");

                _view = new DataView(cacheTable, "", sort, DataViewRowState.CurrentRows);

                LastAccessed = DateTime.UtcNow;
            }

            internal CacheView( string cluster, int recNo, DataTable cacheTable )
            {
                string sort = string.Format("{0} DESC", "RECORDTIME");
                // Single quotes in the cluster are doubled so the value stays one string literal
                // in the filter expression, and a null cluster matches the empty string. Example:
                // cluster O'K with recNo 7 gives RECNO=7 AND CLUSTER='O''K'.
                string filter = string.Format("{0}={1} AND {2}='{3}'", "RECNO", recNo, "CLUSTER", (cluster ?? string.Empty).Replace("'", "''"));

                _view = new DataView(cacheTable, filter, sort, DataViewRowState.CurrentRows);

                LastAccessed = DateTime.UtcNow;
            }

            internal DataView View
            {
                get
                {
                    LastAccessed = DateTime.UtcNow;

                    return _view;
                }
            }
        }

        #endregion


        #region Private Members

        /// <summary>
        /// Created by AddDataToCache from the schema of the first delivered rows and shared by
        /// every CacheView; null until data arrives and again after Release.
        /// </summary>
        DataTable _cacheTable;

        /// <summary>
        /// _cacheStartTime and _cacheEndTime bound the span already requested into the table; both
        /// start at construction time, so the first request reaching beyond that instant triggers a
        /// load, and UpdateCacheRange moves them outward only after the matching RequestData
        /// finishes.
        /// </summary>
        DateTime _cacheStartTime;
        DateTime _cacheEndTime;

        /// <summary>
        /// _oldestRecordAccessed holds the oldest RECORDTIME a request has asked for since the last
        /// cleanup pass, and _oldestRecordAccessTime when that marker was last reset; CleanupCache
        /// trims only when the marker is not older than the cutoff row and the access time is more
        /// than one cleanup period in the past.
        /// </summary>
        DateTime _oldestRecordAccessed;
        DateTime _oldestRecordAccessTime;

        /// <summary>
        /// Limits: the table is trimmed back to _maxCacheLength rows, each historical page asks for
        /// at most _maxRecordsPerRequest rows, and the cleanup period is in milliseconds.
        /// </summary>
        int _maxCacheLength = 100000;
        int _maxRecordsPerRequest = 50000;
        int _cacheCleanupPeriodMs = 120000;

        /// <summary>
        /// Queue built on TaskQueue; GetEvents iterations, the cleanup timer, live update handling
        /// and Release are all queued here rather than on TaskQueue itself.
        /// </summary>
        ITaskQueue _sequentialCompletionTaskQueue;

        /// <summary>
        /// Long-lived timeline data access created by the first UpdateCacheRange and reused
        /// afterwards with a wider filter; its DataReady feeds HandleNewRecordsInRange.
        /// </summary>
        IDataAccess _dataAccess;

        TimerTask _cacheCleanupTask;

        /// <summary>
        /// Views keyed by cluster, then record number; _cacheViewSize counts views across all inner
        /// dictionaries and is held near _maxCacheViewSize by GetCacheView.
        /// </summary>
        Dictionary<string, Dictionary<int, CacheView>> _cacheViewsByCluster;

        /// <summary>
        /// Unfiltered newest-first view over the whole table, created by CleanupCache on first need
        /// and used only to find and delete the oldest rows.
        /// </summary>
        CacheView _cacheView;

        int _cacheViewSize;
        int _maxCacheViewSize = 1000;

        #endregion

        #region Constructor

        public EventCache(IUserConnectionSession session, ITaskQueue taskQueue)
            : base( true )
        {
            Session = session;
            TaskQueue = taskQueue;

            // Appending this instance's hash code gives each cache its own queue name derived from
            // the parent queue's name.
            _sequentialCompletionTaskQueue = new SequentialCompletionTaskQueue(taskQueue, taskQueue.Name + "_SEQ" + GetHashCode());

            // Both cleanup markers start at construction time, so until a request asks for older
            // data the first cleanup compares against this instant.
            _oldestRecordAccessed = DateTime.UtcNow;
            _oldestRecordAccessTime = DateTime.UtcNow;

            _cacheStartTime = DateTime.UtcNow;
            _cacheEndTime = DateTime.UtcNow;

            _cacheViewsByCluster = new Dictionary<string, Dictionary<int, CacheView>>();

            // The timer posts CleanupCache to the sequential queue using the cleanup period, 120
            // 000 ms by default.
            _cacheCleanupTask = new TimerTask(_cacheCleanupPeriodMs, _cacheCleanupPeriodMs, _sequentialCompletionTaskQueue, CleanupCache);
            _cacheCleanupTask.Start(_cacheCleanupPeriodMs);
        }

        #endregion


        #region Properties

        internal IUserConnectionSession Session { get; set; }
        internal ITaskQueue TaskQueue { get; set; }

        #endregion


        #region IReleasable Implementation

        /// <summary>
        /// Returns a task that runs the private Release iterator on the sequential queue; once
        /// _isValid is false a call returns null instead.
        /// </summary>
        public override ITask Release()
        {
            if( !_isValid )
            {
                return null;
            }

            IterativeTask task = new IterativeTask(_sequentialCompletionTaskQueue, Release);

            return task;
        }

        #endregion


        #region IEventCache Implementation

        /// <summary>
        /// Builds, without queuing, a task whose Prop1 becomes the matching rows newest first, with
        /// the nearest earlier record appended at the end when no row sits exactly at start; null
        /// is returned after release, so callers must check before running it.
        /// </summary>
        public virtual ITask<IEnumerable<DataRow>> GetEvents(string cluster, string tag, DateTime start, DateTime end)
        {
            if (!_isValid)
            {
                return null;
            }

            IterativeTask<IEnumerable<DataRow>> task = new IterativeTask<IEnumerable<DataRow>>(_sequentialCompletionTaskQueue, (t) => GetEventsTasks(t, cluster, tag, start, end));

            // Don't Enqueue, but return as it
            return task;
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Timer callback that trims rows beyond _maxCacheLength only when no request since the
        /// last pass asked for data older than the cutoff row and the access clock is older than
        /// one period; otherwise it only refreshes the markers for the next pass.
        /// </summary>
        void CleanupCache(Task t)
        {
            if (!_isValid)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;

            if (_cacheTable != null)
            {
                if (_cacheTable.Rows.Count > _maxCacheLength)
                {
                    if (_cacheView == null)
                    {
                        _cacheView = new CacheView(_cacheTable);
                    }

                    // Index _maxCacheLength - 1 of the descending view is the oldest row that
                    // survives trimming; with the default of 100 000 it is the 100 000th newest
                    // row.
                    DataRowView oldestRow = _cacheView.View[_maxCacheLength - 1];

                    // Example: with 100 005 rows the cutoff is view row 99 999; if every request
                    // since the last pass started at or after its RECORDTIME and more than 120 000
                    // ms have passed since _oldestRecordAccessTime, rows 100 004 down to 100 000
                    // are deleted.
                    DateTime oldestTime = oldestRow.Row.Field<DateTime>("RECORDTIME");

                    // Cleanup if beginning of cache is older than cleanup period
                    DateTime cleanupTime = _oldestRecordAccessTime.AddMilliseconds(_cacheCleanupPeriodMs);

                    // To avoid frequent cleanups due to intense load, we will only cleanup if cache is older than max length for cleanupPeriod 
                    // This avoids purging of the cache due to a new viewer, because we are not accessing records older than max length
                    if (_oldestRecordAccessed >= oldestTime && cleanupTime < now)
                    {
                        // Delete rows beyond max length from cache table
                        _cacheTable.BeginLoadData();

                        // Deleting from the last index backwards keeps the lower indices valid,
                        // since each Delete only shifts positions after the removed row.
                        for (int i = _cacheView.View.Count - 1; i >= _maxCacheLength; i--)
                        {
                            _cacheView.View.Delete(i);
                        }

                        _cacheTable.EndLoadData();
                        // AcceptChanges commits the deletions, so rows marked Deleted leave the
                        // table instead of staying in it.
                        _cacheTable.AcceptChanges();

                        // Update the start time
                        _cacheStartTime = oldestTime;
                    }

                    // The marker is reset to the cutoff time whether or not trimming happened, so
                    // the next pass trims only if no request goes below this row in between.
                    _oldestRecordAccessed = oldestTime;
                }
                else
                {
                    // Under the limit the marker takes the RECORDTIME of the table's last row in
                    // storage order, not the view's sorted order.
                    DataRow oldestRow = _cacheTable.AsEnumerable().LastOrDefault();
                    if (oldestRow != null)
                    {
                        _oldestRecordAccessed = oldestRow.Field<DateTime>("RECORDTIME");
                    }
                }
            }
            else
            {
                // With no table yet the marker is simply the current time.
                _oldestRecordAccessed = now;
            }

            // Every pass ends by restarting the access clock; GetEventsTasks also restarts it when
            // it lowers the marker.
            _oldestRecordAccessTime = now;
        }


        /// <summary>
        /// Iterator behind GetEvents; each yield waits for a sub-task, and each resume re-checks
        /// _isValid because Release may have run meanwhile. If the tag lookup returns no task or a
        /// negative record number, parentTask.Prop1 is left unset. GetEvents never passes
        /// addPreviousRecord, so it is always true there.
        /// </summary>
        IEnumerator<ITask> GetEventsTasks(ITask<IEnumerable<DataRow>> parentTask, string cluster, string tag, DateTime start, DateTime end, bool addPreviousRecord = true)
        {
            Logger.Write(string.Format("EventCache::GetEventsTasks started(cluster= {0}, tag= {1}, start ={2}, end ={3})", cluster, tag, start, end), LogCategory.Business,
                TraceEventType.Verbose, "ConnectionManager");

            bool prioritizeCache = false;

            // Retrieve record number for given tag
            ITask<int> task = Session.GetRecordNumberByTag(tag, cluster);
            if (task != null)
            {
                yield return task;

                // Check if released
                if (_isValid && task.Prop1 >= 0)
                {
                    int recNo = task.Prop1;

                    // Prioritize request
                    if (_oldestRecordAccessed > start)
                    {
                        _oldestRecordAccessed = start;
                        _oldestRecordAccessTime = DateTime.UtcNow;        // To stall cache cleanup for next cleanup cycle
                        // Lowering the marker below the cutoff makes the next CleanupCache skip
                        // trimming, keeping the rows this request is about to read; the flag
                        // restarts the access clock again once the result is ready, so the delay
                        // counts from delivery.
                        prioritizeCache = true;
                    }

                    // If requested time is beyond cache time range, update the cache
                    if (start < _cacheStartTime || end > _cacheEndTime)
                    {
                        // UpdateCacheRange loads only the missing parts; example: a cache spanning
                        // 10:00 to 10:30 and a request for 09:50 to 10:40 loads 09:50 to 10:00 and
                        // 10:30 to 10:40.
                        IterativeTask task2 = new IterativeTask(TaskQueue, (t) => UpdateCacheRange(start, end));

                        yield return task2;

                        // Check if released
                        if (!_isValid)
                        {
                            yield break;
                        }
                    }

                    // Get the cache view for the tag
                    CacheView cacheView = GetCacheView(cluster, recNo);

                    // Find if any new records are loaded since start
                    List<DataRow> recordsList = new List<DataRow>();
                    // GetCacheView returns null only while no data has reached the table, and then
                    // the in-range list stays empty.
                    if (cacheView != null)
                    {
                        // The view is newest first, so recordsList keeps that order with both
                        // bounds inclusive, and recordsList.Last() is the oldest row in range.
                        recordsList = cacheView.View.Cast<DataRowView>().Where(rowView => rowView.Row.Field<DateTime>("RECORDTIME") >= start &&
                                                            rowView.Row.Field<DateTime>("RECORDTIME") <= end).Select(rowView => rowView.Row).ToList();
                    }

                    // Add a previous record to every subscription request
                    if (addPreviousRecord)
                    {
                        // Find the first record on or after start
                        DataRow firstRow = (recordsList.Any()) ? recordsList.Last() : null;
                        // An earlier record is added only when the range is empty or its oldest
                        // row is later than start; a row exactly at start needs none.
                        if (firstRow == null || firstRow.Field<DateTime>("RECORDTIME") != start)
                        {
                            // Find previous record
                            DataRow previousRow = null;
                            if (cacheView != null)
                            {
                                List<DataRow> previousRowList = cacheView.View.Cast<DataRowView>().Where(rowView => rowView.Row.Field<DateTime>("RECORDTIME") < start)
                                                                                                   .Select(rowView => rowView.Row).ToList();
                                // The earlier rows are also newest first, so FirstOrDefault gives
                                // the latest record strictly before start.
                                previousRow = previousRowList.FirstOrDefault();
                            }

                            // Get previous record if not found in cache
                            if (previousRow == null)
                            {
                                // When the cache holds nothing earlier, one record is fetched from
                                // the source, or GetPreviousRecordTasks supplies a placeholder at
                                // the epoch.
                                IterativeTask<DataRow> task3 = new IterativeTask<DataRow>(TaskQueue, (t) => GetPreviousRecordTasks(t, cluster, recNo, start));

                                yield return task3;

                                // Check if released
                                if (!_isValid)
                                {
                                    yield break;
                                }

                                previousRow = task3.Prop1;
                            }

                            if (previousRow != null)
                            {
                                // Appending at the end keeps the list newest first, since this row
                                // is older than every row in range.
                                recordsList.Add(previousRow);
                            }
                        }
                    }

                    DataTable recordsTable = null;
                    // A result table is built when there is a view or at least one row; its schema
                    // comes from the cache table, else from the first row's table, and ImportRow
                    // copies each row so the result does not share rows with the cache.
                    if (cacheView != null || recordsList.Any())
                    {
                        if (_cacheTable != null)
                        {
                            recordsTable = _cacheTable.Clone();
                        }
                        
                        if (recordsTable == null && recordsList.Any() )
                        {
                            recordsTable = recordsList.First().Table.Clone();
                        }

                        if (recordsList.Any())
                        {
                            foreach (DataRow row in recordsList)
                            {
                                recordsTable.ImportRow(row);
                            }
                        }
                    }
                    else
                    {
                        // No cache found, create an empty table
                        recordsTable = CreateEmptyTable();
                    }

                    // parentTask.Prop1 is the caller's result; it enumerates the copied table, not
                    // the cache.
                    parentTask.Prop1 = recordsTable.AsEnumerable();

                    // Update record access time
                    if (prioritizeCache)
                    {
                        _oldestRecordAccessTime = DateTime.UtcNow;
                    }

                    Logger.Write(string.Format("EventCache::GetEventsTasks (cluster= {0}, tag= {1}, start ={2}, end ={3}) => samples found ={4}", cluster, tag, start, end, recordsTable == null ? 0 : recordsTable.Rows.Count),
                        LogCategory.Business, TraceEventType.Verbose, "ConnectionManager");
                }
            }
        }


        // Note : This method should be sequential. Parallel requests can ruin cache data. No worry about user cancellations. 
        IEnumerator<ITask> UpdateCacheRange(DateTime start, DateTime end)
        {
            // Builds a time filter covering the union of the current cache span and the requested
            // one, points the live timeline data access at it, then fetches history only for the
            // parts outside the old span.
            string rowFilter = string.Empty;

            // Example: a cache spanning 10:00 to 10:30 and a request for 09:50 to 10:20 give
            // bounds 09:50 and 10:30, so the live feed keeps covering the whole cached span.
            AddConstraint(ref rowFilter, TimeFilter(true, _cacheStartTime < start ? _cacheStartTime : start ));
            AddConstraint(ref rowFilter, TimeFilter(false, _cacheEndTime > end ? _cacheEndTime : end ));

            ConfigFilter filter = new ConfigFilter(TaskQueue);
            // Timeline-type filter over those bounds with eight fields; RECEIPTTIME is among them
            // because HandleNewRecordsInRange compares it.
            FilterModifiedEventArgs args = FilterModifiedEventArgs.CreateBuilder(filter).TypeCheckDefault(FilterType.Timeline).
                RowFiltersCheckDefault(rowFilter).FieldNamesCheckDefault("RECORDTIME,SEQNO,COMMENTNO,MESSAGE,STATENUMERIC,RECNO,RECORDID,RECEIPTTIME").Args;
            yield return filter.UpdateProperties(args);

            // The first call creates the data access and subscribes HandleNewRecordsInRange on the
            // sequential queue; later calls only replace its filter.
            if ((_dataAccess == null))
            {
                ITask<IDataAccess> task1 = Session.CreateDataAccess(filter);
                if( task1 != null )
                {
                    yield return task1;

                    // Release data access
                    if (!_isValid)
                    {
                        // When released during creation, the new data access is released here
                        // because nothing else holds it yet.
                        if (task1.Prop1 != null)
                        {
                            ITask task2 = ((IReleasable)task1.Prop1).Release();
                            if( task2 != null )
                            {
                                task2.Enqueue();
                            }
                        }

                        yield break;
                    }

                    _dataAccess = task1.Prop1;

                    _dataAccess.DataReady.Register(_sequentialCompletionTaskQueue, HandleNewRecordsInRange);
                }
            }
            else
            {
                // Set the filter. This can overlap
                ITask task4 = _dataAccess.SetFilter(filter);
                if (task4 != null)
                {
                    yield return task4;
                }
            }

            // Older gap first: RequestData pages from _cacheStartTime back to start, and the start
            // bound moves only after it finishes, so a release midway leaves the bounds unchanged.
            if( start < _cacheStartTime )
            {
                IterativeTask task5 = new IterativeTask(TaskQueue, (t) => RequestData(start, _cacheStartTime));

                yield return task5;

                // Release is already cleared the cache data
                if (!_isValid)
                {
                    yield break;
                }

                _cacheStartTime = start;
            }

            if (end > _cacheEndTime)
            {
                // Newer gap from the old end to end; the lambda reads _cacheEndTime when it runs,
                // which still holds the old value until the assignment after the yield.
                IterativeTask task5 = new IterativeTask(TaskQueue, (t) => RequestData(_cacheEndTime, end));

                yield return task5;

                // Release is already cleared the cache data
                if (!_isValid)
                {
                    yield break;
                }

                _cacheEndTime = end;
            }
        }


        /// <summary>
        /// Returns the view for the cluster and record number, creating it on first use, and evicts
        /// at most one least-recently-read view when the total passes _maxCacheViewSize. Returns
        /// null only while no cache table exists; a returned view stays usable even if it is the
        /// one evicted.
        /// </summary>
        CacheView GetCacheView(string cluster, int recNo)
        {
            if (_cacheTable == null)
            {
                return null;
            }

            Dictionary<int, CacheView> cacheViews = null;
            if (!_cacheViewsByCluster.TryGetValue(cluster, out cacheViews) )
            {
                cacheViews = new Dictionary<int,CacheView> ();

                _cacheViewsByCluster[cluster] = cacheViews;
            }

            CacheView cacheView = null;
            if( !cacheViews.TryGetValue(recNo, out cacheView) )
            {
                cacheView = new CacheView(cluster, recNo, _cacheTable);

                cacheViews.Add(recNo, cacheView);

                // _cacheViewSize grows only here and shrinks only on eviction below, so one call
                // adds and removes at most one view each.
                _cacheViewSize++;
            }

            // If cache view size is beyond threshold, find and remove the least recently accessed cache view
            if (_cacheViewSize > _maxCacheViewSize)
            {
                // Linear scan for the smallest LastAccessed over every view; starting from the
                // current time with a strict less-than skips views read at this same instant.
                // Example: creating the 1 001st view removes one, bringing the count back to 1
                // 000.
                string removeViewCluster = null;
                int removeViewRecNo = -1 ;
                DateTime removeViewMinLastAccessed = DateTime.UtcNow;
                foreach (KeyValuePair<string,Dictionary<int, CacheView>> keyValue in _cacheViewsByCluster)
                {
                    foreach ( KeyValuePair<int, CacheView> keyValue2 in keyValue.Value)
                    {
                        if (keyValue2.Value.LastAccessed < removeViewMinLastAccessed)
                        {
                            removeViewCluster = keyValue.Key;
                            removeViewRecNo = keyValue2.Key;
                            removeViewMinLastAccessed = keyValue2.Value.LastAccessed;
                        }
                    }
                }

                // null and -1 remain only when no candidate was found, and then nothing is
                // removed.
                if (removeViewCluster != null && removeViewRecNo != -1)
                {
                    _cacheViewsByCluster[removeViewCluster].Remove(removeViewRecNo);

                    _cacheViewSize--;
                }
            }

            return cacheView;
        }


        /// <summary>
        /// Fetches history between begin and end in pages of at most _maxRecordsPerRequest rows
        /// through a temporary data access, writing each page into the cache. After a full page the
        /// end bound moves back to the RECORDTIME of the page's last row, which the code takes as
        /// its earliest, and the loop repeats until a page comes back short or empty.
        /// </summary>
        IEnumerator<ITask> RequestData( DateTime begin, DateTime end )
        {
            if (!_isValid)
            {
                yield break;
            }

            // The first filter covers the whole span with the page limit.
            ITask<IAlarmFilter> task1 = new IterativeTask<IAlarmFilter>(TaskQueue, (t) => CreateBoundFilter(t, begin, end, _maxRecordsPerRequest));

            yield return task1;

            if (!_isValid || task1.Prop1 == null)
            {
                yield break;
            }

            IAlarmFilter filter = task1.Prop1;

            ITask<IDataAccess> task2 = Session.CreateDataAccess(filter);
            if(task2 == null)
            {
                yield break;
            }
            yield return task2;

            if (!_isValid)
            {
                if (task2.Prop1 != null)
                {
                    ITask task3 = ((IReleasable)task2.Prop1).Release();
                    if (task3 != null)
                    {
                        task3.Enqueue();
                    }
                }

                yield break;
            }

            IDataAccess dataAccess = task2.Prop1;

            if(dataAccess == null)
            {
                yield break;
            }

            // complete and earliestTime are shared with the DataReady callback below, which
            // updates them for each delivered page.
            bool complete = false;
            DateTime earliestTime = begin;

            // Example: with the default limit of 50 000, a 1 200-row page ends the loop, while a
            // 50 000-row page moves the end bound to its last row's time.
            TaskCallbackMethod<IDataReadyEventArgs> writeToCache = (args ) => 
            {
                // If data is not available for last request, assume that no more data is available for next requests as well
                if (args.ReadyType == DataReadyType.None || args.UpdatedEvents.Count() < _maxRecordsPerRequest)
                {
                    complete = true;
                }
                else
                {
                    // Find earliest time in new records
                    earliestTime = args.UpdatedEvents.Last().Field<DateTime>("RECORDTIME");
                }

                // Every page, full or short, is merged into the cache; the next page's end bound
                // is inclusive, so rows at earliestTime arrive again and AddDataToCache replaces
                // them by primary key rather than adding them twice.
                AddDataToCache(args);
            };

            // Registered on TaskQueue and removed in the finally block below, so the callback
            // stops once this iterator ends.
            dataAccess.DataReady.Register(TaskQueue, writeToCache);

            try
            {
                // Request data until there is complete data in time range
                while (!complete)
                {
                    // Refresh runs the current filter; complete is checked after the refresh task
                    // has been awaited.
                    ITask task4 = dataAccess.Refresh();
                    if (task4 != null)
                    {
                        yield return task4;

                        if (!_isValid)
                        {
                            yield break;
                        }
                    }

                    if (complete)
                    {
                        break;
                    }

                    // The next page keeps begin and ends at earliestTime.
                    IterativeTask<IAlarmFilter> task5 = new IterativeTask<IAlarmFilter>(TaskQueue, (t) => CreateBoundFilter(t, begin, earliestTime, _maxRecordsPerRequest));
                    yield return task5;

                    if (!_isValid || task5.Prop1 == null)
                    {
                        yield break;
                    }

                    filter = task5.Prop1;

                    ITask task6 = dataAccess.SetFilter(filter);
                    if (task6 == null)
                    {
                        yield break;
                    }

                    yield return task6;

                    if (!_isValid)
                    {
                        yield break;
                    }
                }
            }
            finally
            {
                // Runs on normal completion, on yield break after release and on disposal of the
                // iterator, so the temporary data access is unregistered and released on each of
                // those exits.
                dataAccess.DataReady.Unregister(writeToCache);

                ITask task8 = ((IReleasable)dataAccess).Release();
                if (task8 != null)
                {
                    task8.Enqueue();
                }
            }
        }


        /// <summary>
        /// Handles rows pushed by the live timeline data access without writing them: it decides
        /// which rows are new or changed, then enqueues RequestData for the span from the earliest
        /// to the latest of them, and AddDataToCache merges what that returns.
        /// </summary>
        void HandleNewRecordsInRange(IDataReadyEventArgs dataReadyArgs)
        {
            List<DataRow> recordsToAdd = new List<DataRow>();
            bool cacheEndChanged = false;

            foreach( DataRow row in dataReadyArgs.UpdatedEvents)
            {
                DateTime recordTime = row.Field<DateTime>("RECORDTIME");
                short stateNumeric = row.Field<short>("STATENUMERIC");

                // A null view means no cache table yet, so every row counts as new.
                CacheView cacheView = GetCacheView(row.Field<string>("CLUSTER"), row.Field<int>("RECNO"));
                if(cacheView != null)
                {
                    // NOTE : Bug in device : when an alarm gets cleared, device doesn't report a new record with cleared state
                    // instead it reports a duplicate of the last received record with changed acknowledgement information
                    // But the record time remains unchanged. 
                    // Hence need to filter duplicate records by state numeric also to use record time as index
                    int index = cacheView.View.Find(recordTime);
                    // Find searches the view's RECORDTIME sort key and returns -1 when no row has
                    // that time.
                    if( index < 0 )
                    {
                        recordsToAdd.Add(row);
                    }
                    else
                    {
                        bool isNewRecord = true;

                        // The view is newest first, so scanning forward walks rows with the same
                        // time and then older ones; it stops at the first older row or at a row
                        // with equal RECEIPTTIME and STATENUMERIC, which marks the incoming row as
                        // already cached.
                        while( index < cacheView.View.Count )
                        {
                            DataRow rowInCache = cacheView.View[index++].Row;
                            if( rowInCache.Field<DateTime>("RECORDTIME") < recordTime )
                            {
                                break;
                            }
                            else if( rowInCache.Field<DateTime>("RECEIPTTIME") == row.Field<DateTime>("RECEIPTTIME") &&
                                     rowInCache.Field<short>("STATENUMERIC") == row.Field<short>("STATENUMERIC") )
                            {
                                isNewRecord = false;
                                break;
                            }
                        }

                        if( isNewRecord )
                        {
                            recordsToAdd.Add(row);
                        }
                    }

                    // Check if any passive to active state changed received 
                    if (AlarmFilterConstants.GetLogStateType(stateNumeric) == AlarmFilterConstants.LogStateType.PassiveToActiveStateChanged)
                    {
                        // After the scan index points just past the last row examined, so the
                        // search continues among older cached rows for the first one in the
                        // active-to-passive unacknowledged state, which is re-requested along with
                        // the new rows.
                        if(index != -1)
                        {
                            for (int rowIndex = index; rowIndex < cacheView.View.Count; rowIndex++)
                            {
                                DataRow cachedRow = cacheView.View[rowIndex].Row;

                                if (AlarmFilterConstants.GetLogStateType(cachedRow.Field<short>("STATENUMERIC")) == AlarmFilterConstants.LogStateType.ActiveToPassiveUnAckStateChanged )
                                {
                                    recordsToAdd.Add(cachedRow);
                                    break;
                                }
                            }
                        }
                                
                        // Set even when the time was not found, so the request below then reaches
                        // the cache end.
                        cacheEndChanged = true;
                    }
                } // No cache for the record, new record
                else
                {
                    recordsToAdd.Add(row);
                }
            }

            // Request data for new records 
            if (recordsToAdd.Any() )
            {
                // Example: new rows at 10:01:05 and 10:03:00 with no passive-to-active change
                // request 10:01:04.999 to 10:03:00.001; with such a change and a cache end of
                // 10:30 the end becomes 10:30:00.001.
                IOrderedEnumerable<DataRow> recordsOrderedByRecordTime = recordsToAdd.OrderBy(row => row.Field<DateTime>("RECORDTIME"));

                DateTime requestStart = recordsOrderedByRecordTime.First().Field<DateTime>("RECORDTIME");
                DateTime requestEnd = recordsOrderedByRecordTime.Last().Field<DateTime>("RECORDTIME");

                if( cacheEndChanged && _cacheEndTime > requestEnd )
                {
                    requestEnd = _cacheEndTime;
                }

                // Modify range to include boundaries assuming precision is 1 msec
                requestStart = requestStart.AddMilliseconds(-1);
                requestEnd = requestEnd.AddMilliseconds(1);

                IterativeTask task = new IterativeTask(TaskQueue, (t) => RequestData(requestStart, requestEnd));
                // Enqueued on TaskQueue and not awaited, so this handler returns before the data
                // is merged.
                task.Enqueue();
            }
        }

        /// <summary>
        /// Merges delivered rows into the cache table as an upsert: a row with the same values in
        /// AlarmFilterConstants.SOEPrimaryKeys replaces the cached one. Null, empty or None
        /// deliveries are ignored.
        /// </summary>
        void AddDataToCache( IDataReadyEventArgs dataReadyArgs )
        {
            if ( dataReadyArgs == null || dataReadyArgs.ReadyType == DataReadyType.None ||
                dataReadyArgs.UpdatedEvents == null || dataReadyArgs.UpdatedEvents.Any() == false )            
            {
                return;
            }

            if ( _cacheTable == null )
            {
                // The first delivery fixes the cache schema by cloning its table, including any
                // primary key, which Rows.Find below requires.
                _cacheTable = dataReadyArgs.UpdatedEvents.First().Table.Clone ();                
            }
            
            // BeginLoadData suspends notifications, index upkeep and constraints while rows are
            // merged, and EndLoadData restores them.
            _cacheTable.BeginLoadData();

            foreach ( DataRow row in dataReadyArgs.UpdatedEvents )
            {
                DataRow existingRow = _cacheTable.Rows.Find( AlarmFilterConstants.SOEPrimaryKeys.Select ( keyName => row[keyName] ).ToArray () );
                if( existingRow != null )
                {
                    _cacheTable.Rows.Remove( existingRow );
                }

                // ImportRow copies the row with its values and state, leaving the delivered table
                // unchanged.
                _cacheTable.ImportRow(row);
            }
            
            _cacheTable.EndLoadData();
        }


        /// <summary>
        /// Looks up, through a one-row query filtered by cluster and record number, a record
        /// between the epoch and beforeThisTime, and sets parentTask.Prop1 to the first row
        /// delivered. When nothing is found it supplies a placeholder row at the epoch instead, so
        /// Prop1 gets a row unless release stops the iterator first.
        /// </summary>
        IEnumerator<ITask> GetPreviousRecordTasks(ITask<DataRow> parentTask, string cluster, int recNo, DateTime beforeThisTime)
        {
            if (!_isValid)
            {
                yield break;
            }

            List<DataRow> records = new List<DataRow>();

            // The query is skipped when the cache start is at or before the epoch, and the
            // placeholder is used directly.
            if (_cacheStartTime > EventCache._epochStart)
            {
                ITask<IAlarmFilter> task1 = new IterativeTask<IAlarmFilter>(TaskQueue, (t) => CreateBoundFilter(t, EventCache._epochStart, beforeThisTime, 1, cluster, recNo));

                yield return task1;

                if (!_isValid || task1.Prop1 == null)
                {
                    yield break;
                }

                IAlarmFilter filter = task1.Prop1;

                ITask<IDataAccess> task2 = Session.CreateDataAccess(filter);
                if (task2 != null)
                {
                    yield return task2;

                    if (!_isValid && task2.Prop1 != null)
                    {
                        ITask task3 = ((IReleasable)task2.Prop1).Release();
                        if (task3 != null)
                        {
                            task3.Enqueue();
                        }

                        yield break;
                    }

                    IDataAccess dataAccess = task2.Prop1;

                    if (dataAccess != null)
                    {
                        IDataReadyEventArgs readyArgs = null;

                        // The callback only stores the latest delivery; its rows are read after
                        // the data access has been released.
                        TaskCallbackMethod<IDataReadyEventArgs> writeToCache = (args) => readyArgs = args;

                        try
                        {
                            dataAccess.DataReady.Register(TaskQueue, writeToCache);

                            ITask task4 = dataAccess.Refresh();
                            if (task4 != null)
                            {
                                yield return task4;

                                // Check if released
                                if (!_isValid)
                                {
                                    yield break;
                                }
                            }
                        }
                        finally
                        {
                            dataAccess.DataReady.Unregister(writeToCache);

                            ITask task5 = ((IReleasable)dataAccess).Release();
                            if (task5 != null)
                            {
                                task5.Enqueue();
                            }
                        }

                        if (readyArgs != null)
                        {
                            records.AddRange(readyArgs.UpdatedEvents);
                        }
                    }
                }
            }

            // No previous record found, use a default record at epoch start
            if (!records.Any())
            {
                DataTable table;
                if (_cacheTable != null)
                {
                    table = _cacheTable.Clone();
                }
                else
                {
                    table = CreateEmptyTable();
                }

                // The placeholder has state 0 and RECORDID -1 at the epoch, built on the cache
                // schema when one exists so it carries the cache's columns.
                DataRow row = table.NewRow();
                row["CLUSTER"] = cluster;
                row["RECNO"] = recNo;
                row["RECORDID"] = -1;
                row["SEQNO"] = 0;
                row["COMMENTNO"] = 0;
                row["MESSAGE"] = string.Empty;
                row["RECORDTIME"] = EventCache._epochStart;
                row["STATENUMERIC"] = 0;
                table.Rows.Add(row);

                records.Add(row);
            }

            parentTask.Prop1 = records.FirstOrDefault();
        }


        /// <summary>
        /// Builds an SOE-type filter limited to rows with STATENUMERIC or COMMENTNO above zero,
        /// bounded by RECORDTIME in epoch seconds, ordered by RECORDTIME and capped at maxRows,
        /// with -1 passed through when no cap is given. Cluster and record-number constraints are
        /// added only when both are supplied.
        /// </summary>
        IEnumerator<ITask> CreateBoundFilter(ITask<IAlarmFilter> parentTask, DateTime begin, DateTime end, int maxRows = -1, string cluster = null, int recNo = -1 )
        {
            // Example for cluster A, recNo 5 and a span of 0 to 90 seconds: STATENUMERIC > 0 OR
            // COMMENTNO > 0;CLUSTER = A;RECNO = 5;RECORDTIME >= 0;RECORDTIME <= 90.
            string rowFilter = string.Format("{0} > 0 OR {1} > 0", "STATENUMERIC", "COMMENTNO");

            if (recNo != -1 && cluster != null)
            {
                AddConstraint(ref rowFilter, string.Format("{0} = {1}", "CLUSTER", cluster ));
                AddConstraint(ref rowFilter, string.Format("{0} = {1}", "RECNO", recNo));
            }

            AddConstraint(ref rowFilter, TimeFilter(true, begin));
            AddConstraint(ref rowFilter, TimeFilter(false, end));

            // The doubled braces are format escapes, giving the literal text {RECORDTIME, 0}.
            string orderBy = string.Format( "{{{0}, {1}}}", "RECORDTIME", 0 );

            ConfigFilter filter = new ConfigFilter(TaskQueue);

            FilterModifiedEventArgs args = FilterModifiedEventArgs.CreateBuilder(filter).TypeCheckDefault(FilterType.SOE).RowFiltersCheckDefault(rowFilter).
                OrderbyKeysCheckDefault(orderBy).FieldNamesCheckDefault("RECORDTIME,SEQNO,COMMENTNO,MESSAGE,STATENUMERIC,RECNO,RECORDID,RECEIPTTIME").MaxRowsCheckDefault(maxRows).Args;
            yield return filter.UpdateProperties(args);

            parentTask.Prop1 = filter;
        }


        /// <summary>
        /// Fallback schema with eight columns and no primary key, used for empty results and
        /// placeholder rows when no cache table exists; it has no RECEIPTTIME column.
        /// </summary>
        DataTable CreateEmptyTable()
        {
            DataTable table = new DataTable
            {
                Columns = 
            {
                              { "CLUSTER", typeof(string) },
                              { "RECNO", typeof(int) },
                              { "RECORDID", typeof(string) },
                              { "SEQNO", typeof(int) },
                              { "COMMENTNO", typeof(int) },
                              { "MESSAGE", typeof(string) },
                              { "RECORDTIME", typeof(DateTime) },
                              { "STATENUMERIC", typeof(short) },
                            }
            };

            return table;
        }


        /// <summary>
        /// Appends constraint to filter with a semicolon separator, skipping null or empty
        /// constraints; example: empty, then A, then B gives A;B.
        /// </summary>
        static void AddConstraint(ref string filter, string constraint)
        {
            if (!string.IsNullOrEmpty(constraint))
            {

                if (!string.IsNullOrEmpty(filter))
                {
                    filter += ";";
                }

                filter += constraint;
            }
        }


        /// <summary>
        /// Turns a time into a RECORDTIME bound in seconds since the Unix epoch, &gt;= for a lower
        /// bound and &lt;= for an upper one, clamped to 0..Int32.MaxValue and formatted with the
        /// invariant culture. DateTime subtraction ignores Kind, so the value is read as UTC.
        /// Example: 1970-01-01 00:01:30.5 as a lower bound gives RECORDTIME &gt;= 90.5.
        /// </summary>
        static string TimeFilter(bool greater, DateTime time)
        {
            string op;
            double sec;

            if (greater)
            {
                TimeSpan range = time.Subtract(_epochStart);

                sec = range.TotalSeconds;

                op = ">=";
            }
            else
            {
                TimeSpan range = time.Subtract(_epochStart);

                sec = range.TotalSeconds;

                op = "<=";
            }

            if (sec > Int32.MaxValue)
            {
                sec = Int32.MaxValue;
            }
            if (sec < 0)
            {
                sec = 0;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", "RECORDTIME", op, sec);
        }

        /// <summary>
        /// Runs once on the sequential queue: stops and disposes the cleanup timer, drops all views
        /// and the cache table, detaches and releases the live data access, and only then clears
        /// _isValid, which every other iterator checks after resuming.
        /// </summary>
        IEnumerator<ITask> Release(IterativeTask task)
        {
            if (_isValid)
            {
                // ReleaseTimers
                _cacheCleanupTask.Stop();
                _cacheCleanupTask.Dispose();
                _cacheCleanupTask = null;

                foreach (Dictionary<int, CacheView> dict in _cacheViewsByCluster.Values)
                {
                    dict.Clear();
                }
                _cacheViewsByCluster.Clear();

                // Remove cached records                
                if (_cacheTable != null)
                {
                    _cacheTable.Dispose();
                    _cacheTable = null;
                }

                if (_dataAccess != null)
                {
                    // Unregistering before the release keeps later deliveries from being routed to
                    // HandleNewRecordsInRange after the table is gone.
                    _dataAccess.DataReady.Unregister(HandleNewRecordsInRange);

                    ITask task2 = ((IReleasable)_dataAccess).Release();
                    if( task2 != null )
                    {
                        task2.Enqueue();
                    }
                }

                _isValid = false;
            }

            yield break;
        }

        #endregion

        #region Private Static Variables

        /// <summary>
        /// Unix epoch in UTC: the zero point for TimeFilter seconds, the lower bound of the
        /// previous-record query and the time of placeholder rows.
        /// </summary>
        static DateTime _epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        #endregion

    }
}
