/*
 * Pages through alarm records for a view. A key query first loads the primary key rows that match
 * the view's filter, and each page is then fetched by querying only the 500 keys in its slice of
 * that list. The public page and delete calls only wrap work into iterative tasks on the shared
 * task queue, so the page index, key list, page cache and in-flight fetch table are changed from
 * queued tasks rather than directly by callers. A refresh either binds a cached page at once or
 * fetches it, and every PageValid bind starts a background fetch of the next page. Only the
 * current page and its neighbours stay cached, and after Release most steps stop at their _isValid
 * checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model
{
    /// <summary>
    /// Implements IBrowseResults on top of AlarmViewManagerBase, which supplies _isValid, Session,
    /// TaskQueue and AlarmModel; RefreshTasks overrides its refresh step.
    /// </summary>
    class AlarmBrowseManager : AlarmViewManagerBase, IBrowseResults
    {
        /// <summary>
        /// Number of pages on each side of the current page that stay cached; with 1, being on page
        /// 5 keeps pages 4, 5 and 6.
        /// </summary>
        private const int _pagesToHoldInMemory = 1;

        /// <summary>
        /// -1 means the key rows have not been counted yet, and GetAvailableRecords reports not
        /// ready while it is negative.
        /// </summary>
        private long _totalAvailableRecords = -1;
        /// <summary>
        /// Page size: page n starts at key n * 500 (see PageOffset).
        /// </summary>
        private int _rowsPerPage = 500;
        /// <summary>
        /// -1 until TotalNumberOfRecords is first set; while it is -1 the PageIndex setter turns
        /// every request into page 0.
        /// </summary>
        private int _nbPages = -1;
        /// <summary>
        /// Fetched rows by page index, filled by Memorise and pruned by the PageIndex setter;
        /// Release sets it to null.
        /// </summary>
        private Dictionary<int, IList> _pages = new Dictionary<int, IList>();

        private IAlarmView _browseView;
        private bool _isSummary;
        private bool _isSOE;

        /// <summary>
        /// Primary key rows for the whole filter, loaded once by CreateKeys through
        /// KeyDataReadyHandler; pages are slices of this list, and DeleteRowsTask removes entries
        /// from it.
        /// </summary>
        private List<DataRow> _keyRows;
        /// <summary>
        /// In-flight page fetches by page index, so a second FetchPageData for the same page waits
        /// for the first instead of querying again.
        /// </summary>
        private Dictionary<int, ITask<IList>> _fetchTasks = new Dictionary<int, ITask<IList>>();

        private int _currentPageIndex = 0;

        public AlarmBrowseManager(IUserConnectionSession session, ITaskQueue taskQueue, IAlarmModel model)
            : base(session, taskQueue, model)
        {
        }
        
        public long TotalNumberOfRecords 
        { 
            get
            {
                return _totalAvailableRecords; 
            } 

            private set 
            {
                // Every change also recomputes _nbPages, so TotalPages follows the record count.
                _totalAvailableRecords = value;
                
                //update the page count
                UpdatePageCount(value);
            }
        }

        public int RecordsInCache
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        //This function is non-atomic and does not run under a semaphore
        //Running UpdatePage under a task means all these function can be called at any time (but will be queued until the updatepage task is complete)
        //This is why we do not need to run them under a semaphore. If we did, on the return value there we
        //could not return the task returned by UpdatePage as we would need to block until it is complete
        public ITask ChangePage(int page)
        {
            Logger.Write("AlarmBrowseManager", "ChangePage=" + page, 30, TraceEventType.Verbose, "AlarmModel");

            // The page is not checked here; UpdatePage assigns it to PageIndex, whose setter
            // clamps it.
            return new IterativeTask(TaskQueue, (t) => UpdatePage(page));
        }

        public ITask LoadFirstPage()
        {
            return ChangePage(0);
        }

        public ITask LoadNextPage()
        {
            // On the last page this asks for one past it, which the PageIndex setter clamps back
            // to the last page.
            return ChangePage(PageIndex + 1);
        }

        public ITask LoadPreviousPage()
        {
            // On page 0 this asks for -1, which is clamped back to 0.
            return ChangePage(PageIndex - 1);
        }

        public ITask LoadLastPage()
        {
            // Before the record count is known TotalPages is -1, so this asks for -2, which ends
            // up as page 0.
            return ChangePage(TotalPages - 1);
        }

        public int TotalPages
        {
            get { return _nbPages; }
        }

        public int PageIndex
        {
            get { return _currentPageIndex; }
            // Example with 3 pages: a value of 7 becomes 2 and -1 becomes 0. Setting the index
            // also evicts cached pages now more than _pagesToHoldInMemory away, so moving from
            // page 1 to 4 drops pages 0, 1 and 2; the keys are copied with ToList first because a
            // Dictionary cannot be changed while it is enumerated.
            private set
            {
                //make sure the page is valid, default to first or last page if not

                int newPageIndex = value;
                int lastPage = TotalPages - 1;

                Logger.Write("AlarmBrowseManager", "SetPageIndex=" + newPageIndex, 30, TraceEventType.Verbose, "AlarmModel");

                if (newPageIndex > lastPage)
                {
                    newPageIndex = lastPage;
                }
                if (newPageIndex < 0)
                {
                    newPageIndex = 0;
                }

                //Update the page.
                _currentPageIndex = newPageIndex;

                //Release the pages that do not need to be in memory anymore
                foreach (var pageIndex in _pages.Where(kvp => !ShouldPageBeHeldInMemory(kvp.Key)).Select(kvp => kvp.Key).ToList())
                {
                    _pages.Remove(pageIndex);
                }
            }
        }

        private bool ShouldPageBeHeldInMemory(int pageIndex)
        {
            return Math.Abs(PageIndex - pageIndex) <= _pagesToHoldInMemory;
        }

        public ITask DeleteRows(int startIndex, int count)
        {
            if (Logger.ShouldLog(30, TraceEventType.Verbose, "AlarmModel"))
            {
                string log = string.Format("DeleteRows({0}, {1})", startIndex, count);
                Logger.Write("AlarmBrowseManager", log, 30, TraceEventType.Verbose, "AlarmModel");
            }
            // The rows are deleted inside a queued task, so the call returns at once with that
            // task.
            return new IterativeTask(TaskQueue, (t) => DeleteRowsTask(startIndex, count));
        }

        public override int GetAvailableRecords(out bool ready)
        {
            // Ready only while this manager is valid and the key count is known; the long total is
            // cast to int for the interface.
            ready = _isValid && _totalAvailableRecords >= 0;
            return (int)_totalAvailableRecords;
        }

        public override ITask Release()
        {
            // Once released there is nothing to do and the caller gets null instead of a task.
            if (!_isValid)
            {
                return null;
            }

            // Runs the private Release iterator as a task on the queue, like the other operations
            // of this class.
            return new IterativeTask(TaskQueue, Release);
        }

        protected override IEnumerator<ITask> RefreshTasks(IterativeTask<RefreshCompletedArgs> task, IAlarmView alarmView)
        {
            // Nothing happens once released or when the view has no filter.
            if (_isValid && alarmView != null && alarmView.Filter != null)
            {
                Logger.Write("AlarmBrowseManager", "RefreshTasks", 30, TraceEventType.Verbose, "AlarmModel");
                var filter = alarmView.Filter;

                // The view and its filter type are kept for later prefetches, deletes and key
                // queries.
                _browseView = alarmView;
                _isSummary = filter.Type == FilterType.Summary;
                _isSOE = filter.Type == FilterType.SOE;
                // A cached current page is bound straight away without any query.
                IList memorisedView = Remember(PageIndex);
                if (memorisedView != null)
                {
                    BindView(alarmView, memorisedView, DataReadyType.PageValid, true);
                }
                else // The page is not memorised
                {
                    // check if we need to re-fetch the key rows
                    if (_keyRows == null)
                    {
                        // The key list is built only once and reused by later refreshes; no extra
                        // constraint is passed, so only the filter's own row filters apply.
                        var createKeyTask = new IterativeTask(TaskQueue, (t) => CreateKeys(filter, null));
                        yield return createKeyTask;

                        // _keyRows is also still null when the key query produced no usable data
                        // event, and the view is then bound with Nothing.
                        if (!_isValid || _keyRows == null)
                        {
                            // We were released before the keys could be created
                            BindView(_browseView, null, DataReadyType.Nothing, true);
                            yield break;
                        }

                        // Setting the count also sets TotalPages, e.g. 1200 keys give 3 pages.
                        TotalNumberOfRecords = _keyRows.LongCount();
                    }

                    // Example: with 1200 records page 2 starts at 1000, which is not past the
                    // count, so it is fetched and holds 200 rows. With 0 records page 0 starts at
                    // 0 and is also fetched; the fetch finds no keys, sends no request and the
                    // view is bound with null rows.
                    if (TotalNumberOfRecords < PageOffset(PageIndex))
                    {
                        // There is no data for this page, but we still call bind to let the callback handler
                        // know that we're no longer busy
                        BindView(_browseView, null, DataReadyType.PageValid, true);
                    }
                    else
                    {
                        //fetch rows for the current page
                        Logger.Write("AlarmBrowseManager", "Fetching current page", 30, TraceEventType.Verbose, "AlarmModel");
                        // FetchPageData reuses an in-flight or cached fetch when there is one; the
                        // rows come back in Prop1.
                        var fetchCurrentPageTask = new IterativeTask<IList>(TaskQueue, (t) => FetchPageData(t, PageIndex, filter));
                        yield return fetchCurrentPageTask;

                        //bind the rows to the view
                        if (!_isValid)
                        {
                            BindView(_browseView, null, DataReadyType.Nothing, true);
                            yield break;
                        }

                        // This PageValid bind also queues the prefetch of the next page.
                        BindView(_browseView, fetchCurrentPageTask.Prop1, DataReadyType.PageValid, true);
                    }
                }

                Logger.Write("AlarmBrowseManager", "Refresh completed", 30, TraceEventType.Verbose, "AlarmModel");
            }
        }

        private void CheckNextPageIsAvailable()
        {
            // A fetch is queued only when the next page starts at or before the record count and
            // is not cached. With exactly 1000 records, the page after page 1 starts at 1000 and
            // passes this check, but the fetch then finds zero keys and sends no request.
            var filter = _browseView.Filter;
            //check the next page
            if (PageOffset(PageIndex + 1) <= TotalNumberOfRecords && Remember(PageIndex + 1) == null)
            {
                Logger.Write("AlarmBrowseManager", "Fetching next page", 30, TraceEventType.Verbose, "AlarmModel");
                // The task is enqueued and not awaited; its rows only reach the cache through
                // Memorise in the data-ready callback.
                new IterativeTask<IList>(TaskQueue, (t) => FetchPageData(t, PageIndex + 1, filter)).Enqueue();
            }
        }

        /// <summary>
        /// Produces one page's rows in parentTask.Prop1. It first joins a fetch of the same page
        /// already in progress, then tries the cache, and otherwise queries a copy of the filter
        /// narrowed to that page's key rows, putting the rows from the data-ready event into Prop1
        /// and the cache. Prop1 stays unset when released, when no filter copy is made, or when the
        /// page has no keys.
        /// </summary>
        private IEnumerator<ITask> FetchPageData(ITask<IList> parentTask, int pageIndex, IAlarmFilter originalFilter)
        {
            if (_isValid)
            {
                if (PageOffset(pageIndex) <= TotalNumberOfRecords)
                {
                    // Check if this page's rows are already being fetched
                    ITask<IList> fetchTask;

                    // Another fetch owns this page; its result is reused only if it produced rows,
                    // otherwise this task goes on to fetch the page itself.
                    if (_fetchTasks.TryGetValue(pageIndex, out fetchTask))
                    {
                        Logger.Write("AlarmBrowseManager", "Waiting for fetch task in progress...", 30, TraceEventType.Verbose, "AlarmModel");

                        // An empty task used only to wait: while the other fetch is neither
                        // canceled nor executed, it is marked to complete manually and is
                        // completed from that fetch's Completed event; otherwise it finishes as
                        // soon as it runs.
                        var waitTask = new Task(TaskQueue, t =>
                        {
                            ; // do nothing!!
                        });

                        if (!fetchTask.IsCanceled && !fetchTask.IsExecuted)
                        {
                            waitTask.CompleteManually = true;
                            fetchTask.Completed.Register(TaskQueue, t => { waitTask.Complete(); });
                        }

                        yield return waitTask;

                        if (!_isValid)
                        {
                            yield break;
                        }

                        Logger.Write("AlarmBrowseManager", "... done.", 30, TraceEventType.Verbose, "AlarmModel");

                        if (fetchTask.Prop1 != null)
                        {
                            Logger.Write("AlarmBrowseManager", "Fetch task: OK", 30, TraceEventType.Verbose, "AlarmModel");

                            parentTask.Prop1 = fetchTask.Prop1;
                            yield break;
                        }

                        Logger.Write("AlarmBrowseManager", "Fetch task data is null", 30, TraceEventType.Verbose, "AlarmModel");
                    }

                    // Check if the page is already available in memory
                    IList rows = Remember(pageIndex);

                    // The page may have been cached by the fetch just waited for or by an earlier
                    // one.
                    if (rows != null)
                    {
                        Logger.Write("AlarmBrowseManager", "Remembered page " + pageIndex, 30, TraceEventType.Verbose, "AlarmModel");

                        parentTask.Prop1 = rows;
                        yield break;
                    }

                    //Register this task as fetching the rows for this instance of the page
                    _fetchTasks[pageIndex] = parentTask;

                    // This task is now recorded as the page's fetch, so later requests for the
                    // page wait on it. The callback accepts only a refresh event with rows, sets
                    // the result and caches the page, though Memorise drops the page if the
                    // current page has already moved more than one page away.
                    var dataReadyCallback = new TaskCallbackMethod<IDataReadyEventArgs>(dataReadyArgs =>
                    {
                        if (_isValid && dataReadyArgs != null && dataReadyArgs.UpdatedEvents != null && dataReadyArgs.IsRefresh && dataReadyArgs.ReadyType != DataReadyType.Nothing)
                        {
                            Logger.Write("AlarmBrowseManager", "DataReadyArgs: " + dataReadyArgs.ReadyType, 30, TraceEventType.Verbose, "AlarmModel");
                            // The events are copied into a read-only list, so the cached list
                            // itself cannot be changed through the view.
                            parentTask.Prop1 = dataReadyArgs.UpdatedEvents.ToList().AsReadOnly();
                            Memorise(pageIndex, parentTask.Prop1);
                        }
                    });

                    if (Logger.ShouldLog(30, TraceEventType.Verbose, "AlarmModel"))
                    {
                        string msg = string.Format("FetchPageData({0}, {1})", pageIndex, originalFilter);
                        Logger.Write("AlarmBrowseManager", msg, 30, TraceEventType.Verbose, "AlarmModel");
                    }

                    // The page restriction below is applied to the copy returned here, not to the
                    // view's filter.
                    var copyFilterTask = originalFilter.Copy(TaskQueue);

                    // Without a copy task nothing is fetched and Prop1 stays unset.
                    if (copyFilterTask == null)
                    {
                        yield break;
                    }

                    yield return copyFilterTask;

                    if (_isValid)
                    {
                        // We can make async calls so let's query the needed rows and key rows for the page index
                        IAlarmFilter filter = copyFilterTask.Prop1;

                        // The page's slice of the key list: offset 1000 with 1200 records takes
                        // min(500, 200) = 200 keys.
                        IList<DataRow> pageKeyRows = ExtractKeys(PageOffset(pageIndex), Math.Min(_rowsPerPage, (int)(TotalNumberOfRecords - PageOffset(pageIndex))));

                        // We have keys so we can make a request
                        if (pageKeyRows != null && pageKeyRows.Any() && filter != null)
                        {
                            // The copied filter is narrowed to exactly these keys. Summary and SOE
                            // types are kept and any other type is queried as Current, and row
                            // filters are cleared because the keys already pick the rows.
                            FilterModifiedEventArgs modifiedFilterArgs = FilterModifiedEventArgs.CreateBuilder(filter)
                                .TypeCheckDefault(_isSummary || _isSOE ? filter.Type : FilterType.Current)
                                .KeysCheckDefault(pageKeyRows)
                                .RowFilters(null)
                                .Args;

                            var updatePropsTask = filter.UpdateProperties(modifiedFilterArgs);

                            if (updatePropsTask != null)
                            {
                                yield return updatePropsTask;

                                if (!_isValid)
                                {
                                    yield break;
                                }
                            }

                            IDataAccess da = null;

                            // Each page fetch gets its own data access, which is released right
                            // after its refresh.
                            var createDataSourceTask = Session.CreateDataAccess(filter);

                            if (createDataSourceTask != null)
                            {
                                yield return createDataSourceTask;

                                da = createDataSourceTask.Prop1;

                                if (!_isValid)
                                {
                                    // Things have changed since we made the request, so we do not need the answer anymore
                                    if (da != null)
                                    {
                                        da.Release().Enqueue();
                                    }

                                    yield break;
                                }
                            }

                            if (da != null)
                            {
                                // Registered before Refresh so the data event raised for this
                                // refresh reaches the callback.
                                da.DataReady.Register(TaskQueue, dataReadyCallback);

                                var refreshTask = da.Refresh();
                                if (refreshTask != null)
                                {
                                    yield return refreshTask;
                                }

                                // Unregistered with the same delegate instance; the release is
                                // enqueued and not awaited.
                                da.DataReady.Unregister(dataReadyCallback);

                                var releaseTask = da.Release();
                                if (releaseTask != null)
                                {
                                    releaseTask.Enqueue();
                                }

                                // parentTask should contain the page
                                if (!_isValid)
                                {
                                    yield break;
                                }
                            }
                        }

                        // The entry is removed only while it still belongs to this task, so a
                        // newer fetch registered for the page stays recorded.
                        if (_fetchTasks.TryGetValue(pageIndex, out fetchTask) && fetchTask == parentTask)
                        {
                            _fetchTasks.Remove(pageIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The base release is awaited before _isValid is cleared. Then the key list, view, cache
        /// and fetch table are dropped, and with _pages null later Memorise and Remember calls do
        /// nothing.
        /// </summary>
        private IEnumerator<ITask> Release(IterativeTask task)
        {
            if (!_isValid)
            {
                yield break;
            }

            //To prevent any Binds that may happen after the DataSelectXXX object is released.
            ITask baseReleaseTask = base.Release();
            if (baseReleaseTask != null)
            {
                yield return baseReleaseTask;
            }

            _isValid = false;

            _keyRows = null;
            _browseView = null;
            _pages.Clear();
            _pages = null;
            _fetchTasks.Clear();
            _fetchTasks = null;
        }

        /// <summary>
        /// Queries only the primary key columns for the filter's type, keeping its ordering,
        /// clusters, area and category filters, with a row limit of MaxKeysPerRequest;
        /// KeyDataReadyHandler stores the result in _keyRows. A non-empty constraint is joined to
        /// the row filters with ';', e.g. row filter A and constraint B give A;B.
        /// </summary>
        private IEnumerator<ITask> CreateKeys(IAlarmFilter originalfilter, string constraint)
        {
            if (originalfilter != null && _isValid)
            {
                // Key fetching keeps the SOE and Summary types as they are.
                // Any other type is fetched as Current.
                FilterType type = (_isSummary || _isSOE) ? originalfilter.Type : FilterType.Current;

                string rowFilter = originalfilter.RowFiltersAsString;
                if (!string.IsNullOrEmpty(constraint))
                {
                    if (string.IsNullOrEmpty(rowFilter))
                    {
                        rowFilter = constraint;
                    }
                    else
                    {
                        rowFilter = rowFilter + ';' + constraint;
                    }
                }

                IAlarmFilter keyFilter = new AlarmFilter(
                    TaskQueue, type, rowFilter, string.Join(",", AlarmFilterConstants.PrimaryKeysByType[originalfilter.Type]), originalfilter.OrderbyKeysAsString,
                    originalfilter.ClusterNamesAsString, MaxKeysPerRequest(), ((IAreaFilterable)originalfilter).AreaFilterAsString, ((ICategoryFilterable)originalfilter).CategoryFilterAsString, this.AlarmModel.TranslationDictionary);
                IDataAccess keys = null;

                if (Session != null)
                {
                    var createDSTask = Session.CreateDataAccess(keyFilter);
                    if (createDSTask != null)
                    {
                        yield return createDSTask;
                        keys = createDSTask.Prop1;

                        if (!_isValid)
                        {
                            // We're not valid anymore so the keys DataAccess object is useless to us
                            keys.Release().Enqueue();
                            yield break;
                        }
                    }
                }

                // With no session or no data access the view is bound with Nothing and _keyRows
                // stays null, which RefreshTasks then handles.
                if (keys == null)
                {
                    BindView(_browseView, null, DataReadyType.Nothing, true);
                }
                else
                {
                    // Registered before Refresh so the refresh's data event reaches the handler;
                    // the access is released afterwards without being awaited.
                    keys.DataReady.Register(TaskQueue, new TaskCallbackMethod<IDataReadyEventArgs>(KeyDataReadyHandler));
                    var refreshTask = keys.Refresh();
                    if (refreshTask != null)
                    {
                        yield return refreshTask;
                    }

                    keys.DataReady.Unregister(new TaskCallbackMethod<IDataReadyEventArgs>(KeyDataReadyHandler));
                    var releaseTask = keys.Release();
                    if (releaseTask != null)
                    {
                        releaseTask.Enqueue();
                    }
                }
            }
        }

        /// <summary>
        /// Setting PageIndex clamps the page and prunes the cache; the refresh of the stored view
        /// is then awaited, and it binds the cached page or fetches it.
        /// </summary>
        private IEnumerator<ITask> UpdatePage(int page)
        {
            if (_isValid)
            {
                PageIndex = page;

                var refresh = Refresh(_browseView);
                if (refresh != null)
                {
                    yield return refresh;
                }
            }
        }

        /// <summary>
        /// Rows reach the view only when it implements IBindableView. The stack trace for the log
        /// is built only when verbose logging is on.
        /// </summary>
        private void BindView(IAlarmView alarmView, IList rows, DataReadyType ready, bool isRefresh)
        {
            if (Logger.ShouldLog(30, TraceEventType.Verbose, "AlarmModel"))
            {
                string msg = string.Format("Binding page {0}: {1}", PageIndex, new StackTrace());
                Logger.Write("AlarmBrowseManager", msg, 30, TraceEventType.Verbose, "AlarmModel");
            }

            var bindable = alarmView as IBindableView;
            if (bindable != null)
            {
                bindable.Bind(rows, ready, isRefresh);
            }

            // process the next page to cache it if needed
            if (ready == DataReadyType.PageValid)
            {
                CheckNextPageIsAvailable();
            }
        }

        /// <summary>
        /// Stores a page only if the rows are non-null, the manager has not been released, and the
        /// page is within _pagesToHoldInMemory of the current page when the rows arrive.
        /// </summary>
        private void Memorise(int num, IList rows)
        {
            if (_pages != null)
            {
                if (rows != null)
                {
                    if (ShouldPageBeHeldInMemory(num))
                    {
                        _pages[num] = rows;

                        if (Logger.ShouldLog(30, TraceEventType.Verbose, "AlarmModel"))
                        {
                            string msg = string.Format("Memorise page {0}", num);
                            Logger.Write("AlarmBrowseManager", msg, 30, TraceEventType.Verbose, "AlarmModel");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns the cached rows or null; the log line is written only on a hit.
        /// </summary>
        private IList Remember(int num)
        {
            IList  rows = null;
            if (_pages != null && _pages.TryGetValue(num, out rows) && Logger.ShouldLog(30, TraceEventType.Verbose, "AlarmModel"))
            {
                string msg = string.Format("Remembered page {0}", num);
                Logger.Write("AlarmBrowseManager", msg, 30, TraceEventType.Verbose, "AlarmModel");
            }
            return rows;
        }
        /// <summary>
        /// Ceiling division with a minimum of one page: 1000 records give 2 pages, 1001 give 3, and
        /// 0 give 1.
        /// </summary>
        private void UpdatePageCount(long records)
        {
            _nbPages = (int)(records / _rowsPerPage);
            if ((records % _rowsPerPage != 0) || (_nbPages == 0))
            {
                _nbPages++;
            }
        }
        /// <summary>
        /// Index of the page's first key, e.g. page 2 starts at 1000.
        /// </summary>
        private int PageOffset(int page)
        {
            return page * _rowsPerPage;
        }

        /// <summary>
        /// Returns null when there are no keys at all, and an empty list when the offset is past
        /// the end.
        /// </summary>
        private IList<DataRow> ExtractKeys(int offset, int count)
        {
            if (_keyRows != null && _keyRows.Any())
            {
                return _keyRows.Skip(offset).Take(count).ToList();
            }

            return null;
        }

        /// <summary>
        /// At least 1 even when the configured query row limit is zero or negative.
        /// </summary>
        private int MaxKeysPerRequest()
        {
            return Math.Max(1, AlarmModel.Configuration.QueryRowLimit);
        }

        /// <summary>
        /// Only the first key result with rows is kept; once _keyRows is set, later data events are
        /// ignored.
        /// </summary>
        private void KeyDataReadyHandler(IDataReadyEventArgs args)
        {
            if (_isValid && args != null && args.UpdatedEvents != null && args.IsRefresh &&
                args.ReadyType != DataReadyType.Nothing && _keyRows == null)
            {
                Logger.Write("AlarmBrowseManager", "New key rows", 30, TraceEventType.Verbose, "AlarmModel");
                _keyRows = args.UpdatedEvents.ToList();
            }
        }

        /// <summary>
        /// Deletes a range of rows, only in Summary views that have records. Each key's SUMMARYID
        /// and CLUSTER build a Summary filter for that cluster with the view's area and category
        /// filters, the command deletes that one record, and the key then leaves _keyRows.
        /// Afterwards the count, page index and cache are updated, and the current page is fetched
        /// and bound again.
        /// </summary>
        private IEnumerator<ITask> DeleteRowsTask(int startIndex, int count)
        {
            if (_isSummary && TotalNumberOfRecords > 0)
            {
                var startAt = startIndex;
                var size = (int)TotalNumberOfRecords;

                // size is an end index, not a length. Example: startIndex 10, count 5 and 100
                // records give size min(15, 100) = 15, so keys 10 to 14 are deleted; count -1
                // keeps size 100 and deletes from 10 to the end.
                if (count != -1)
                {
                    // never go beyond the stored list of keys -- so that we don't overlap into a range.
                    size = Math.Min(startAt + count, size);
                }

                // never go beyond the keys we have left.
                size = Math.Min(size, (int) TotalNumberOfRecords);

                // create a command object to do the remove with
                IAlarmCommand cmd = AlarmModel.CreateCommand(Session);

                // Without the key list or a command, nothing is deleted and the view is not bound
                // again.
                if (_keyRows != null && cmd != null)
                {
                    IList<DataRow> rows = ExtractKeys(startAt, size - startAt);

                    foreach (var row in rows)
                    {
                        // execute removes and remove requested records from
                        // the current key list.
                        int summaryId = (int) row["SUMMARYID"];
                        string cluster = (string) row["CLUSTER"];

                        var delFilter = new AlarmFilter(TaskQueue, FilterType.Summary, null, null, null, cluster, -1, ((IAreaFilterable)_browseView.Filter).AreaFilterAsString, ((ICategoryFilterable)_browseView.Filter).CategoryFilterAsString, this.AlarmModel.TranslationDictionary);
                        var delTask = cmd.Delete(delFilter, summaryId);

                        if (delTask == null)
                        {
                            //Need to exit so that we do not enqueue the BindTask
                            yield break;
                        }

                        yield return delTask;

                        // After a release, the task ends before removing the row, and the code
                        // below does not run.
                        if (!_isValid)
                        {
                            yield break;
                        }

                        _keyRows.Remove(row);
                    }

                    // Recounting updates TotalPages, and reassigning the same index then clamps it
                    // to the new last page and prunes the cache; e.g. deleting down to 400 records
                    // moves page 1 to page 0.
                    TotalNumberOfRecords = _keyRows.LongCount();

                    PageIndex = _currentPageIndex;
                    // The pages held still show the deleted rows; they go, so the page is fetched anew.
                    _pages.Clear();

                    // FetchCompletedPage reads PageIndex and the view's filter when the task runs,
                    // so it picks up the clamped index.
                    var bindTask = new IterativeTask<IList>(TaskQueue, FetchCompletedPage);
                    yield return bindTask;

                    if (_isValid)
                    {
                        BindView(_browseView, bindTask.Prop1, DataReadyType.PageValid, true);
                    }
                }
            }
        }

        /// <summary>
        /// Adapts FetchPageData to the one-argument task delegate, fetching the current page with
        /// the view's current filter.
        /// </summary>
        private IEnumerator<ITask> FetchCompletedPage(IterativeTask<IList> t)
        {
            return FetchPageData(t, PageIndex, _browseView.Filter);
        }
    }
}
