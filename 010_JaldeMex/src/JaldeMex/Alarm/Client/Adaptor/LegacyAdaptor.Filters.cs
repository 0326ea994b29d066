#define DEBUG

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Adaptor 
{
    /// <summary>
    /// The Facade on the SCL layer.
    /// Subscribes on a view, unsubscribes.
    /// It keeps a history of the last alarms pushed into the client
    /// when it receives the callbacks after checking the history
    /// it queries the client for alarms added since the last time it checked. 
    /// As soon as it finds the alarm that it last send to cicode it stops the query and ends the callback,
    /// </summary>
    public partial class LegacyAdaptor : IDisposable
    {
        #region Cluster Changed methods
        /// <summary>
        /// Function called when cluster has changed.
        /// The client session sends an event
        /// </summary>
        public void OnClusterChanged()
        {
            //refresh count
            AlarmCountFlush();
        }
        #endregion
        #region Archive Methods

        /// <summary>
        /// Runs a mount command with specified parameters.
        /// </summary>
        /// <param name="sVolumePath"> path to volume </param>
        /// <param name="hCommandCode"> hnd for calling code </param>
        /// <returns> true if the mount command was pushed to model </returns>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool Mount(string sVolumePath, short hCommandCode)
        {
            ITask commandTask = null;
            IArchiveCommand command = null;

            CommandStatus cs = CommandStatus.InternalError;
            command = m_alarmModel.CreateArchiveCommand((IUserConnectionSession)m_userSession);
            if (null != command)
            {
                commandTask = command.Mount("TorlerenMountObject", sVolumePath);
                if (null != commandTask)
                {
                    // The task is stored together with its Cicode handle before it is enqueued.
                    // This means CommandCallBack can always find the handle, even if the task
                    // completes straight away.
                    m_commands.Add(commandTask, hCommandCode);
                    commandTask.Completed.Register(m_callbackTaskQueue, CommandCallBack);
                    commandTask.Enqueue();
                    // Success means only that the command was queued. The mount result itself
                    // arrives through CommandCallBack.
                    cs = CommandStatus.Success;
                }
            }
            return CommandStatus.Success == cs;
        }

        /// <summary>
        /// Runs a dismount command for the current archive.
        /// </summary>
        /// <param name="hCommandCode"> hnd for calling code </param>
        /// <returns> true if the dismount command was pushed to model </returns>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool Dismount(short hCommandCode)
        {
            ITask commandTask = null;
            IArchiveCommand command = null;

            CommandStatus cs = CommandStatus.InternalError;
            command = m_alarmModel.CreateArchiveCommand((IUserConnectionSession)m_userSession);
            if (null != command)
            {
                // Uses the same fixed mount object name as Mount, so a dismount acts on whatever
                // Mount last attached under that name.
                commandTask = command.Dismount("TorlerenMountObject");
                if (null != commandTask)
                {
                    m_commands.Add(commandTask, hCommandCode);
                    commandTask.Completed.Register(m_callbackTaskQueue, CommandCallBack);
                    commandTask.Enqueue();
                    cs = CommandStatus.Success;
                }
            }
            return CommandStatus.Success == cs;
        }
        #endregion

        #region Record methods
        /// <summary>
        /// Gets a task object through which you can query next record given a tag and possibly partial tag.
        /// </summary>
        /// <param name="currentRecord"> record to start search from </param>
        /// <param name="tag"> tag name. Can be empty or null. </param>
        /// <param name="name"> name. Can be empty or null. </param>
        /// <param name="description"> description. Can be empty or null. </param>
        /// <param name="cluster"> optional cluster </param>
        /// <param name="cicode"> hnd for calling code </param>
        /// <returns> task that returns next record number as a result </returns>
        public ITask<GetNextRecordNumberArgs> GetNextRecordNumberByTag(int currentRecord, string tag, string name, string description, string cluster, short cicode)
        {
            // Blank or whitespace-only criteria are dropped, and the rest are joined with ';'. For
            // example, tag "T1" with name "N" gives TAG="T1";NAME="N". If all three are blank, an
            // empty filter is passed on. Values are quoted but not escaped.
            List<string> filterArgs = new List<string>();
            if (!string.IsNullOrWhiteSpace(tag))
            {
                filterArgs.Add("TAG" + "=\"" + tag + "\"");
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                filterArgs.Add("NAME" + "=\"" + name + "\"");
            }
            if (!string.IsNullOrWhiteSpace(description))
            {
                filterArgs.Add("DESCRIPTION" + "=\"" + description + "\"");
            }
            var task = GetNextRecordNumber(currentRecord, string.Join(";", filterArgs.ToArray()), cluster, cicode);
            return task;
        }

        /// <summary>
        /// Gets information about the current alarm given a record number.
        /// This function sends an execute request. 
        /// </summary>
        /// <param name="rec"> record number </param>
        /// <param name="sCluster"> the cluster to get information from. If null maps to the local cluster. </param>
        /// <param name="vars"> variables structure (BALM_ALARM in Cicode) to update with information for alarm.</param>        
        /// <returns> false if there is no user session, or no task was created. </returns>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool GetTagByRecordNumber(int rec, string sCluster, object vars)
        {
            // if there is no user session, return false
            if (null == m_userSession)
            {
                return false;
            }

            //start the task to get the alarm details
            var task = ((IRecordQuery)m_userSession).GetTagByRecordNumber(rec, sCluster);
            if (null != task)
            {
                // vars is stored against the task and filled in by the callback, so it must stay
                // valid until the callback runs.
                m_getTagByRecordNumberTasks.Add(task, vars);
                task.Completed.Register(m_callbackTaskQueue, GetTagByRecordNumberCallback);
                task.Enqueue();
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region Filter methods
        /// <summary>
        /// Adds a filter session for specified alarm filter.
        /// </summary>
        /// <param name="parentCreateArgs"> arguments used to create a parent rowfilter session </param>
        /// <param name="filter"> the filter to translate </param>
        /// <param name="size"> max number of rows to present </param>
        /// <param name="cicodeHandle"> hnd for calling code </param>
        /// <returns> if non-null, tag 'BALF' for Cicode that contains information about the filter session created</returns>
        private CreateFilterSessionArgs AddFilterSession(CreateFilterSessionArgs parentCreateArgs, IAlarmFilter filter, int size, short cicodeHandle)
        {
            CreateFilterSessionArgs cfsa = null;
            var task = default(ITask<IRowFilterSessionCreateArgs>);
            // A missing filter still unblocks the waiting Cicode, with a -1 result, so the caller
            // is never left blocked.
            if (null == filter)
            {
                UnblockCicode(cicodeHandle, -1, 0, false);
                LoggingHelper.WriteLog(LoggingConstraint.Create(LoggingConstraint.NoCategory, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::AddFilterSession"),
                FormatHelper.Create(" Filter cannot be created because the alarm view or its filter could not be found."));
                return null;
            }
            // The args object is returned at once as the BALF tag. The session it describes is
            // filled in later, when AddFilterSessionCallback runs.
            cfsa = new CreateFilterSessionArgs(parentCreateArgs, cicodeHandle);
            task = filter.CreateRowFilterSession(this.TaskQueue, size, cfsa);
            task.Completed.Register(m_callbackTaskQueue, AddFilterSessionCallback);
            task.Enqueue();
            return cfsa;
        }

        /// <summary>
        /// Adds a filter session for alarm view specified by handle.
        /// </summary>
        /// <param name="handle"> alarm view handle </param>
        /// <param name="size"> max number of rows to present </param>
        /// <param name="cicodeHandle"> hnd for calling code </param>
        /// <returns> if non-null, tag 'BALF' for Cicode that contains information about the filter session created</returns>
        /// <remarks> the view must have been requested successfully to subscribe in the first place, otherwise the filter will be null.  </remarks>
        public CreateFilterSessionArgs AddFilterSession(short handle, int size, short cicodeHandle)
        {
            return AddFilterSession(null, handle, size, cicodeHandle);
        }

        /// <summary>
        /// Adds a filter session for alarm view specified by handle.
        /// </summary>
        /// <param name="parentCreateArgs"> arguments used to create a parent rowfilter session </param>
        /// <param name="handle"> alarm view handle </param>
        /// <param name="size"> max number of rows to present </param>
        /// <param name="cicodeHandle"> hnd for calling code </param>
        /// <returns> if non-null, tag 'BALF' for Cicode that contains information about the filter session created</returns>
        /// <remarks> the view must have been requested successfully to subscribe in the first place, otherwise the filter will be null.  </remarks>
        public CreateFilterSessionArgs AddFilterSession(CreateFilterSessionArgs parentCreateArgs, short handle, int size, short cicodeHandle)
        {
            IAlarmView view = null;
            IAlarmFilter filter = null;

            view = GetView(handle);
            filter = (null != view) ? (view.Filter) : null;

            return AddFilterSession(parentCreateArgs, filter, size, cicodeHandle);
        }

        /// <summary>
        /// Adds a filter session for the specified named filter.
        /// </summary>
        /// <param name="parentCreateArgs"> arguments used to create a parent rowfilter session </param>
        /// <param name="filterName"> Named filter to use. If null, will not attempt to find. </param>
        /// <param name="size"> max number of rows to present </param>
        /// <param name="cicodeHandle"> hnd for calling code </param>
        /// <returns> if non-null, tag 'BALF' for Cicode that contains information about the filter session created</returns>
        public CreateFilterSessionArgs AddFilterSession(CreateFilterSessionArgs parentCreateArgs, string filterName, int size, short cicodeHandle)
        {
            return AddFilterSession(parentCreateArgs, NamedAlarmFilterFind(filterName), size, cicodeHandle);
        }

        /// <summary>
        /// Removes a filter session for alarm view specified by handle.
        /// </summary>
        /// <param name="handle"> alarm view handle, or filter session handle </param>
        /// <remarks> In addition to removing the filter session also removes all dependant filter sessions (based on the parent-child relationship). </remarks>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool RemoveFilterSession(short handle)
        {
            List<short> depFilters;
            if (null != this.m_filterSessions)
            {
                if (null != this.GetFilterSession(handle))
                {
                    this.m_filterSessions.Remove(handle);
                    // Dependant handles are removed from the map before recursing, so a dependant
                    // that lists this handle again finds no session and stops. The recursion
                    // handles chains of any depth.
                    if (this.m_editSessionDependantHandles.TryGetValue(handle, out depFilters))
                    {
                        this.m_editSessionDependantHandles.Remove(handle);
                        foreach (var filter in depFilters)
                        {
                            this.RemoveFilterSession(filter);
                        }
                    }
                    LoggingHelper.WriteLog(LoggingConstraint.Create(TraceCategories.Status, TraceEventType.Information, "AlarmClient"),
                        FormattedMethodName("LegacyAdaptor::RemoveFilterSession"), FormatHelper.Create(" handle={0}", handle));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the RowFilterSession with the specified handle.
        /// </summary>
        /// <param name="handle"> alarm view handle, or filter session handle </param>
        /// <returns> The filter session with the specified handle, or null if not found.
        /// The filter session has a populated Browser and/or Builder depending on
        /// how the session was requested. </returns>
        public IRowFilterSession GetFilterSession(short handle)
        {
            return this.m_filterSessions.Find(handle);
        }

        /// <summary>
        /// Common method that commits a block of rows from the target row filter session.
        /// </summary>
        /// <param name="parentCommitArgs"> arguments used to commit a parent rowfilter session </param>
        /// <param name="hSession">  Handle to row filter session to commit. </param>
        /// <param name="hCicode">   Handle to callback function (optional, set to -1) </param>
        /// <returns> false if the session or its builder is missing, or no commit task was created. </returns>
        /// <remarks> this method triggers a new commit on each filter that is dependant. </remarks>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        private bool CommitFilterEditSession(CommitFilterArgs parentCommitArgs, short hSession, short hCicode)
        {
            ITask<ICommitFilterArgs> task = null;
            IRowFilterSession session = null;
            IRowFilterBuilder builder;
            IRowFilterSession depSession;
            IRowFilterBrowser browser = null;
            IRowFilterBuilder child = null;
            CommitFilterArgs cfa = null;
            List<short> dependantSessions = null;
            string text = null;

            session = Instance.GetFilterSession(hSession);
            if (null != session)
            {
                child = session.Builder;
                if (null != child)
                {
                    cfa = new CommitFilterArgs(parentCommitArgs, hCicode);
                    task = child.CommitFilter(cfa);
                    if (null != task)
                    {
                        browser = session.Browser;
                        // Dependant sessions get this session's complete filter text as their
                        // partial filter, and are then committed recursively with no Cicode
                        // handle. This all happens before this session's own task is enqueued.
                        if ((null != browser) && ( this.m_editSessionDependantHandles.TryGetValue(hSession, out dependantSessions))) 
                        {
                            text = browser.CompleteFilter;
                            foreach (var sessionHandle in dependantSessions) 
                            {
                                depSession = Instance.GetFilterSession(sessionHandle);
                                builder = (null != depSession) ? (depSession.Builder) : (null);
                                if (null != builder)
                                {
                                    builder.SetPartialFilter(text);
                                }
                                this.CommitFilterEditSession(cfa, sessionHandle, -1);
                            }
                        }
                        // With hCicode of -1 the commit runs unobserved. Otherwise the handle is
                        // recorded against the task, so the completion callback can unblock the
                        // waiting Cicode.
                        if (hCicode != -1)
                        {
                            m_blockedCicodeTasks.Add(task, hCicode);
                            task.Completed.Register(m_callbackTaskQueue, CommitFilterEditSessionCallback);
                        }
                        task.Enqueue();
                        return true; 
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Requests the row filter session specified to commit the block of rows it has cached.
        /// </summary>
        /// <param name="hSession">  Handle to row filter session to commit. </param>
        /// <param name="hCicode">   Handle to callback function (optional, set to -1) </param>
        /// <returns> false if the session or its builder is missing, or no commit task was created. </returns>
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool CommitFilterEditSession(short hSession, short hCicode)
        {
            return CommitFilterEditSession(null, hSession, hCicode);
        }
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool HasRowFilter(short hnd)
        {
            string str = null;
            IAlarmFilter filter = null;

            str = null;
            filter = GetFilter(hnd);
            str = (null != filter) ? (filter.RowFiltersAsString) : (null);
            // True only when the filter exists and its row-filter string is not empty.
            return (null != str) && (0 < str.Length);
        }
        #endregion

        #region Named filter methods
        public void OnInternalEventObserved(Tuple<short, short> condition)
        {
            List<string> names = null;
            List<string> filters = null;
            bool namedFilterCondition;

            if (null != condition)
            {
                namedFilterCondition = false;
                if (this.m_namedAlarmFiltersDestroyOnCondition != null)
                {
                    if (this.m_namedAlarmFiltersDestroyOnCondition.TryGetValue(condition, out names))
                    {
                        // Copies the list first because NamedAlarmFilterDestroy removes names from
                        // these same lists while the loop runs.
                        filters = new List<string>(names);
                        namedFilterCondition = true;
                    }
                }
                if (namedFilterCondition)
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(TraceCategories.Status, TraceEventType.Information, "AlarmClient"),
                        FormattedMethodName("LegacyAdaptor::OnInternalEventObserved"), FormatHelper.Create(" condition=({0},{1})", condition.Item1, condition.Item2));
                }
                if (null != filters)
                {
                    foreach (var filter in filters)
                    {
                        NamedAlarmFilterDestroy(filter, -1);
                    }
                    // The condition entry is removed only after its filters are destroyed. An
                    // entry whose list has emptied is still matched, and is then removed here.
                    this.m_namedAlarmFiltersDestroyOnCondition.Remove(condition);
                }
            }
        }
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool NamedAlarmFilterCreate(string alarmFilterName)
        {
            IAlarmFilter alarmFilter = null;
            LoggingHelper.WriteLog(LoggingConstraint.Create(TraceCategories.Status, TraceEventType.Information, "AlarmClient"), 
                FormattedMethodName("LegacyAdaptor::NamedAlarmFilterCreate"), 
                FormatHelper.Create(" alarmFilterName={0} exists={1}", alarmFilterName != null ? alarmFilterName : "<null>", NamedAlarmFilterExists(alarmFilterName)));
            // Names are unique regardless of case, since the dictionary uses
            // InvariantCultureIgnoreCase. A duplicate create returns false and leaves the existing
            // filter in place.
            if (alarmFilterName == null || NamedAlarmFilterExists(alarmFilterName))
            {
                return false;
            }
            FilterType ft = FilterType.Unknown;
            string mask = String.Empty;
            // Create an empty filter
            alarmFilter = AlarmCreateFilter(ft, mask, mask, null, null, true);
            if (null == alarmFilter)
            {
                return false; // create failed
            }
            if (m_namedAlarmFilters == null)
            {
                m_namedAlarmFilters = new Dictionary<string, IAlarmFilter>(StringComparer.InvariantCultureIgnoreCase);
            }
            m_namedAlarmFilters[alarmFilterName] = alarmFilter;
            return true;
        }
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool NamedAlarmFilterDestroy(string alarmFilterName, short cicodeHandle)
        {
            ITask unsubscribeTask;
            IAlarmFilter alarmFilter = null;
            LoggingHelper.WriteLog(LoggingConstraint.Create(TraceCategories.Status, TraceEventType.Information, "AlarmClient"),
                FormattedMethodName("LegacyAdaptor::NamedAlarmFilterDestroy"), FormatHelper.Create(" alarmFilterName={0} exists={1}",
                alarmFilterName != null ? alarmFilterName : "<null>", NamedAlarmFilterExists(alarmFilterName)));
            if (alarmFilterName == null || m_namedAlarmFilters == null)
            {
                return false;
            }
            if (!m_namedAlarmFilters.TryGetValue(alarmFilterName, out alarmFilter))
            {
                return false;
            }

            // Removal and ClearFilterNameInALMCB come before the unsubscribe, so a filter being
            // torn down can no longer be found by name.
            if (!m_namedAlarmFilters.Remove(alarmFilterName))
            {
                System.Diagnostics.Debug.Assert(m_namedAlarmFilters.Remove(alarmFilterName));
            }
            ClearFilterNameInALMCB(alarmFilterName);

            unsubscribeTask = alarmFilter.SendUnsubscribe();
            System.Diagnostics.Debug.Assert(null != unsubscribeTask);
            if (cicodeHandle != -1)
            {
                m_blockedCicodeTasks.Add(unsubscribeTask, cicodeHandle);
                unsubscribeTask.Completed.Register(m_callbackTaskQueue, NamedAlarmFilterDestroyCallback);
            }
            unsubscribeTask.Enqueue();

            // remove tie to condition.
            if (m_namedAlarmFiltersDestroyOnCondition != null)
            {
                foreach (var kv in m_namedAlarmFiltersDestroyOnCondition)
                {
                    kv.Value.Remove(alarmFilterName);
                }
            }
            return true;
        }
        public void NamedAlarmFilterDestroyOn(string alarmFilterName, Tuple<short, short> condition)
        {
            if ((alarmFilterName != null) && (condition != null))
            {
                // add new condition if needed.
                if (!m_namedAlarmFiltersDestroyOnCondition.ContainsKey(condition))
                {
                    m_namedAlarmFiltersDestroyOnCondition.Add(condition, new List<string>());
                }

                // add the named alarm filter
                m_namedAlarmFiltersDestroyOnCondition[condition].Add(alarmFilterName);
            }
        }
        [return: MarshalAsAttribute(UnmanagedType.U1)]
        public bool NamedAlarmFilterExists(string alarmFilterName)
        {
            if ((alarmFilterName != null) && (m_namedAlarmFilters != null) && m_namedAlarmFilters.ContainsKey(alarmFilterName))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets a <see cref="IAlarmFilter"/> given a filter name.
        /// </summary>
        /// <param name="alarmFilterName">name of filter</param>
        /// <returns>a <see cref="IAlarmFilter"/> or null if not found</returns>
        public IAlarmFilter NamedAlarmFilterFind(string alarmFilterName)
        {
            IAlarmFilter result = null;
            if ((alarmFilterName != null) && (m_namedAlarmFilters != null) && m_namedAlarmFilters.TryGetValue(alarmFilterName, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Links the filter of view <paramref name="hView"/> to the named filter, so the view follows
        /// the rows it selects (row filters, areas and categories) and keeps its own type,
        /// fields and order. A null name unlinks the view. The link runs as a task; when it completes,
        /// NamedAlarmFilterLinkCallback unblocks the Cicode task <paramref name="hCicode"/>.
        /// </summary>
        /// <returns>0 when the link was started; 274 for an unknown view or filter name.</returns>
        public short NamedAlarmFilterLink(short hView, string alarmFilterName, short hCicode)
        {
            IAlarmView alarmView = GetView(hView);
            IAlarmFilter namedFilter = NamedAlarmFilterFind(alarmFilterName);
            ITask<bool> task = null;
            if ((null != alarmView) && ((null == alarmFilterName) || (null != namedFilter)))
            {
                task = alarmView.Filter.LinkTo(namedFilter, new FilterModifiedEventFlags(FilterModifiedEventType.RowFilters,
                    FilterModifiedEventType.AreaFilter, FilterModifiedEventType.CategoryFilter));
            }
            if (null == task)
            {
                return 274;
            }
            if (null != alarmFilterName)
            {
                m_linkedNamedFilters[alarmFilterName] = hView;
            }
            m_blockedCicodeTasks.Add(task, hCicode);
            task.Completed.Register(m_callbackTaskQueue, NamedAlarmFilterLinkCallback);
            task.Enqueue();
            return 0;
        }
        #endregion

        #region Probe methods 
        public IConnectionStatus FindConnectionStatus(string userName)
        {
            IUserConnectionSessionProxy session = null;

            LoggingHelper.WriteLog(LoggingConstraint.Create(TraceCategories.Status, TraceEventType.Information, "AlarmClient"), 
                FormattedMethodName("LegacyAdaptor::FindConnectionStatus"), FormatHelper.Create(" userName={0}", userName != null ? userName : "<nullptr>"));
            // A null or empty user name falls back to the user of the current session.
            var userNameOrDefault = string.IsNullOrEmpty(userName) ? GetUserNameOfCurrentUserSession() : userName;
            session = this.FindUserSession(userNameOrDefault);

            return (null == session) ? (null) : (session.ConnectionStatus);
        }
        public IRedundancyConnectorStatus FindClusterStatus(string clusterName, string userName)
        {
            IConnectionStatusProxy connectionStatus = null;
            LoggingHelper.WriteLog(LoggingConstraint.Create(TraceCategories.Status, TraceEventType.Information, "AlarmClient"),
                FormattedMethodName("LegacyAdaptor::FindClusterStatus"), FormatHelper.Create(" clusterName={0} userName={1}", clusterName != null ? clusterName : "<nullptr>", userName != null ? userName : "<nullptr>"));
            connectionStatus = (IConnectionStatusProxy)FindConnectionStatus(userName);
            // Any missing link in the chain from user to connection to cluster gives null rather
            // than an exception.
            return (null == connectionStatus) ? (null) : connectionStatus.FindRedundancyConnectorStatus(clusterName);
        }
        public IServerConnectorStatus FindServerStatus(string serverName, string clusterName, string userName)
        {
            IRedundancyConnectorStatusProxy clusterStatus = null;
            LoggingHelper.WriteLog(LoggingConstraint.Create(TraceCategories.Status, TraceEventType.Information, "AlarmClient"),
                FormattedMethodName("LegacyAdaptor::FindServerStatus"), 
                FormatHelper.Create(" serverName={0} clusterName={1} userName={2}", serverName != null ? serverName : "<nullptr>", 
                    clusterName != null ? clusterName : "<nullptr>", userName != null ? userName : "<nullptr>"));
            clusterStatus = (IRedundancyConnectorStatusProxy)FindClusterStatus(clusterName, userName);
            return (null == clusterStatus) ? (null) : clusterStatus.FindServerConnectorStatus(serverName);
        }
        #endregion Probe

        #region New SCL Methods
        /// <summary>
        /// Converts the view's alarm rows into samples. Rows are walked from the last index down to
        /// 0, so the highest index is treated as the oldest record. The result codes are 0 on
        /// success, 274 when hView matches no view, and 410 when the view cannot serve boundary
        /// queries. An empty view returns 0 with no samples.
        /// </summary>
        public short GetAlarmSamples(short hView, long startTime, long endTime, long period, ref List<AlarmSample> samples)
        {
            const bool firstPeriodDone = true;
            bool skipBack;
            IAlarmView view = null;
            short nResult;
            int nAlarmCount;
            int nRowIndex;
            AlarmSample alarmSample;
            AlarmValue alarmValue;
            IAlarmRow alarmRow;
            long alarmTime;
            long nextPeriod;
            IAlarmRow newAlarmRow;
            IAlarmRow followingAlarmRow;
            long newAlarmTime;
            long followingAlarmTime;
            IAlarmRow startRow;
            IAlarmRow skipAheadRow;
            DateTime nextTime;
            DateTime newAlarmDt;
            DateTime followingAlarmDt;

            alarmRow = null;
            alarmValue = null;
            alarmSample = null;
            newAlarmRow = null;
            skipAheadRow = null;
            startRow = null;
            samples = new List<AlarmSample>();
            view = m_alarmViews.Find(hView);
            if (null != view)
            {
                IAlarmQueryBoundaries boundaryQuery = view as IAlarmQueryBoundaries;
                if (null == boundaryQuery)
                {
                    nResult = 410;
                }
                else
                {
                    nAlarmCount = ((null == view.Rows) ? (0) : (view.Rows.Count));
                    if (0 == nAlarmCount)
                    {
                        nResult = 0;
                    }
                    else
                    {
                        nResult = 0;
                        nRowIndex = nAlarmCount - 1;
                        // When the period is at most 100000 (10 ms in FILETIME ticks), no
                        // bucketing is done: every row becomes one sample stamped with its own
                        // record time.
                        if (period <= 100000)
                        {
                            while (nRowIndex >= 0)
                            {
                                alarmRow = view[nRowIndex];
                                alarmValue = new AlarmValue(alarmRow.StateNumeric);
                                alarmValue.Good = true;
                                alarmValue.Multiple = false;
                                alarmSample = new AlarmSample();
                                alarmSample.Time = alarmRow.RecordTime.ToFileTimeUtc();
                                alarmSample.Value = alarmValue;
                                alarmSample.Comment = alarmRow.AlarmComment;
                                samples.Add(alarmSample);
                                --nRowIndex;
                            }
                            nResult = 0;
                        }
                        else
                        {
                            skipBack = false;
                            skipAheadRow = null;
                            // Skips back over rows that end before the window opens. A row is
                            // skipped when its time + period <= startTime. For example, with
                            // period 600000000 (60 s), a row 90 s before startTime is skipped but
                            // one 30 s before is kept. skipAheadRow ends up as the newest of the
                            // skipped rows.
                            while (nRowIndex >= 0)
                            {
                                followingAlarmRow = view[nRowIndex];
                                followingAlarmTime = followingAlarmRow.RecordTime.ToFileTimeUtc();
                                followingAlarmDt = DateTime.FromFileTimeUtc(followingAlarmTime);
                                if (followingAlarmTime + period <= startTime)
                                {
                                    skipBack = true;
                                    skipAheadRow = followingAlarmRow;
                                }
                                else
                                {
                                    break;
                                }
                                --nRowIndex;
                            }
                            // Runs only when at least one row was skipped, so skipAheadRow is
                            // never null inside this block. The first bucket boundary is taken
                            // from the newest pre-window row, so the state carried into the window
                            // is sampled once.
                            if (firstPeriodDone == skipBack)
                            {
                                newAlarmTime = skipAheadRow.RecordTime.ToFileTimeUtc();
                                newAlarmDt = DateTime.FromFileTimeUtc(newAlarmTime);
                                nextPeriod = GetTimeRoundedUp(newAlarmTime, period, startTime);
                                nextTime = DateTime.FromFileTimeUtc(nextPeriod);
                                // Rescans from the oldest row for the first row whose time +
                                // period passes that boundary. CalculateSampleForPeriod starts
                                // from that row and moves nRowIndex on through the ref argument.
                                nRowIndex = nAlarmCount - 1;
                                while (nRowIndex >= 0)
                                {
                                    newAlarmRow = view[nRowIndex];
                                    alarmTime = newAlarmRow.RecordTime.ToFileTimeUtc();
                                    DateTime at = DateTime.FromFileTimeUtc(alarmTime);
                                    if (alarmTime + period > nextPeriod)
                                    {
                                        break;
                                    }
                                    --nRowIndex;
                                }
                                nResult = CalculateSampleForPeriod(view, nRowIndex, nAlarmCount, nextPeriod, samples, ref nRowIndex);
                            }
                            if (0 == nResult)
                            {
                                // Each pass relies on CalculateSampleForPeriod moving nRowIndex
                                // downward. The loop stops on a nonzero result or once a bucket
                                // starts after endTime, and that last bucket has already been
                                // added.
                                while (nRowIndex >= 0)
                                {
                                    startRow = view[nRowIndex];
                                    DateTime st = startRow.RecordTime;
                                    alarmTime = st.ToFileTimeUtc();
                                    nextPeriod = GetTimeRoundedUp(alarmTime, period, startTime);
                                    nextTime = DateTime.FromFileTimeUtc(nextPeriod);
                                    nResult = CalculateSampleForPeriod(view, nRowIndex, nAlarmCount, nextPeriod, samples, ref nRowIndex);
                                    if (0 != nResult)
                                    {
                                        break;
                                    }
                                    if (alarmTime > endTime)
                                    {
                                        break;
                                    }
                                }
                            }
                            // Any failure throws away the partial samples, so callers never see an
                            // incomplete series alongside an error code.
                            if (0 != nResult)
                            {
                                samples.Clear();
                            }
                        }
                    }
                }
            }
            else
            {
                nResult = 274;
            }
            return nResult;
        }
        #endregion
    }
}
