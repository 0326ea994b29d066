namespace JaldeMex.Alarm.Client.Adaptor
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Xml.Linq;
    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Client.Model;
    using JaldeMex.Alarm.Client.Model.Interfaces;

    /// <summary>
    /// A synchronous adaptor class for JaldeMex.Alarm.Client API
    /// </summary>
    public partial class LegacyAdaptor : IDisposable
    {
        #region Events
        /// <summary>
        /// Event handler for AlarmCountUnblockedEvent
        /// </summary>
        public AlarmCountUnblockEventHandler AlarmCountUnblockedEvent;

        /// <summary>
        /// Event handler for UserSessionConnectionStatus change
        /// </summary>
        public ConnectionStatusEventHandler UserSessionConnectionStatusEventHandler;

        /// <summary>
        /// Event handler for DisplaySession ServerLocale change
        /// </summary>
        public ServerLocaleChangedEventHandler DisplaySessionServerLocaleChanged;

        #endregion

        #region fields
        /// <summary>
        /// The model every filter and view is created from. Handle methods return failure values
        /// when it is null.
        /// </summary>
        private IAlarmModel m_alarmModel;
        private Dictionary<string, string> m_FieldTranslation;
        private SortedDictionary<string, int> m_StateDictionary;
        private HandleManager<short, IAlarmFilter> m_alarmFilters;
        private HandleManager<short, IAlarmView> m_alarmViews;
        /// <summary>
        /// Reverse map from view to the runtime's GUI control block handle. It is filled only when
        /// CreateViewHnd gets an hCntl other than -1, and emptied per view by DeleteViewHnd.
        /// </summary>
        private Dictionary<IAlarmView, short> m_alarmControlBlocks;
        private Dictionary<short, int> m_alarmViewPositions;
        private Dictionary<short, AlarmData> m_alarmViewData;
        private HandleManager<short, IRowFilterSession> m_filterSessions;
        private Dictionary<ITask, short> m_commands;
        private Dictionary<ITask<IAlarmRow>, object> m_getTagByRecordNumberTasks;
        private Dictionary<string, IAlarmFilter> m_namedAlarmFilters;
        private Dictionary<string, short> m_linkedNamedFilters;
        private Dictionary<Tuple<short, short>, List<string>> m_namedAlarmFiltersDestroyOnCondition;
        private Dictionary<ITask, short> m_blockedCicodeTasks;
        private Dictionary<short, List<short>> m_editSessionDependantHandles;
        private Dictionary<string, IUserConnectionSessionProxy> m_userSessions;
        private IUserConnectionSessionProxy m_userSession;
        private static RuntimeCallbackForGetBooleanArray m_AlarmClientGetDefaultUserArea;
        private bool m_isValid = false;
        private EventQueueManager m_eventQueueManager;
        private TaskEvent<DisplayViewReadyEventArgs> m_displayViewReady;
        private TaskEvent<CommandCompletedArgs> m_commandCompleted;
        private TaskEvent<GetTagByRecordNumberCompletedArgs> m_getTagByRecordNumberCompleted;
        private TaskEvent<ClearAlarmFilterNameArgs> m_clearAlarmFilterName;
        private TaskEvent<UnblockCicodeArgs> m_blockedCicodeCompleted;
        private ITaskQueue m_callbackTaskQueue;
        /// <summary>
        /// One entry per view: the view handle, the caller's queue and the caller's callback.
        /// RegisterViewCallBack refuses a second entry for the same view.
        /// </summary>
        private Dictionary<IAlarmView, Tuple<short, ITaskQueue, AlarmViewReadyEventHandler>> m_alarmViewReadyCallbacks;
        private Dictionary<ServerPropertyType, IServerProperty> m_serverProperties;

        private AlarmCountManager<LegacyAdaptorAlarmCount> m_alarmCountManager;
        private Dictionary<int, LegacyAdaptorAlarmCount> m_countSessionsByID;
        private Dictionary<LegacyAdaptorAlarmCount, List<short>> m_blockedCicode;
        private IFilterParser m_filterParser;
        private static RuntimeCallbackForGetBooleanArray m_AlarmClientGetShowAlarmCategories;
        private static RuntimeCallbackForGetBooleanArray m_AlarmClientGetShowSummaryCategories;

        // The filter string of the category that need to be shown.
        private string m_showAlarmCategoryFilterString;
        /// <summary>
        /// Category filter string applied to new Summary views whose filter has no category filter
        /// yet. The field above does the same for Alarm views.
        /// </summary>
        private string m_showSummaryCategoryFilterString;
        #endregion

        #region Public Properties
        /// <summary>
        /// Property to expose the single static instance of LegacyAdaptor
        /// </summary>
        public static LegacyAdaptor Instance
        {
            get
            {
                // Null until Initialize runs, and again after ReleaseInstance.
                return m_instance;
            }
        }
        /// <summary>
        /// Property to the task queue used by LegacyAdaptor
        /// </summary>
        public ITaskQueue TaskQueue
        {
            get
            {
                // OnDisplayViewReady and OnViewReady are registered on this queue, so view-ready
                // handlers run here rather than on the caller's thread.
                return this.m_callbackTaskQueue;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Initialise the LegacyAdaptor
        /// </summary>
        /// <param name="model">A reference to the model being used</param>
        /// <param name="taskQueue">reference to a task queue for model operations</param>
        /// <returns>
        ///   <c>true</c> if all goes well
        /// </returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool Initialize(IAlarmModel model, ITaskQueue taskQueue)
        {
            // Only the first call builds the instance. On later calls the model and taskQueue
            // arguments are ignored until ReleaseInstance clears it.
            if (m_instance == null)
            {
                m_instance = new LegacyAdaptor(model, taskQueue);
            }

            // Always true, including when an instance already existed. The U1 marshalling gives
            // native callers a one-byte boolean.
            bool result = true;
            return result;
        }

        /// <summary>
        /// Release the LegacyAdaptor
        /// </summary>
        public static void ReleaseInstance()
        {
            if (m_instance != null)
            {
                // The instance is disposed before the static reference is cleared, so the next
                // Initialize builds a fresh one.
                IDisposable c = m_instance as IDisposable;
                if (c != null)
                {
                    c.Dispose();
                }

                m_instance = null;
            }
        }

        /// <summary>
        /// Release the object
        /// </summary>
        /// <remarks>
        /// The returned task must be enqueued
        /// </remarks>
        /// <returns>
        /// A task that may be enqueued to perform the release
        /// </returns>
        public ITask Release()
        {
            ITask task = null;
            // Nothing is released here. The work runs only when the caller enqueues the returned
            // task.
            task = new Task(this.m_callbackTaskQueue, this.ReleaseTask);
            return task;
        }

        /// <summary>
        /// Hack - KDB doesn't have controlblock except in Cicode, so we need to store our own mapping
        /// </summary>
        /// <param name="alarmView">AlarmView to find matching control block handle</param>
        /// <returns>control block handle for matching alarm view</returns>
        public short GetControlBlockHandle(IAlarmView alarmView)
        {
            short handle;

            // A view that is not in the map yields 0, not -1, because TryGetValue writes the
            // default value on a miss. -1 is returned only when the view or the map is null.
            short hCntl = -1;
            if (null != alarmView && null != m_alarmControlBlocks)
            {
                m_alarmControlBlocks.TryGetValue(alarmView, out hCntl);
            }

            handle = hCntl;
            return handle;
        }

        /// <summary>
        /// Provide a formatted method name for logging
        /// </summary>
        /// <param name="method">method name</param>
        /// <returns>formatted method name</returns>
        public static FormatHelper FormattedMethodName(string method)
        {
            // The method name is left-aligned and padded to 64 characters so log columns line up.
            // For example, "X" becomes "X" followed by 63 spaces.
            return FormatHelper.Create("{0,-64}", method);
        }
        #endregion

        #region Internal utilities
        /// <summary>
        /// Build the Alias for AlarmCount based on sFilterText and type
        /// </summary>
        /// <param name="sFilterText">the Filter Text string</param>
        /// <param name="type">the Filter Type</param>
        /// <param name="countType">the Alarm Count Type</param>
        /// <returns>The built alarm count alias</returns>
        public static string BuildAlarmCountAlias(string sFilterText, FilterType type, AlarmCountType countType)
        {
            StringBuilder sb = null;
            sb = new StringBuilder();
            // The alias has the form "<filter text>:<FilterType>:<AlarmCountType>". For example,
            // "Area=1", FilterType.Alarm and a count type C give "Area=1:Alarm:C". The same three
            // inputs always give the same alias.
            sb.AppendFormat("{0}:{1}:{2}", sFilterText, type, countType);
            return sb.ToString();
        }
        #endregion

        #region terminal server interface
        /// <summary>
        /// Create a view model handle for the given TorlerenGUI control block handle
        /// </summary>
        /// <param name="hCntl">GUI control block handle.</param>
        /// <param name="viewType">view type</param>
        /// <param name="hAlarmFilter">filter handle</param>
        /// <returns>
        ///   <c>handle </c> result handle
        /// </returns>
        public short CreateViewHnd(short hCntl, AlarmViewType viewType, short hAlarmFilter)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::CreateViewHnd"), FormatHelper.Create(" hCntl={0} viewType={1} hAlarmFilter={2}", hCntl, viewType, hAlarmFilter));

            IAlarmFilter filter = null;
            ITask<AlarmError> areaTask;
            ITask<AlarmError> categoryTask;
            ITask<AlarmError> statusTask;
            IAlarmView view;
            ITask taskDispose;
            IDisplayView displayView = null;
            string areaFilter = null;
            string showAlarmCategoryFilterString = null;
            string showSummaryCategoryFilterString = null;

            // -1 is the failure value. It is returned when the model, the user session or the
            // filter is missing, or when no handle can be allocated.
            short handle = -1;
            areaTask = null;
            categoryTask = null;
            statusTask = null;
            view = null;
            taskDispose = null;

            if (null != this.m_alarmModel && null != this.m_userSession)
            {
                filter = this.GetFilter(hAlarmFilter);
                if (null != filter)
                {
                    // The default user area filter is always written over any area filter already
                    // on the filter. Execute runs the task synchronously before the view is
                    // created.
                    areaFilter = this.GetDefaultUserAreaFilterString();
                    areaTask = filter.SetAreaFilterAsString(areaFilter);
                    if (null != areaTask)
                    {
                        areaTask.Execute();
                    }

                    // A category filter is supplied only when the filter has none, so a category
                    // set by the caller is kept. Filter types other than Alarm and Summary get no
                    // default category.
                    if (null == filter.CategoryFilterAsString)
                    {
                        if (FilterType.Alarm == filter.Type)
                        {
                            showAlarmCategoryFilterString = this.GetShowAlarmCategoryFilterString();
                            categoryTask = filter.SetCategoryFilterAsString(showAlarmCategoryFilterString);
                            if (null != categoryTask)
                            {
                                categoryTask.Execute();
                            }
                        }
                        else if (FilterType.Summary == filter.Type)
                        {
                            showSummaryCategoryFilterString = this.GetShowSummaryCategoryFilterString();
                            statusTask = filter.SetCategoryFilterAsString(showSummaryCategoryFilterString);
                            if (null != statusTask)
                            {
                                statusTask.Execute();
                            }
                        }
                    }

                    view = this.m_alarmModel.CreateView(filter, viewType, this.m_userSession);
                    if (null != view)
                    {
                        // HandleManager returns -1 when it cannot hand out a handle. In that case
                        // the new view is released through its own task, so the caller gets -1 and
                        // no view is left behind.
                        handle = this.m_alarmViews.Add(view);
                        if (handle == -1)
                        {
                            taskDispose = view.Release();
                            if (null != taskDispose)
                            {
                                taskDispose.Enqueue();
                            }
                        }
                        else
                        {
                            // -1 means the caller has no GUI control block, so no entry is made in
                            // the reverse map.
                            if (-1 != hCntl)
                            {
                                this.m_alarmControlBlocks.Add(view, hCntl);
                            }

                            displayView = view as IDisplayView;
                            if (null != displayView)
                            {
                                // Only views that are display views get the display view-ready
                                // forwarding. DeleteViewHnd unregisters the same handler.
                                displayView.ViewReady.Register(this.m_callbackTaskQueue, this.OnDisplayViewReady);
                            }
                        }
                    }
                }
            }

            return handle;
        }

        /// <summary>
        /// Get the Fields of an Alarm Filter
        /// </summary>
        /// <param name="hAlarmFilter">AlarmFilter handle</param>
        /// <returns>
        /// fields
        /// </returns>
        public IList<string> GetFieldList(short hAlarmFilter)
        {
            IAlarmFilter filter = null;

            filter = this.m_alarmFilters.Find(hAlarmFilter);
            if (null != filter)
            {
                return filter.FieldNameList;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Update filter and view
        /// </summary>
        ///
        /// <param name="filterHandle">AlarmFilter handle</param>
        /// <param name="viewHandle">AlarmView handle</param>
        /// <param name="displayType">AlarmDisplay type</param>
        /// <param name="filters">Row filters(single or multiple filters), separated by ', '.
        ///        Row filter format filtername = filtervalue, where filtername
        ///        is the property name of an active row object and filtervalue
        ///        is the filter value in a valid filter string format, see Filter
        ///        string formating for more information. If filtername is string
        ///        the the comparison operator is a Like operator to match the         value
        ///        to case insensitve string pattern of the value inside field
        ///        filter. Please see RowFilter class for more details. The comparison
        ///        is case-sensitive
        /// </param>
        /// <param name="fields">An array of fields that in the row object. the field name are case                  sensitive.</param>
        /// <param name="orderKeys">List of fields on which to order by. Examples are Value ASC,                        then Name DESC. ORDER BY format in the string ","             is the delimter. The comparison is case insensitive</param>
        /// <param name="clusterNames">Cluster name filter</param>
        /// <returns>
        ///   <c>true</c> if all goes well
        /// </returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool UpdateFilterAndView(short filterHandle, short viewHandle, AlarmDisplayType displayType, string filters, string fields, string orderKeys, string clusterNames)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::UpdateFilterAndView"), FormatHelper.Create(" filterHandle={0} viewHandle={1} displayType={2} filters={3} fields={4} orderKeys={5} clusterNames={6}", filterHandle, viewHandle, displayType, filters, fields, orderKeys, clusterNames));

            IAlarmFilter filter = null;
            ITask<AlarmError> task = null;
            Boolean result = false;

            // Negative handles are rejected before any lookup.
            if (null != this.m_alarmModel && 0 <= filterHandle)
            {
                filter = m_alarmFilters.Find(filterHandle);
                if (null != filter)
                {
                    FilterModifiedEventArgs args;

                    args = FilterModifiedEventArgs.CreateBuilder(filter)
                        .TypeCheckDefault(this.DisplayTypeToFilterType(displayType))
                        .RowFiltersCheckDefault(filters)
                        .FieldNamesCheckDefault(fields)
                        .OrderbyKeysCheckDefault(orderKeys)
                        .ClusterNamesCheckDefault(clusterNames)
                        .Args;
                    // The builder takes the filter's current settings and the supplied values.
                    // UpdateProperties applies them in one task, which runs synchronously here.
                    task = filter.UpdateProperties(args);
                    task.Execute();
                    // Success means exactly AlarmError.NoError. Any other error code returns
                    // false.
                    result = (AlarmError.NoError == task.Prop1) ? true : false;
                }
            }

            return result;
        }

        /// <summary>
        /// Makes a filter of a display type and gives it a handle that views and updates use; -1 when the filter does not parse.
        /// </summary>
        public short CreateFilterHnd(AlarmDisplayType displayType, string filters, string fields, string orderKeys, string clusterNames)
        {
            IAlarmFilter filter = AlarmCreateFilter(DisplayTypeToFilterType(displayType), filters, fields, orderKeys, clusterNames, true);
            return null == filter ? (short)-1 : this.m_alarmFilters.Add(filter);
        }

        /// <summary>
        /// Delete a filter
        /// </summary>
        /// <param name="handle">AlarmFilter handle</param>
        /// <returns>
        /// <c>true</c> if all goes well
        /// </returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteFilterHnd(short handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::DeleteFilterHnd"), FormatHelper.Create(" handle={0}", handle));

            bool result = false;
            IAlarmFilter tmpFilter = null;

            // Negative handles are rejected. A handle that is not found also returns false.
            if (0 <= handle)
            {
                tmpFilter = this.GetFilter(handle);
                if (null != tmpFilter)
                {
                    // Only the handle mapping is removed here. The filter object is not released
                    // by this method.
                    this.m_alarmFilters.Remove(handle);

                    // Return SUCCESS
                    result = true;
                }
            }

            return result;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteViewHnd(short handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::DeleteViewHnd"), FormatHelper.Create(" handle={0}", handle));

            bool result = false;
            IAlarmView view = null;
            ITask task = null;
            IDisplayView displayView = null;

            // Views are rejected when the handle is negative or the view table is not set up.
            if (0 <= handle && null != this.m_alarmViews)
            {
                view = this.GetView(handle);
                if (null != view)
                {
                    // The handle and the control block entry are removed first, so no lookup can
                    // reach the view while it is being released. The display handler is
                    // unregistered before the release task is enqueued.
                    this.m_alarmViews.Remove(handle);
                    this.m_alarmControlBlocks.Remove(view);
                    displayView = view as IDisplayView;
                    if (null != displayView)
                    {
                        displayView.ViewReady.Unregister(this.OnDisplayViewReady);
                    }

                    task = view.Release();
                    if (null != task)
                    {
                        // The release is enqueued, not executed, so it finishes after this method
                        // returns.
                        task.Enqueue();
                    }

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Set Display View Row Count
        /// </summary>
        /// <param name="handle">AlarmView handle</param>
        /// <param name="rowCount">number of rows on a page</param>
        /// <returns>
        /// <c>true</c> if all goes well
        /// </returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetDisplayViewRowCount(short handle, int rowCount)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::SetDisplayViewRowCount"), FormatHelper.Create(" handle={0} rowCount={1}", handle, rowCount));

            IAlarmView view = null;
            IDisplayView displayView = null;
            view = GetView(handle);
            if (null != view)
            {
                // This is a direct cast, so a view that is not an IDisplayView throws
                // InvalidCastException. The null check that follows never fails for a non-null
                // view.
                displayView = (IDisplayView)view;
                if (null != displayView)
                {
                    displayView.RowCount = rowCount;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Get RowCount of a Display View
        /// </summary>
        /// <param name="handle">View handle</param>
        /// <returns>
        /// row count
        /// </returns>
        public int GetDisplayViewRowCount(short handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::GetDisplayViewRowCount"), FormatHelper.Create(" handle={0}", handle));

            IAlarmView view = null;
            // -1 is returned when the handle does not resolve to a view.
            int result = -1;
            IDisplayView displayView = null;
            view = GetView(handle);
            if (null != view)
            {
                // This direct cast throws for views that are not display views.
                displayView = (IDisplayView)view;
                result = displayView.RowCount;
            }

            return result;
        }

        /// <summary>
        /// Set Display View Row Offset
        /// </summary>
        /// <param name="handle">AlarmView handle</param>
        /// <param name="rowOffset">start number row</param>
        /// <returns>
        /// <c>true</c> if all goes well
        /// </returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool SetDisplayViewRowOffset(short handle, int rowOffset)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::SetDisplayViewRowOffset"), FormatHelper.Create(" handle={0} rowOffset={1}", handle, rowOffset));

            IAlarmView view = null;
            IDisplayView displayView = null;
            bool result = false;

            view = GetView(handle);
            if (null != view)
            {
                // This direct cast throws for views that are not display views. The offset is
                // passed through without a range check.
                displayView = (IDisplayView)view;
                displayView.RowOffset = rowOffset;
                result = true;
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Get Display View Row Offset
        /// </summary>
        /// <param name="handle">AlarmView handle</param>
        /// <returns>start number row</returns>
        public int GetDisplayViewRowOffset(short handle)
        {
            IAlarmView view = null;
            // -1 is returned when the handle does not resolve to a view.
            int result = -1;
            IDisplayView displayView = null;

            view = this.GetView(handle);
            if (null != view)
            {
                displayView = (IDisplayView)view;
                result = displayView.RowOffset;
            }

            // The view's hash code is logged to tell views apart. 0 is logged when there is no
            // view.
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::GetDisplayViewRowOffset"), FormatHelper.Create(" handle={0} view={1} rowOffset={2}", handle, null == view ? 0 : view.GetHashCode(), result));

            return result;
        }

        /// <summary>
        /// Move the AlarmView to its first row
        /// </summary>
        /// <param name="handle">AlarmView handle</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool MoveFirst(short handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::MoveFirst"), FormatHelper.Create(" handle={0}", handle));

            // Offset 0 is the first row.
            bool rcSuccess = this.MoveTo(handle, 0);//go to the first row

            return rcSuccess;
        }

        /// <summary>
        /// Request the data in the AlarmView to be refreshed
        /// on a page by page base. When the refresh is completed
        /// then the CallBack is executed
        /// </summary>
        /// <param name="handle">AlarmView handle</param>
        public void RefreshView(short handle)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::RefreshView"), FormatHelper.Create(" handle={0}", handle));

            IAlarmView view = null;
            ITask<RefreshCompletedArgs> task = null;

            view = GetView(handle);
            if (null != view)
            {
                // The refresh task is only enqueued, so this returns before the refresh is done.
                // Completion is reported through the view's ready event.
                task = view.Refresh();
                if (null != task)
                {
                    task.Enqueue();
                }
            }
        }

        /// <summary>
        /// Change a view displayType, and update the underlier filter.
        /// </summary>
        /// <param name="handle">AlarmView handle</param>
        /// <param name="displayType">displayType of the view, Alarm, Event, Summary or Service?</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool UpdateViewHndDisplayType(short handle, AlarmDisplayType displayType)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::UpdateViewHndDisplayType"), FormatHelper.Create(" handle={0} displayType={1}", handle, displayType));

            IAlarmView view = null;
            bool rcSuccess = false;

            // AlarmDisplayType_INVALID is rejected here, before the view lookup.
            if (0 <= handle && null != this.m_alarmViews && AlarmDisplayType.AlarmDisplayType_INVALID != displayType)
            {
                view = this.GetView(handle);
                if (null != view)
                {
                    // The display type is applied to the view's own filter. That filter may also
                    // be in use by other views.
                    rcSuccess = this.UpdateFilterFromDisplayType(view.Filter, displayType);
                }
                else
                {
                    rcSuccess = false;
                }
            }
            else
            {
                rcSuccess = false;
            }

            return rcSuccess;
        }

        /// <summary>
        /// Register a callback for AlarmView Ready event
        /// </summary>
        /// <param name="handle">AlarmView handle</param>
        /// <param name="queue">TaskQueue for Callback</param>
        /// <param name="callback">CallBack</param>
        public void RegisterViewCallBack(short handle, ITaskQueue queue, AlarmViewReadyEventHandler callback)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::RegisterViewCallBack"), FormatHelper.Create(" handle={0}", handle));

            IAlarmView view = null;

            if (0 <= handle && null != this.m_alarmViews)
            {
                view = this.GetView(handle);
                if (null != view)
                {
                    try
                    {
                        // Only one callback is allowed per view. A second registration is logged
                        // and ignored, and the first callback stays in place.
                        if (!this.m_alarmViewReadyCallbacks.ContainsKey(view))
                        {
                            // The adaptor's OnViewReady is registered on its own callback queue.
                            // The caller's queue and callback are stored so that handler can
                            // forward to them.
                            view.ViewReady.Register(this.m_callbackTaskQueue, this.OnViewReady);
                            this.m_alarmViewReadyCallbacks.Add(view, new Tuple<short, ITaskQueue, AlarmViewReadyEventHandler>(handle, queue, callback));
                        }
                        else
                        {
                            Logger.Write("try to register twice same alarm view.", 0, TraceEventType.Error, LegacyAdaptor.LoggingCategory);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        Logger.Write("try to register twice same event.", 0, TraceEventType.Error, LegacyAdaptor.LoggingCategory);
                    }
                }
            }
        }

        /// <summary>
        /// Unregister a callback for AlarmView Ready event
        /// </summary>
        /// <param name="handle">AlarmView handle</param>
        /// <param name="callback">CallBack</param>
        public void UnregisterViewCallBack(short handle, AlarmViewReadyEventHandler callback)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), LegacyAdaptor.FormattedMethodName("LegacyAdaptor::UnregisterViewCallBack"), FormatHelper.Create(" handle={0}", handle));

            IAlarmView view = null;

            if (0 <= handle && null != this.m_alarmViews)
            {
                view = this.GetView(handle);
                if (null != view)
                {
                    try
                    {
                        // The entry is looked up by view alone. The callback argument is not
                        // compared, so any callback removes the registration for this view.
                        if (this.m_alarmViewReadyCallbacks.ContainsKey(view))
                        {
                            view.ViewReady.Unregister(this.OnViewReady);
                            this.m_alarmViewReadyCallbacks.Remove(view);
                        }
                        else
                        {
                            Logger.Write("try to unregister twice same event or unregister an event which has not been registered.", 0, TraceEventType.Error, LegacyAdaptor.LoggingCategory);
                        }
                    }
                    catch (KeyNotFoundException)
                    {
                        Logger.Write("try to unregister twice same event or unregister an event which has not been registered.", 0, TraceEventType.Error, LegacyAdaptor.LoggingCategory);
                    }
                }
            }
        }
        #endregion
    }
}
