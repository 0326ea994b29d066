namespace JaldeMex.Alarm.Client.Adaptor
{
    #region Using Statements
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;
    using System.Xml.Serialization;
    using Torleren.PelnoVik.Kernel;
    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;
    using JaldeMex.Alarm.Client.Model;
    using JaldeMex.Alarm.Client.Model.Interfaces;
    #endregion

    /// <summary>
    /// Entry point for x64 adapter.
    /// </summary>
    public partial class LegacyAdaptor : IDisposable
    {
        /// <summary>
        /// Callback to indicate that a view is about to load
        /// </summary>
        /// <param name="e"><see cref="ViewReadyEventArgs"/> object</param>
        private void OnDisplayViewReady(ViewReadyEventArgs e)
        {
            IAlarmView view = null;

            // Notifications arriving after the adaptor is no longer valid are dropped.
            if (!m_isValid)
            {
                return;
            }

            if ((e != null) && (e.Sender != null))
            {
                view = e.Sender as IAlarmView;
                if (null != view)
                {
                    if (m_displayViewReady.HasRegisteredCallbacks)
                    {
                        // Listeners get the control block handle rather than the view object.
                        short hCtrl = GetControlBlockHandle(view);

                        LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::OnDisplayViewReady"), FormatHelper.Create(" ViewType={0} hCtrl={1}", view.ViewType.ToString(), hCtrl));

                        // Registered handlers run as queued tasks, not inline in this
                        // notification.
                        m_displayViewReady.EnqueueCallbackTasks(new DisplayViewReadyEventArgs(hCtrl, e.Status));
                    }
                }
                else
                {
                    Logger.Write("The type of the Sender in ViewReadyEventArgs is not IAlarmView. Casting failed.", 0, TraceEventType.Error, LoggingCategory);
                }
            }
            else
            {
                Logger.Write("An unexpected null reference of ViewReadyEventArgs is received.", 0, TraceEventType.Error, LoggingCategory);
            }
        }

        /// <summary>
        /// Callback to indicate that a view has loaded
        /// </summary>
        /// <param name="e"><see cref="ViewReadyEventArgs"/> object</param>
        private void OnViewReady(ViewReadyEventArgs e)
        {
            Tuple<short, ITaskQueue, AlarmViewReadyEventHandler> callback;
            IAlarmView view = null;
            callback = null;

            if (!m_isValid)
            {
                return;
            }

            if ((e != null) && (e.Sender != null))
            {
                view = e.Sender as IAlarmView;
                if (null != view)
                {
                    callback = null;

                    // Only views registered in m_alarmViewReadyCallbacks are reported. Others are
                    // ignored without a log entry.
                    if (m_alarmViewReadyCallbacks.TryGetValue(view, out callback))
                    {
                        LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::OnViewReady"), FormatHelper.Create(" ViewType={0} hView={1}", view.ViewType.ToString(), callback.Item1));

                        // Item1 is the view handle, Item2 the queue the handler runs on, and Item3
                        // the handler itself. OnViewReadyTask invokes the handler when the task
                        // runs.
                        Task<AlarmViewReadyEventHandler, AlarmViewReadyEventArgs> task = new Task<AlarmViewReadyEventHandler, AlarmViewReadyEventArgs>(callback.Item3, new AlarmViewReadyEventArgs(callback.Item1, e.Status), callback.Item2, OnViewReadyTask);
                        task.Enqueue();
                    }
                }
                else
                {
                    Logger.Write("The type of the Sender in ViewReadyEventArgs is not IAlarmView. Casting failed.", 0, TraceEventType.Error, LoggingCategory);
                }
            }
            else
            {
                Logger.Write("An unexpected null reference of ViewReadyEventArgs is received.", 0, TraceEventType.Error, LoggingCategory);
            }
        }

        /// <summary>
        /// Callback for the change user task
        /// </summary>
        /// <param name="sender">Task that completed</param>
        private void OnChangeUser(ITask sender)
        {
            // Runs after the change-user task completes, so the user contexts reflect the new
            // user.
            UpdateUserContexts();
        }

        /// <summary>
        /// Gets filter associated with the specified handle
        /// </summary>
        /// <param name="handle">filter handle</param>
        /// <returns>filter object or a null reference</returns>
        private IAlarmFilter GetFilter(short handle)
        {
            IAlarmFilter filter = null;

            filter = null;

            // Negative handles are never looked up and yield null.
            if (0 <= handle)
            {
                filter = m_alarmFilters.Find(handle);
            }

            return filter;
        }

        /// <summary>
        /// Gets view associated with the specified handle
        /// </summary>
        /// <param name="handle">view handle</param>
        /// <returns>view object or a null reference</returns>
        private IAlarmView GetView(short handle)
        {
            IAlarmView view = null;

            view = null;

            // Negative handles, or no view table, yield null.
            if ((0 <= handle) && (null != m_alarmViews))
            {
                view = m_alarmViews.Find(handle);
            }

            return view;
        }

        /// <summary>
        /// Common function which triggers Acknowledge, Disable or Enable alarm commands.
        /// </summary>
        /// <param name="type">Command type, e.g. acknowledge, disable, enable</param>
        /// <param name="cluster">Cluster name</param>
        /// <param name="filterStr">Filter string</param>
        /// <param name="cicode">Cicode handle</param>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool CommandByFilter(AlarmCommandType type, string cluster, string filterStr, short cicode)
        {
            ITask task;
            IAlarmFilter filter;
            IAlarmCommand command = null;
            bool outcome;
            string defaultFilters = null;
            filter = null;
            task = null;
            outcome = false;

            // Without a user session no command can be created, so false is returned and nothing
            // is queued.
            if (null == m_userSession)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::CommandByFilter"), FormatHelper.Create("Attempted to {0} alarm(s) on cluster {1} before session fully created", type.ToString(), cluster));
                return outcome;
            }

            command = m_alarmModel.CreateCommand((IUserConnectionSession)m_userSession);
            // The user's default area filter is passed along with the caller's filter string when
            // the computed filter is built; it gets no category filter.
            defaultFilters = GetDefaultUserAreaFilterString();
            filter = m_alarmModel.CreateFilter(FilterType.ComputedFilter, filterStr, null, null, cluster, -1, defaultFilters, null);

            // A null filter, or one carrying an error, stops here before any command task exists.
            if (filter == null || filter.ErrorStatus != AlarmError.None)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::CommandByFilter"), FormatHelper.Create("Failed to set filter {0}", filterStr));
                return false;
            }

            if (null != command)
            {
                switch (type)
                {
                    case AlarmCommandType.Acknowledge:
                        {
                            task = command.Acknowledge(filter);
                            break;
                        }

                    case AlarmCommandType.Disable:
                        {
                            task = command.Disable(filter);
                            break;
                        }

                    case AlarmCommandType.Enable:
                        {
                            task = command.Enable(filter);
                            break;
                        }

                    // Any other command type leaves task null, so nothing is queued and false is
                    // returned.
                    default:
                        {
                            break;
                        }
                }

                if (null != task)
                {
                    // The task is mapped to its Cicode handle before Enqueue, so the completion
                    // callback can find the handle even if the task finishes at once.
                    m_commands.Add(task, cicode);
                    // Completion is handled on m_callbackTaskQueue, not on the thread that issued
                    // the command.
                    task.Completed.Register(m_callbackTaskQueue, CommandCallBack);

                    task.Enqueue();

                    // True means the command was queued, not that it succeeded. The outcome
                    // arrives later through m_commandCompleted.
                    outcome = true;
                }
            }

            return outcome;
        }

        /// <summary>
        /// Callback for the Release Client Task
        /// </summary>
        /// <param name="task">Task that completed</param>
        private void CommandCallBack(ITask task)
        {
            ITask<CommandStatus> commandTask = null;

            if (!m_isValid)
            {
                return;
            }

            {
                // ErrFailed and -1 are only defaults. A completion is reported only when the task
                // has the expected type and is found in m_commands, and then both values come from
                // there.
                CommandStatus status = CommandStatus.ErrFailed;
                short hCode = -1;

                commandTask = task as ITask<CommandStatus>;

                if (null != commandTask)
                {
                    status = commandTask.Prop1;

                    // Tasks not started through CommandByFilter are not in the dictionary and only
                    // produce a warning.
                    if (m_commands.TryGetValue(task, out hCode))
                    {
                        // Each entry is removed on its first completion so finished commands do
                        // not stay in the dictionary.
                        m_commands.Remove(task);

                        if (m_commandCompleted.HasRegisteredCallbacks)
                        {
                            m_commandCompleted.EnqueueCallbackTasks(new CommandCompletedArgs(hCode, status));
                        }
                    }
                    else
                    {
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::CommandCallback"), FormatHelper.Create(" Task {0} returned was not in dictionary", commandTask));
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::CommandCallback"), FormatHelper.Create(" Task {0} returned was not of correct type", task));
                }
            }
        }

        /// <summary>
        /// Gets next record number
        /// </summary>
        /// <param name="currentID">Current record number</param>
        /// <param name="filterStr">Filter string</param>
        /// <param name="cluster">Cluster name</param>
        /// <param name="cicode">Cicode handle</param>
        private ITask<GetNextRecordNumberArgs> GetNextRecordNumber(int currentID, string filterStr, string cluster, short cicode)
        {
            ITask<GetNextRecordNumberArgs> task = null;

            IRecordQuery connection = null;
            task = null;

            // Without a session a null task is returned, so callers must cope with null.
            if (null == m_userSession)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::GetNextRecordNumber"), FormatHelper.Create(" Attempted to get record before session fully created"));
                return task;
            }

            connection = (IRecordQuery)m_userSession;

            task = connection.GetNextRecordNumber(currentID, filterStr, cluster, cicode);

            return task;
        }

        /// <summary>
        /// Callback for the GetTagByRecordNumber task
        /// </summary>
        /// <param name="task">Task that completed</param>
        private void GetTagByRecordNumberCallback(ITask task)
        {
            ITask<IAlarmRow> getTagByRecordNumberTask = null;

            object itemName;
            AlarmData alarmData;

            itemName = null;
            alarmData = null;

            if (!m_isValid)
            {
                return;
            }

            getTagByRecordNumberTask = task as ITask<IAlarmRow>;

            if (null != getTagByRecordNumberTask)
            {
                itemName = null;

                // The item name stored with the request is passed back so the caller can match the
                // result to its request.
                if (m_getTagByRecordNumberTasks.TryGetValue(getTagByRecordNumberTask, out itemName))
                {
                    m_getTagByRecordNumberTasks.Remove(getTagByRecordNumberTask);

                    alarmData = null;
                    // A null row still raises completion, but with null alarm data.
                    if (null != getTagByRecordNumberTask.Prop1)
                    {
                        IAlarmRow alarmRow = getTagByRecordNumberTask.Prop1;
                        alarmData = AlarmData.GetAlarmDataFromRow(alarmRow);
                    }

                    if (m_getTagByRecordNumberCompleted.HasRegisteredCallbacks)
                    {
                        m_getTagByRecordNumberCompleted.EnqueueCallbackTasks(new GetTagByRecordNumberCompletedArgs(alarmData, GetUserLocaleId(), itemName));
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::GetTagByRecordNumberCallback"), FormatHelper.Create(" Task {0} returned was not in dictionary", task));
                }
            }
            else
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::GetTagByRecordNumberCallback"), FormatHelper.Create(" Task returned was not of correct type"));
            }
        }

        /// <summary>
        /// Callback method for the task as to whether a named filter exists for this user
        /// </summary>
        /// <param name="task">Result of the task as to whether the named filter exists</param>
        private void NamedAlarmFilterLinkCallback(ITask task)
        {
            ITask<bool> nameFilterExistsTask = null;

            if (!m_isValid)
            {
                return;
            }

            nameFilterExistsTask = task as ITask<bool>;

            if (null != nameFilterExistsTask)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::NamedAlarmFilterLinkCallback"), FormatHelper.Create(" result={0}", nameFilterExistsTask.Prop1));

                // An existing filter reports 0 as both result and error. A missing one reports 274
                // for both.
                short error = nameFilterExistsTask.Prop1 ? (short)0 : (short)274;
                // With halt false, the blocked thread resumes rather than being halted.
                UnblockCicode(task, error, error, false);
            }
            else
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::NamedAlarmFilterLinkCallback"), FormatHelper.Create(" Task {0} returned was not of correct type", task));
            }
        }

        /// <summary>
        /// Clears the m_linkedNamedFilters when ALM is destroyed
        /// </summary>
        /// <param name="alarmFilterName">The name of the alarm filter, not the generated filter name</param>
        private void ClearFilterNameInALMCB(string alarmFilterName)
        {
            short hCtrl;

            // An entry is removed and reported only when a clear handler is registered. Otherwise
            // it stays in m_linkedNamedFilters.
            if (null != m_linkedNamedFilters && m_clearAlarmFilterName.HasRegisteredCallbacks && m_linkedNamedFilters.TryGetValue(alarmFilterName, out hCtrl))
            {
                if (!m_linkedNamedFilters.Remove(alarmFilterName))
                {
                    // Reached only when Remove fails right after TryGetValue found the key, and
                    // the assert repeats the removal so a debug build stops here.
                    System.Diagnostics.Debug.Assert(m_linkedNamedFilters.Remove(alarmFilterName));
                }

                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::ClearFilterNameInALMCB"), FormatHelper.Create(" alarmFilterName={0} hCntl={1}", alarmFilterName, hCtrl));
                m_clearAlarmFilterName.EnqueueCallbackTasks(new ClearAlarmFilterNameArgs(hCtrl));
            }
        }

        /// <summary>
        /// Unblocks the Cicode thread relating to a specific task
        /// </summary>
        /// <param name="task">Task associated with the blocked Cicode</param>
        /// <param name="result">Callback Result</param>
        /// <param name="error">Callback Error</param>
        /// <param name="halt">Whether or to halt the thread</param>
        private void UnblockCicode(ITask task, short result, short error, [MarshalAs(UnmanagedType.U1)] bool halt)
        {
            if (!m_isValid)
            {
                return;
            }

            // The -1 is only a placeholder and is overwritten when the task is found.
            short hCode = -1;
            if (m_blockedCicodeTasks.TryGetValue(task, out hCode))
            {
                // The entry is removed before unblocking, so a second completion of the same task
                // logs a warning instead of resuming the Cicode thread twice.
                m_blockedCicodeTasks.Remove(task);
                UnblockCicode(hCode, result, error, halt);
            }
            else
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::UnblockCicode"), FormatHelper.Create(" Task {0} was not found (result={1}, error={2})", task, result, error));
            }
        }

        /// <summary>
        /// Handles unblocking the Cicode thread and invoking any further callbacks
        /// </summary>
        /// <param name="hCode">Cicode Handle</param>
        /// <param name="result">Callback Result</param>
        /// <param name="error">Callback Error</param>
        /// <param name="halt">Whether or to halt the thread</param>
        private void UnblockCicode(short hCode, short result, short error, [MarshalAs(UnmanagedType.U1)] bool halt)
        {
            if (!m_isValid)
            {
                return;
            }

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::UnblockCicode"), FormatHelper.Create(" hCode={0} result={1} error={2} halt={3}", hCode, result, error, halt));

            if (m_blockedCicodeCompleted.HasRegisteredCallbacks)
            {
                m_blockedCicodeCompleted.EnqueueCallbackTasks(new UnblockCicodeArgs(hCode, result, error, halt));
            }
        }

        /// <summary>
        /// Adds filter session to the hash and checks if any dependent tasks can then must also be run.
        /// </summary>
        /// <param name="task">Calling Task</param>
        private void AddFilterSessionCallback(ITask task)
        {
            DependentTaskArgs<short> dependentTaskArgs;
            CreateFilterSessionArgs createFilterSessionArgs;
            ITask<IRowFilterSessionCreateArgs> createTask = null;
            createFilterSessionArgs = null;
            dependentTaskArgs = null;

            if (!m_isValid)
            {
                return;
            }

            createTask = task as ITask<IRowFilterSessionCreateArgs>;

            if (null != createTask)
            {
                createFilterSessionArgs = createTask.Prop1 as CreateFilterSessionArgs;
                // The new filter session handle is written back into these args, so the root of
                // the dependency chain can hand it out as its Value.
                createFilterSessionArgs.Value = StoreFilterSession(createFilterSessionArgs.RowFilterSession);

                // The root holds the whole dependency chain. The Cicode thread stays blocked until
                // every task in that chain has completed, so only the callback that finishes last
                // unblocks it.
                dependentTaskArgs = createFilterSessionArgs.GetRoot();

                if (dependentTaskArgs.AreAllComplete())
                {
                    // Stored under the root's handle so the dependent handles can later be found
                    // from the handle that Cicode receives.
                    m_editSessionDependantHandles.Add(dependentTaskArgs.Value, dependentTaskArgs.GetDependentArgs());
                    // The root handle goes back to Cicode as the result, with error 0 and no halt.
                    UnblockCicode(dependentTaskArgs.BlockedCicodeHandle(), dependentTaskArgs.Value, 0, false);
                }
            }
            else
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::AddFilterSessionCallback"), FormatHelper.Create(" Task {0} returned was not of correct type", task));
            }
        }

        /// <summary>
        /// Unblocks the Cicode waiting on a filter edit session commit, with the commit's outcome
        /// </summary>
        /// <param name="task">Commit task that completed</param>
        private void CommitFilterEditSessionCallback(ITask task)
        {
            ITask<ICommitFilterArgs> commitTask = null;

            if (!m_isValid)
            {
                return;
            }

            commitTask = task as ITask<ICommitFilterArgs>;

            if (null != commitTask)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::CommitFilterEditSessionCallback"), FormatHelper.Create(" result={0}", commitTask.Prop1.Result));

                // A filter that parsed reports 0 as both result and error. Any other result
                // reports 269 (ERR_ALM_FILTEREDIT), the error the runtime gives a rejected filter
                // edit. UnblockCicode finds the Cicode handle CommitFilterEditSession stored
                // against this task.
                short error = (AlarmError.NoError == commitTask.Prop1.Result) ? (short)0 : (short)269;
                UnblockCicode(task, error, error, false);
            }
            else
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient"), FormattedMethodName("LegacyAdaptor::CommitFilterEditSessionCallback"), FormatHelper.Create(" Task {0} returned was not of correct type", task));
            }
        }

        /// <summary>
        /// Generates a new handle and then adds the session with the new handle to the filter session hash
        /// </summary>
        /// <param name="instance">Instance to be stored</param>
        /// <returns>Newly generated handle</returns>
        private short StoreFilterSession(IRowFilterSession instance)
        {
            short newHandle;
            newHandle = m_filterSessions.Add(instance);

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::StoreFilterSession"), FormatHelper.Create(" newHandle={0}", newHandle));

            return newHandle;
        }

        /// <summary>
        /// Invokes the user assigned callback function on raising an event when the View becomes ready
        /// </summary>
        /// <param name="task">task that completed</param>
        private void OnViewReadyTask(Task<AlarmViewReadyEventHandler, AlarmViewReadyEventArgs> task)
        {
            // Prop1 is the user's handler and Prop2 the ready args built in OnViewReady.
            task.Prop1(task.Prop2);
        }

        /// <summary>
        /// Updates the filter with a new display type if required
        /// </summary>
        /// <param name="alarmFilter">Alarm filter to be updated</param>
        /// <param name="displayType">new Display Type</param>
        /// <returns>True if a new filter has been actioned</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool UpdateFilterFromDisplayType(IAlarmFilter alarmFilter, AlarmDisplayType displayType)
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::UpdateFilterFromDisplayType"), FormatHelper.Create(" alarmFilter={0} displayType={1}", ((alarmFilter != null) ? alarmFilter.GetHashCode() : 0), displayType));

            bool outcome = false;
            // A display type of -1 is never mapped to a filter type.
            if (null != alarmFilter && -1 != (int)displayType)
            {
                FilterType newFilterType = DisplayTypeToFilterType(displayType);
                // A mapped value of -1 gives no filter type, and a filter already of the target
                // type needs no change.
                if (-1 != (int)newFilterType && alarmFilter.Type != newFilterType)
                {
                    // SetType is only queued, so true means the change was started, not that it
                    // has been applied.
                    alarmFilter.SetType(newFilterType).Enqueue();
                    outcome = true;
                }
            }

            return outcome;
        }

        /// <summary>
        /// Gets the filter type that selects the alarms of a runtime display type
        /// </summary>
        /// <param name="displayType">Display type of the runtime's alarm functions</param>
        /// <returns>The filter type, or FilterType.Unknown (-1) for a display type that has none</returns>
        private FilterType DisplayTypeToFilterType(AlarmDisplayType displayType)
        {
            FilterType filterType = FilterType.Unknown;

            // Each type lands on the member the model and the connection manager act on: Active
            // on the live alarm type, Disabled on DisabledAlarm, Configured on ConfigAlarm (the
            // configuration fields, order and rows), SOE on SOE (the event journal).
            // A hardware type takes the type of its non-hardware counterpart. The types the counts
            // use all have primary keys in AlarmFilterConstants.PrimaryKeysByType.
            switch (displayType)
            {
                case AlarmDisplayType.Active:
                case AlarmDisplayType.HardwareActive:
                    filterType = FilterType.Alarm;
                    break;
                case AlarmDisplayType.Unacknowledged:
                case AlarmDisplayType.HardwareUnacknowledged:
                    filterType = FilterType.Unacknowledged;
                    break;
                case AlarmDisplayType.Acknowledged:
                case AlarmDisplayType.HardwareAcknowledgedOn:
                    filterType = FilterType.Acknowledged;
                    break;
                case AlarmDisplayType.Disabled:
                case AlarmDisplayType.HardwareDisabled:
                    filterType = FilterType.DisabledAlarm;
                    break;
                case AlarmDisplayType.Configured:
                case AlarmDisplayType.HardwareConfigured:
                    filterType = FilterType.ConfigAlarm;
                    break;
                case AlarmDisplayType.Summary:
                    filterType = FilterType.Summary;
                    break;
                case AlarmDisplayType.On:
                case AlarmDisplayType.HardwareOn:
                    filterType = FilterType.On;
                    break;
                case AlarmDisplayType.Off:
                case AlarmDisplayType.HardwareOff:
                    filterType = FilterType.Off;
                    break;
                case AlarmDisplayType.SOE:
                    filterType = FilterType.SOE;
                    break;
                // Unknown (-1) and any value outside the enum keep Unknown, which callers test as
                // -1 and the filter builder leaves unapplied.
                default:
                    break;
            }

            return filterType;
        }

        /// <summary>
        /// Generates a filter string from a list, it adds multiple filters and joins them together with OR statements
        /// </summary>
        /// <param name="field">Filter field to check against e.g. priority</param>
        /// <param name="values">List of values for the field e.g. 100,200,300</param>
        /// <returns>A generated filter string from the list e.g. priority=100 OR priority=200 OR priority=300</returns>
        private string ListToFilterString(string field, List<int> values)
        {
            string result = null;
            bool first = true;

            // An empty list returns null, not an empty string. For example, field "priority" with
            // values 100 and 200 gives "priority=100 OR priority=200".
            foreach (int value in values)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    result += " OR ";
                }

                result += field + "=" + value;
            }

            return result;
        }

        /// <summary>
        /// Unblocks CiCode if a task is identified when a Named Filter is destroyed
        /// </summary>
        /// <param name="task">Task that completed</param>
        private void NamedAlarmFilterDestroyCallback(ITask task)
        {
            if (m_isValid)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient"), FormattedMethodName("LegacyAdaptor::NamedAlarmFilterDestroyCallback"));
                UnblockCicode(task, 0, 0, false);
            }
        }

        /// <summary>
        /// Gets or creates user session based upon username information of the specified credential
        /// </summary>
        /// <param name="credential">The encapsulated credential information</param>
        /// <returns>Connection session that is associated with a specific user or a null reference</returns>
        private IUserConnectionSessionProxy GetUserSession(IDBCredential credential)
        {
            IUserConnectionSessionProxy connection = null;
            string userNameInDict = null;

            if (null == credential)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }

            connection = null;

            // Null is returned when either the session table or the alarm model is missing.
            if ((null != m_userSessions) && (null != m_alarmModel))
            {
                connection = FindUserSession(credential.UserName);

                if (null == connection)
                {
                    // The key is built the same way as in FindUserSession, so "Bob" and "BOB"
                    // share one session and a null or empty name maps to GuestUser. Both places
                    // must keep this normalization in step, or lookups miss and duplicate sessions
                    // are created.
                    userNameInDict = string.IsNullOrEmpty(credential.UserName) ? GuestUser : credential.UserName.ToUpperInvariant();
                    connection = m_alarmModel.CreateUserSession(credential);
                    m_userSessions.Add(userNameInDict, connection);

                    // Events are registered only when a session is first created, so each session
                    // is subscribed once, with handlers on m_callbackTaskQueue.
                    connection.ConnectionStatusChanged.Register(m_callbackTaskQueue, OnConnectionStatusEvent);
                    connection.ServerLocaleChanged.Register(m_callbackTaskQueue, HandleUserServerLocaleChangedEvent);
                }
            }

            return connection;
        }

        /// <summary>
        /// Attempts to find a user session based upon user name
        /// </summary>
        /// <param name="userName">User name which can be null / empty (converted into guest user)</param>
        /// <returns>User session or a null reference</returns>
        private IUserConnectionSessionProxy FindUserSession(string userName)
        {
            string userNameInDict = null;
            IUserConnectionSessionProxy connection = null;

            userNameInDict = null;
            connection = null;

            if (null != m_userSessions)
            {
                userNameInDict = string.IsNullOrEmpty(userName) ? GuestUser : userName.ToUpperInvariant();
                m_userSessions.TryGetValue(userNameInDict, out connection);
            }

            return connection;
        }

        /// <summary>
        /// Gets the user name associated with the user session
        /// </summary>
        /// <returns>User name</returns>
        private string GetUserNameOfCurrentUserSession()
        {
            // Both a guest session and the absence of any session report GuestUser.
            return (null != m_userSession) && !m_userSession.IsGuestUserSession ? m_userSession.UserCredential.UserName : GuestUser;
        }

        /// <summary>
        /// Handles connection event for a specific user session
        /// </summary>
        /// <param name="args">Connection status event args</param>
        private void OnConnectionStatusEvent(ConnectionStatusChangedEventArgs args)
        {
            if (!m_isValid)
            {
                return;
            }

            if (null != UserSessionConnectionStatusEventHandler)
            {
                UserSessionConnectionStatusEventHandler(args);
            }
        }
    }
}
