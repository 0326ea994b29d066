/*
 * Keeps one redundancy connector per configured cluster for a single user credential, sends each
 * request to those connectors, and merges the per-cluster results into multi-cluster objects or
 * one overall command status. Public methods return tasks bound to the session's own queue. The
 * private enumerator methods behind them yield each sub-task, read its result when they resume,
 * and re-check the inherited _isValid flag after every yield, because Release can clear that flag
 * in the meantime. The connector dictionary is rebuilt by Initialize, reconciled by
 * UpdateConfiguration, and cleared and set to null by Release. When the credential has a user
 * name, each connector's DA subscription is watched for the user's locale property, so server-side
 * locale changes can be raised through ServerLocaleChanged. AtomicLogIn and AtomicLogOut keep a
 * count of log-ins.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using JaldeMex.Alarm.Client.Connection.Manager.Status;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Most public entry points return null instead of a task once the session has been released,
    /// so callers must check the returned task before enqueuing or awaiting it.
    /// </summary>
    internal class UserConnectionSession : BaseReleasable, IUserConnectionSession
    {
        /// <summary>
        /// Also used as the name of the session's own task queue, so every enumerator below runs on
        /// a queue with this name.
        /// </summary>
        internal const string LoggingCategory = "UserConnectionSession";
        /// <summary>
        /// Set by InitializeTasks and UpdateConfigurationTasks, read by CreateServerPropertyTask
        /// for CurrentProcessCluster, and set to null by Release.
        /// </summary>
        private IAlarmModelConfiguration _configuration;
        /// <summary>
        /// Changed only through Interlocked, so log-ins and log-outs on different threads do not
        /// lose counts; this class returns the new value and takes no action of its own when it
        /// reaches zero.
        /// </summary>
        private int _refCount;
        /// <summary>
        /// Keyed by cluster name with an InvariantCultureIgnoreCase comparer, so "North" and
        /// "north" find the same connector; Release sets it to null, which is why several readers
        /// check for null.
        /// </summary>
        private Dictionary<string, IRedundancyConnector> _redundancyConnectors;
        private ITaskManager _taskManager;
        private ITaskQueue _taskQueue;
        /// <summary>
        /// Builds the connectors in AddConnectorTasks and the status proxies in
        /// CreateRedundancyConnectorStatusProxies; it was given this session when it was created.
        /// </summary>
        private IRedundancyConnectorFactory _redundancyConnectorFactory;
        private IServerPropertyFactory _serverPropertyFactory;
        /// <summary>
        /// Raised at the end of UpdateConfigurationTasks; callers register through
        /// ConfigurationChanged.
        /// </summary>
        private TaskEvent<ConfigurationChangedEventArgs> _configurationChanged;
        /// <summary>
        /// Raised from HandleServerSideLocaleChange only when callbacks are registered; callers
        /// register through ServerLocaleChanged.
        /// </summary>
        private TaskEvent<ServerLocaleChangedEventArgs> _serverLocaleChanged;
        /// <summary>
        /// Last locale known to be on the server side, either reported by the server or pushed by
        /// UpdateUserLocaleTasks; HandleServerSideLocaleChange compares against it to drop repeated
        /// values.
        /// </summary>
        private int _serverSideLocaleId;
        /// <summary>
        /// Serves GetEvents directly; Release enqueues its release and sets the field to null.
        /// </summary>
        private IEventCache _eventCache;

        /// <summary>
        /// The credential is checked before any queue, factory or cache exists, so a null
        /// credential throws without leaving anything half built.
        /// </summary>
        internal UserConnectionSession(IDBCredential userCredential, ITaskManager taskManager) : base(true)
        {
            if (null == userCredential)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }
            UserCredential = userCredential;
            IsConnected = false;
            LocaleId = 0;
            _taskManager = taskManager;
            // Every public method below runs its work on this queue, so the enumerators of one
            // session are all scheduled through it.
            _taskQueue = _taskManager.CreateQueue(LoggingCategory);
            // The factory receives this session and the default delayed-enqueue manager; the
            // connectors it creates share the session's task manager.
            _redundancyConnectorFactory = new RedundancyConnectorFactory(_taskManager, this, Torleren.Platform.Tasks.DelayedEnqueueManager.Default);
            _serverPropertyFactory = new ServerPropertyFactory();
            _redundancyConnectors = new Dictionary<string, IRedundancyConnector>(StringComparer.InvariantCultureIgnoreCase);
            _configurationChanged = new TaskEvent<ConfigurationChangedEventArgs>();
            _serverLocaleChanged = new TaskEvent<ServerLocaleChangedEventArgs>();
            _serverSideLocaleId = 0;
            // The event cache gets its own queue, named after the user; a credential with a null
            // UserName gives "EventCache_Guest".
            _eventCache = new EventCache(this, _taskManager.CreateQueue("EventCache_" + (userCredential.UserName ?? "Guest")));

            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"), LoggingHelper.FormattedMethodName("UserConnectionSession.UserConnectionSession"));
        }

        /// <summary>
        /// Returns a new list copied from the dictionary's values, so later changes to the
        /// dictionary do not alter a list already handed out; returns null after Release.
        /// </summary>
        internal virtual List<IRedundancyConnector> ConnectorList
        {
            get
            {
                return _redundancyConnectors == null ? null : _redundancyConnectors.Values.ToList();
            }
        }

        /// <summary>
        /// Records the last Connect or Disconnect request; AddConnectorTasks reads it so that
        /// connectors added later start in the same state.
        /// </summary>
        private bool IsConnected { get; set; }

        public IRegisterTaskCallback<ServerLocaleChangedEventArgs> ServerLocaleChanged
        {
            get { return _serverLocaleChanged; }
        }

        public virtual IDBCredential UserCredential { get; private set; }
        public virtual IRegisterTaskCallback<ConfigurationChangedEventArgs> ConfigurationChanged
        {
            get { return _configurationChanged; }
        }
        public virtual int LocaleId { get; private set; }

        /// <summary>
        /// Returns the count after the increment: the first log-in turns 0 into 1, and a second
        /// log-in on the same session returns 2.
        /// </summary>
        public int AtomicLogIn()
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"), LoggingHelper.FormattedMethodName("UserConnectionSession.AtomicLogIn"));
            return Interlocked.Increment(ref _refCount);
        }

        /// <summary>
        /// Returns the count after the decrement, so the caller can tell that the last log-in has
        /// gone when it sees 0, for example 1 becoming 0.
        /// </summary>
        public int AtomicLogOut()
        {
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"), LoggingHelper.FormattedMethodName("UserConnectionSession.AtomicLogOut"));
            return Interlocked.Decrement(ref _refCount);
        }

        public bool IsGuestUserSession
        {
            // A pure type test on the current credential; SetCredential never swaps a guest
            // credential, so the answer stays fixed for a guest session.
            get { return UserCredential is GuestDBCredential; }
        }

        /// <summary>
        /// A log-in on this session: the user's locale, then one more reference, as the connection manager's log-in does.
        /// </summary>
        public virtual ITask<int> LogIn(int localeId)
        {
            // The work runs on the session queue; the result is the new log-in count produced by
            // LogInTasks.
            return new IterativeTask<int>(_taskQueue, t => LogInTasks(t, localeId));
        }

        private IEnumerator<ITask> LogInTasks(ITask<int> task, int localeId)
        {
            // UpdateUserLocale returns null on a released session; the locale step is then
            // skipped, but the count is still incremented below.
            var localeTask = UpdateUserLocale(localeId);
            if (localeTask != null)
            {
                yield return localeTask;
            }
            // Runs only after the locale task has finished, so the count rises only once the
            // connectors have been asked to switch locale.
            task.Prop1 = AtomicLogIn();
        }

        public virtual ITask<int> LogOut()
        {
            // Unlike LogIn, no locale work is done; the task's result is the count after the
            // decrement.
            return new Task<int>(_taskQueue, t => t.Prop1 = AtomicLogOut());
        }

        public virtual ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter)
        {
            // A released session answers with a null task rather than a task that fails.
            if (!_isValid)
            {
                return null;
            }
            // alarmFilter is dereferenced here to log it, so this method needs a non-null filter,
            // unlike CreateDataCount.
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                LoggingHelper.FormattedMethodName("UserConnectionSession.CreateDataAccess"),
                FormatHelper.Create(" alarmFilter={0}:{1}", alarmFilter.Type, alarmFilter.RowFiltersAsString)
                );
            return new IterativeTask<IDataAccess>(_taskQueue, t => CreateDataAccessTasks(alarmFilter, t));
        }

        public virtual ITask<IDataCount> CreateDataCount(IAlarmFilter alarmFilter)
        {
            if (!_isValid)
            {
                return null;
            }

            // A null filter is accepted and only logged differently; CreateDataCountTasks then
            // ends without setting a result.
            if (alarmFilter != null)
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                                       LoggingHelper.FormattedMethodName("UserConnectionSession.CreateDataCount"),
                                       FormatHelper.Create(" alarmFilter={0}:{1}", alarmFilter.Type, alarmFilter.RowFiltersAsString)
                );
            }
            else
            {
                LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                                       LoggingHelper.FormattedMethodName("UserConnectionSession.CreateDataCount"),
                                       FormatHelper.Create(" alarmFilter=(null)")
                );
            }
            return new IterativeTask<IDataCount>(_taskQueue, t => CreateDataCountTasks(alarmFilter, t));
        }

        public virtual ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter)
        {
            if (!_isValid)
            {
                return null;
            }
            // Has no log line of its own; the filter is copied inside CreateSubscriptionTasks
            // before any connector is asked.
            return new IterativeTask<ISubscription>(_taskQueue, t => CreateSubscriptionTasks(alarmFilter, t));
        }

        public virtual ITask<IServerProperty> CreateServerProperty(ServerPropertyType type, ITaskQueue callbackTaskQueue)
        {
            if (!_isValid)
            {
                return null;
            }
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                                   LoggingHelper.FormattedMethodName("UserConnectionSession.CreateServerProperty"));
            // callbackTaskQueue is not used by the session itself; it is handed to the
            // server-property factory together with the DA subscription.
            return new IterativeTask<IServerProperty>(_taskQueue, t => CreateServerPropertyTask(t, type,
                                                      callbackTaskQueue));
        }

        public virtual ITask UpdateUserLocale(int localeId)
        {
            if (!_isValid)
            {
                return null;
            }
            LoggingHelper.WriteLog(LoggingConstraint.Create(30, TraceEventType.Information, "ConnectionManager"),
                                   LoggingHelper.FormattedMethodName("UserConnectionSession.UpdateUserLocale"));

            // Built as a ForkJoinTask, unlike most other methods here, which use IterativeTask;
            // LogInTasks yields it before counting the log-in.
            return new ForkJoinTask(_taskQueue, t => UpdateUserLocaleTasks(t, localeId));
        }

        public virtual IConnectionStatusProxy CreateConnectionStatusProxy(ITaskQueue taskQueue)
        {
            // No validity check: a proxy can be created for a released session, with the caller's
            // queue for its callbacks.
            return new ConnectionStatusProxy(taskQueue, this);
        }

        public virtual ITask<IList<IRedundancyConnectorStatusProxy>> CreateRedundancyConnectorStatusProxies(
            ITaskQueue taskQueue)
        {
            // The enumerator runs on the session queue, while each proxy is created with the
            // caller's queue.
            return new IterativeTask<IList<IRedundancyConnectorStatusProxy>>(_taskQueue, t => CreateRedundancyConnectorStatusProxies(t, taskQueue));
        }

        public virtual ITask SetCredential(IDBCredential input)
        {
            // The null check comes before the validity check, so a null credential throws even on
            // a released session.
            if (null == input)
            {
                throw new ArgumentNullException("Credentials can not be null");
            }

            if (!_isValid)
            {
                return null;
            }

            // The swap itself happens only under the conditions in SetCredentialTasks; in every
            // other case the task completes and changes nothing.
            return new IterativeTask(_taskQueue, t => SetCredentialTasks(input));
        }

        public virtual ITask<CommandStatus> ExecuteCommand(IAlarmCommand command)
        {
            if (!_isValid)
            {
                return null;
            }
            // The command is sent one connector at a time by ExecuteCommandTasks, and their
            // results are combined into one status.
            return new IterativeTask<CommandStatus>(_taskQueue, t => ExecuteCommandTasks(command, t));
        }

        /// <summary>
        /// Works on a copy of the command's filter, made through the filter's own Copy task, to
        /// decide which active connectors receive the command.
        /// </summary>
        public IEnumerator<ITask> ExecuteCommandTasks(IAlarmCommand command, ITask<CommandStatus> task)
        {
            if (!_isValid)
            {
                // A released session reports SourceArchConnFailure instead of leaving the result
                // unset.
                task.Prop1 = Status.Command.SourceArchConnFailure;
                yield break;
            }

            // A command without a filter skips the copy step and goes to every active connector.
            ITask<IAlarmFilter> copyFilterTask = (null == command.Filter) ? null : command.Filter.Copy(_taskQueue);
            if (null != copyFilterTask)
            {
                yield return copyFilterTask;
            }
            // The copy task may have given Release a chance to run, so validity is checked again
            // before any connector is used.
            if (!_isValid)
            {
                task.Prop1 = Status.Command.SourceArchConnFailure;
                yield break;
            }
            IAlarmFilter filterCopy = (null == copyFilterTask) ? null : copyFilterTask.Prop1;

            var statusArray = new List<CommandStatus>();

            // Iterating a copy lets the dictionary change while this enumerator is suspended at a
            // yield without breaking the loop.
            var connectorArray = new List<IRedundancyConnector>(_redundancyConnectors.Values);

            foreach (IRedundancyConnector connector in connectorArray)
            {
                // Inactive connectors contribute no status at all, rather than a failure status.
                if (!connector.IsActive)
                    continue;
                bool useConnector = true;

                // When the filter carries key rows, a connector is used only if some row's CLUSTER
                // equals its ClusterName with plain ==, which is case-sensitive, unlike the
                // dictionary. For example, with key rows for clusters A and B, connector C is
                // skipped.
                if (filterCopy != null && filterCopy.Keys != null && filterCopy.Keys.Any())
                {
                    useConnector = (filterCopy.Keys.FirstOrDefault(row => row.Field<string>("CLUSTER") == connector.ClusterName) != null);
                }
                else
                {
                    // Without key rows, a missing filter, a null cluster list or an empty cluster
                    // list selects every active connector; otherwise only the listed clusters are
                    // used.
                    useConnector = ((null == filterCopy) || (null == filterCopy.ClusterNameList) || (0 == filterCopy.ClusterNameList.Count) ||
                    filterCopy.ClusterNameList.Contains(connector.ClusterName));
                }

                if (useConnector)
                {
                    // Connectors are handled strictly one after another: each command task is
                    // yielded and its status collected before the next connector is asked.
                    ITask<CommandStatus> executeCommandTask = connector.ExecuteCommand(command);
                    if (null != executeCommandTask)
                    {
                        yield return executeCommandTask;
                        statusArray.Add(executeCommandTask.Prop1);
                        if (!_isValid)
                        {
                            // If the session is released part way through, the overall status is
                            // computed from the statuses collected so far and the remaining
                            // connectors are skipped.
                            task.Prop1 = Status.Command.GetOverallStatus(statusArray);
                            yield break;
                        }
                    }
                }
            }
            // The overall status is computed by GetOverallStatus from one entry per connector that
            // returned a task.
            task.Prop1 = Status.Command.GetOverallStatus(statusArray);
        }

        public virtual ITask<CommandStatus> ExecuteCommand(IArchiveCommand command)
        {
            if (!_isValid)
            {
                return null;
            }
            return new IterativeTask<CommandStatus>(_taskQueue, t => ExecuteCommandTasks(command, t));
        }

        /// <summary>
        /// Archive commands carry no filter, so every active connector receives them in dictionary
        /// order, and their statuses are combined as for alarm commands.
        /// </summary>
        public IEnumerator<ITask> ExecuteCommandTasks(IArchiveCommand command, ITask<CommandStatus> task)
        {
            if (!_isValid)
            {
                task.Prop1 = Status.Command.SourceArchConnFailure;
                yield break;
            }

            var statusArray = new List<CommandStatus>();
            var connectorArray = new List<IRedundancyConnector>(_redundancyConnectors.Values);
            foreach (RedundancyConnector connector in connectorArray)
            {
                if (connector.IsActive)
                {
                    ITask<CommandStatus> executeCommandTask = connector.ExecuteCommand(command);

                    if (null != executeCommandTask)
                    {
                        yield return executeCommandTask;
                        statusArray.Add(executeCommandTask.Prop1);
                        if (!_isValid)
                        {
                            task.Prop1 = Status.Command.GetOverallStatus(statusArray);
                            yield break;
                        }
                    }
                }
            }
            task.Prop1 = Status.Command.GetOverallStatus(statusArray);
        }

        /// <summary>
        /// A null or blank cluster name reaches every connector in ConnectionTasks; a name reaches
        /// only that cluster.
        /// </summary>
        public virtual ITask Connect(string clusterName = null)
        {
            return new ForkJoinTask(_taskQueue, t => ConnectionTasks(clusterName, true));
        }

        public virtual ITask Disconnect(string clusterName = null)
        {
            return new ForkJoinTask(_taskQueue, t => ConnectionTasks(clusterName, false));
        }

        /// <summary>
        /// These parameterless overloads pass null, so they act on every connector.
        /// </summary>
        public virtual ITask Disconnect()
        { return Disconnect(null); }
        public virtual ITask Connect()
        { return Connect(null); }

        public override ITask Release()
        {
            // Nothing is torn down when this method is called; the teardown happens when the
            // returned task runs the private Release enumerator on the session queue.
            return new IterativeTask(_taskQueue, Release);
        }

        public virtual ITask Initialize(IAlarmModelConfiguration configuration)
        {
            // There is no validity check here; InitializeTasks checks _isValid itself and does
            // nothing on a released session.
            return new IterativeTask(_taskQueue, t => InitializeTasks(configuration));
        }

        public virtual ITask UpdateConfiguration(IAlarmModelConfiguration configuration)
        {
            if (!_isValid)
            {
                return null;
            }
            // Reconciles the running connectors with the new configuration instead of rebuilding
            // them all as Initialize does.
            return new IterativeTask(_taskQueue, t => UpdateConfigurationTasks(configuration));
        }

        public ITask<GetNextRecordNumberArgs> GetNextRecordNumber(int currentRecord, string filterStr, string cluster, int queryID)
        {
            if (!_isValid)
            {
                return null;
            }
            // This value, -1 together with the caller's queryID, is given to the task as its
            // starting result. The enumerator replaces Prop1 only when the cache query succeeds,
            // so a disconnected cluster, an unknown cluster or a bad filter leaves -1 in place.
            var getNextRecTask = new GetNextRecordNumberArgs(-1, queryID);
            return new IterativeTask<GetNextRecordNumberArgs>(getNextRecTask, _taskQueue, t => GetNextRecordNumberTasks(t, currentRecord, filterStr, cluster, queryID));
        }

        /// <summary>
        /// Builds a throwaway filter from filterStr with default fields, sorted by RECNO ascending,
        /// and asks the cluster's tag cache for the record number that follows currentRecord under
        /// that filter.
        /// </summary>
        private IEnumerator<ITask> GetNextRecordNumberTasks(IterativeTask<GetNextRecordNumberArgs> getNextRecTask,
                                                            int currentRecord, string filterStr, string cluster,
                                                            int queryID)
        {
            if (_isValid)
            {
                IRedundancyConnector connector = GetConnector(cluster);
                if (null != connector)
                {
                    // A disconnected cluster is logged as a warning and the search is abandoned,
                    // so the result stays at its starting value.
                    if (connector.State == RedundancyConnectorState.Disconnected)
                    {
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "ConnectionManager"), LoggingHelper.FormattedMethodName("UserConnectionSession.GetNextRecordNumber"), FormatHelper.Create("Cluster '{0}' disconnected", cluster));
                        yield break;
                    }

                    string selectFields = AlarmFilterConstants.AlarmDefaultFields;
                    string rowfilter = filterStr;
                    // ToString("d") writes the numeric value of the enum member rather than its
                    // name, giving the form "{RECNO,<number>}".
                    string orderbkeys = "{RECNO," + SortingDirection.ASC.ToString("d") + "}";
                    IAlarmFilter alarmFilter = new ConfigFilter(_taskQueue);
                    // The builder gathers the row filter, the field list and the sort keys into
                    // one set of change arguments, which UpdateProperties then applies to the new
                    // filter.
                    FilterModifiedEventArgs args =
                        FilterModifiedEventArgs.CreateBuilder(alarmFilter).RowFiltersCheckDefault(rowfilter)
                            .FieldNamesCheckDefault(selectFields).OrderbyKeysCheckDefault(orderbkeys)
                            .Args;
                    ITask updateFilterTask = alarmFilter.UpdateProperties(args);
                    yield return updateFilterTask;
                    // Applying the properties was yielded, so validity is checked again before the
                    // filter engine is built.
                    if (!_isValid)
                    {
                        yield break;
                    }
                    var filterEngine = new DataAccessFilterEngine();
                    // Only the assignment sits inside the try, because C# does not allow yield
                    // return inside a try block that has a catch clause.
                    try
                    {
                        filterEngine.Filter = alarmFilter;
                    }
                    catch (AlarmModelException e)
                    {
                        // A filter the engine rejects is logged with its AlarmError, and the
                        // search stops.
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "ConnectionManager"), LoggingHelper.FormattedMethodName("UserConnectionSession.GetNextRecordNumber"), FormatHelper.Create("Error establishing filter engine: {0}", e.AlarmError));
                        yield break;
                    }
                    ITask<int> task = connector.AlarmTagCache.GetNextRecordNumber(filterEngine, currentRecord);

                    if (null != task)
                    {
                        yield return task;
                        if (!_isValid)
                        {
                            yield break;
                        }

                        // The reply carries the caller's queryID next to the record number, so the
                        // caller can match each answer to the query it made.
                        getNextRecTask.Prop1 = new GetNextRecordNumberArgs(task.Prop1, queryID);
                    }
                    else
                    {
                        // A null task from the tag cache is logged as an error, and the result
                        // keeps its starting value of -1.
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "ConnectionManager"), LoggingHelper.FormattedMethodName("UserConnectionSession.GetNextRecordNumber"), FormatHelper.Create("Error getting query task"));
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "ConnectionManager"), LoggingHelper.FormattedMethodName("UserConnectionSession.GetNextRecordNumber"), FormatHelper.Create("Cluster '{0}' not configured", cluster));
                }
            }
        }

        public ITask<IAlarmRow> GetTagByRecordNumber(int rec, string cluster)
        {
            if (!_isValid)
            {
                return null;
            }
            // Unlike GetNextRecordNumber, no starting value is given, so when no row matches the
            // result is whatever the task holds by default.
            return new IterativeTask<IAlarmRow>(_taskQueue, t => GetTagByRecordNumberTasks(rec, cluster, t));
        }

        public ITask<int> GetRecordNumberByTag(string tag, string cluster)
        {
            if (!_isValid)
            {
                return null;
            }
            // -1 is the starting result, and the enumerator replaces it only when the cluster's
            // tag cache returns a task.
            return new IterativeTask<int>(-1, _taskQueue, t => GetRecordNumberByTagTasks(t, cluster, tag));
        }

        public ITask<IEnumerable<DataRow>> GetEvents(string cluster, string tag, DateTime start, DateTime end)
        {
            if (!_isValid)
            {
                return null;
            }
            // Handed straight to the event cache, so this work does not run on the session queue.
            return _eventCache.GetEvents(cluster, tag, start, end);
        }

        /// <summary>
        /// Looks up a single alarm row by record number through a key filter: one key row holding
        /// CLUSTER and RECNO, restricted to that cluster and limited to one row.
        /// </summary>
        private IEnumerator<ITask> GetTagByRecordNumberTasks(int rec, string cluster, ITask<IAlarmRow> task)
        {
            if (_isValid)
            {
                IRedundancyConnector connector = GetConnector(cluster);
                if (null != connector)
                {
                    if (connector.State != RedundancyConnectorState.Disconnected)
                    {
                        string selectFields = AlarmFilterConstants.AlarmDefaultFields;
                        string orderbkeys = "{RECNO," + SortingDirection.ASC.ToString("d") + "}";
                        int maxrows = 1;
                        IAlarmFilter keyFilter = new ConfigFilter(_taskQueue);
                        // The table's column layout comes from DataAccessCacheHelper for the
                        // filter's type; the one row added to it becomes the filter's key.
                        DataTable cacheTable = DataAccessCacheHelper.CreateCacheTable(keyFilter.Type, false);
                        DataRow row = cacheTable.NewRow();
                        row["CLUSTER"] = cluster;
                        row["RECNO"] = rec;
                        cacheTable.Rows.Add(row);
                        FilterModifiedEventArgs args =
                            FilterModifiedEventArgs.CreateBuilder(keyFilter).FieldNamesCheckDefault(selectFields).OrderbyKeysCheckDefault(orderbkeys).ClusterNamesCheckDefault(cluster).MaxRowsCheckDefault(maxrows).KeysCheckDefault(cacheTable.AsEnumerable()).Args;
                        ITask updateFilterTask = keyFilter.UpdateProperties(args);
                        yield return updateFilterTask;
                        if (!_isValid)
                        {
                            yield break;
                        }
                        var queryEngine = new DataAccessFilterEngine();
                        // TrySetFilter reports problems as an AlarmError instead of throwing, so
                        // no try block is needed here, unlike in GetNextRecordNumberTasks.
                        if (queryEngine.TrySetFilter(keyFilter) != AlarmError.None)
                        {
                            yield break;
                        }
                        ITask<QueryEventTaskCompletedArgs> queryTask = connector.AlarmTagCache.Query(queryEngine, true, 0);
                        if (null == queryTask)
                        {
                            yield break;
                        }
                        yield return queryTask;
                        // A query that finished without a result ends the lookup, and no row is
                        // set.
                        if (null == queryTask.Prop1)
                        {
                            yield break;
                        }

                        DataRowCollection rows = queryTask.Prop1.QueryResult.Rows;
                        // gets the first item in the returned result set. This should only return one or none item because we filtered upon RECNO
                        if (rows.Count > 0)
                        {
                            // Only the first row is wrapped, because the RECNO key together with a
                            // row limit of one leaves at most one match.
                            task.Prop1 = new AlarmRow(rows[0]);
                        }
                    }
                    else
                    {
                        // Disconnected clusters are logged as a warning and answered without a
                        // row.
                        LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Warning, "ConnectionManager"), LoggingHelper.FormattedMethodName("UserConnectionSession.GetTagByRecordNumberTasks"), FormatHelper.Create("Cluster '{0}' disconnected", cluster));
                    }
                }
                else
                {
                    LoggingHelper.WriteLog(LoggingConstraint.Create(0, TraceEventType.Error, "ConnectionManager"), LoggingHelper.FormattedMethodName("UserConnectionSession.GetTagByRecordNumberTasks"), FormatHelper.Create("Cluster '{0}' not configured", cluster));
                }
            }
        }

        /// <summary>
        /// Unlike the two record-number methods above, this one does not check whether the
        /// connector is disconnected before asking its tag cache.
        /// </summary>
        private IEnumerator<ITask> GetRecordNumberByTagTasks(ITask<int> task, string cluster, string tag)
        {
            if (_isValid)
            {
                IRedundancyConnector connector = GetConnector(cluster);
                if (null != connector)
                {
                    ITask<int> getRecordNumberTask = connector.AlarmTagCache.GetRecordNumberByTag(tag);
                    if (null != getRecordNumberTask)
                    {
                        yield return getRecordNumberTask;
                        if (!_isValid)
                        {
                            yield break;
                        }
                        task.Prop1 = getRecordNumberTask.Prop1;
                    }
                }
            }
        }

        /// <summary>
        /// The filter is copied first; each selected connector is then asked for its own data
        /// access, and the single-cluster results are wrapped in one multi-cluster object.
        /// </summary>
        private IEnumerator<ITask> CreateDataAccessTasks(IAlarmFilter alarmFilter, ITask<IDataAccess> task)
        {
            if (!_isValid)
            {
                yield break;
            }

            // alarmFilter and the result of the copy task are both used without null checks, so
            // this path needs a non-null filter whose copy succeeds.
            ITask<IAlarmFilter> copyFilterTask = alarmFilter.Copy(_taskQueue);
            yield return copyFilterTask;

            if (!_isValid)
            {
                yield break;
            }

            IAlarmFilter filterCopy = copyFilterTask.Prop1;
            IDataAccess dataAccess = null;

            var clusterList = new List<ISingleClusterDataAccess>();
            // With an explicit cluster list, names that have no configured connector are skipped
            // without a message; without a list, every configured connector is used.
            if ((null != filterCopy.ClusterNameList) && (0 < filterCopy.ClusterNameList.Count))
            {
                // queuing the task to each connection

                foreach (string clusterName in filterCopy.ClusterNameList)
                {
                    IRedundancyConnector connector = GetConnector(clusterName);
                    if (null != connector)
                    {
                        IDataAccess clusterDataAccess = null;
                        ITask<IDataAccess> createDataAccessTask = connector.CreateDataAccess(filterCopy);
                        if (null != createDataAccessTask)
                        {
                            yield return createDataAccessTask;
                        }
                        // Prop1 is read only when a task was actually produced; a connector that
                        // returns no task contributes nothing.
                        if (null != createDataAccessTask)
                        {
                            clusterDataAccess = createDataAccessTask.Prop1;
                        }
                        if (null != clusterDataAccess)
                        {
                            // Only results that implement ISingleClusterDataAccess are collected;
                            // other results are not added to the combined object.
                            var clusterType = clusterDataAccess as ISingleClusterDataAccess;
                            if (null != clusterType)
                            {
                                clusterList.Add(clusterType);
                            }
                        }
                        // When the session is released while a connector is being asked, the
                        // objects already collected have their releases enqueued without waiting,
                        // and the result stays unset.
                        if (!_isValid)
                        {
                            foreach (ISingleClusterDataAccess da in clusterList)
                            {
                                ITask releaseTask = da.Release();
                                if (null != releaseTask)
                                {
                                    releaseTask.Enqueue();
                                }
                            }
                            yield break;
                        }
                    }
                }
            }
            else
            {
                // Copying the values lets this loop survive changes to the dictionary made while
                // the enumerator is suspended.
                var connectorArray = new List<IRedundancyConnector>(_redundancyConnectors.Values);
                foreach (IRedundancyConnector connector in connectorArray)
                {
                    if (null != connector)
                    {
                        IDataAccess clusterDataAccess = null;
                        ITask<IDataAccess> createDataAccessTask = connector.CreateDataAccess(filterCopy);
                        if (null != createDataAccessTask)
                        {
                            yield return createDataAccessTask;
                        }
                        if (null != createDataAccessTask)
                        {
                            clusterDataAccess = createDataAccessTask.Prop1;
                        }
                        if (null != clusterDataAccess)
                        {
                            var clusterType = clusterDataAccess as ISingleClusterDataAccess;
                            if (null != clusterType)
                            {
                                clusterList.Add(clusterType);
                            }
                        }
                        if (!_isValid)
                        {
                            foreach (ISingleClusterDataAccess da in clusterList)
                            {
                                ITask releaseTask = da.Release();
                                if (null != releaseTask)
                                {
                                    releaseTask.Enqueue();
                                }
                            }
                            yield break;
                        }
                    }
                }
            }

            // If no connector produced a usable result, the task's result is null. For example, a
            // filter naming clusters A and X, where only A is configured, gives a combined object
            // that wraps A's result alone.
            if (0 < clusterList.Count)
            {
                string userName = UserCredential is GuestDBCredential ? "Guest" : UserCredential.UserName;
                // The combined object runs on its own queue, named after the user or "Guest", and
                // is created with WaitForAllClusters switched on.
                dataAccess = new MultipleClusterDataAccess(_taskManager.CreateQueue("MultipleClusterDataAccess:" + userName), clusterList, filterCopy) { WaitForAllClusters = true };
            }

            task.Prop1 = dataAccess;
        }

        /// <summary>
        /// Same fan-out as CreateDataAccessTasks, but for subscriptions; this method has no
        /// validity check before the filter copy, only after it.
        /// </summary>
        private IEnumerator<ITask> CreateSubscriptionTasks(IAlarmFilter alarmFilter,
                                                           ITask<ISubscription> task)
        {
            ITask<IAlarmFilter> copyFilterTask = alarmFilter.Copy(_taskQueue);
            if (null != copyFilterTask)
            {
                yield return copyFilterTask;
            }

            // A released session, a null copy task or a null copy all end the enumerator without
            // setting a result.
            if (!_isValid || null == copyFilterTask || null == copyFilterTask.Prop1)
            {
                yield break;
            }

            IAlarmFilter filterCopy = copyFilterTask.Prop1;
            var clusterList = new List<ISubscription>();
            var connectorList = new List<IRedundancyConnector>();

            if ((null != filterCopy.ClusterNameList) && (0 < filterCopy.ClusterNameList.Count))
            {
                // retrieve the valid redundancy connectors
                connectorList.AddRange(_redundancyConnectors.Where(connector => filterCopy.ClusterNameList.Contains(connector.Key)).Select(connector => connector.Value));
            }
            else
            {
                connectorList.AddRange(_redundancyConnectors.Values);
            }

            foreach (IRedundancyConnector connector in connectorList)
            {
                ISubscription subscription = null;
                ITask<ISubscription> createSubscriptionTask = connector.CreateSubscription(filterCopy);
                if (null != createSubscriptionTask)
                {
                    yield return createSubscriptionTask;
                }
                if (null != createSubscriptionTask)
                {
                    subscription = createSubscriptionTask.Prop1;
                }
                if (null != subscription)
                {
                    clusterList.Add(subscription);
                }
                // Released part way through: the subscriptions collected so far have their
                // releases enqueued without waiting, and no combined subscription is returned.
                if (!_isValid)
                {
                    foreach (ISubscription sub in clusterList)
                    {
                        ITask releaseTask = sub.Release();
                        if (null != releaseTask)
                        {
                            releaseTask.Enqueue();
                        }
                    }
                    yield break;
                }
            }

            // The task's result is set only when at least one connector gave a subscription;
            // otherwise it is never assigned.
            if (0 < clusterList.Count)
            {
                string userName = UserCredential is GuestDBCredential ? "Guest" : UserCredential.UserName;
                task.Prop1 =
                    new MultipleClusterSubscription(
                        _taskManager.CreateQueue("MultipleClusterSubscription:" + userName), clusterList);
            }
        }

        /// <summary>
        /// A null filter, a null copy task or a null copy ends this enumerator with no result; that
        /// is the path CreateDataCount logs as "(null)".
        /// </summary>
        private IEnumerator<ITask> CreateDataCountTasks(IAlarmFilter alarmFilter, ITask<IDataCount> task)
        {
            if (!_isValid)
            {
                yield break;
            }

            IAlarmFilter filterCopy = null;
            if (null != alarmFilter)
            {
                ITask<IAlarmFilter> copyFilterTask = alarmFilter.Copy(_taskQueue);
                if (null != copyFilterTask)
                {
                    yield return copyFilterTask;
                    if (!_isValid)
                    {
                        yield break;
                    }
                    filterCopy = copyFilterTask.Prop1;
                }
            }

            if (null == filterCopy)
            {
                yield break;
            }

            IDataCount dataCount = null;

            var clusterList = new List<ISingleClusterDataCount>();
            // The cluster list and fallback rules match CreateDataAccessTasks: listed names must
            // be configured, and no list means every connector.
            if ((null != filterCopy.ClusterNameList) && (0 < filterCopy.ClusterNameList.Count))
            {
                // queuing the task to each connection

                foreach (string clusterName in filterCopy.ClusterNameList)
                {
                    IRedundancyConnector connector = GetConnector(clusterName);
                    if (null != connector)
                    {
                        ISingleClusterDataCount singleClusterDataCount = null;
                        ITask<ISingleClusterDataCount> createDataCountTask = connector.CreateDataCount(filterCopy);
                        if (null != createDataCountTask)
                        {
                            yield return createDataCountTask;
                        }
                        if (null != createDataCountTask)
                        {
                            singleClusterDataCount = createDataCountTask.Prop1;
                        }
                        if (null != singleClusterDataCount)
                        {
                            clusterList.Add(singleClusterDataCount);
                        }
                        if (!_isValid)
                        {
                            // Released part way through: each collected count that returns a
                            // release task gets that task enqueued without waiting.
                            foreach (ITask countReleaseTask in clusterList.Select(count => count.Release()).Where(releaseTask => null != releaseTask))
                            {
                                countReleaseTask.Enqueue();
                            }
                            yield break;
                        }
                    }
                }
            }
            else
            {
                var connectorArray = new List<IRedundancyConnector>(_redundancyConnectors.Values);
                foreach (IRedundancyConnector connector in connectorArray)
                {
                    if (null != connector)
                    {
                        ISingleClusterDataCount singleClusterDataCount = null;
                        ITask<ISingleClusterDataCount> createDataCountTask = connector.CreateDataCount(filterCopy);
                        if (null != createDataCountTask)
                        {
                            yield return createDataCountTask;
                        }
                        if (null != createDataCountTask)
                        {
                            singleClusterDataCount = createDataCountTask.Prop1;
                        }
                        if (null != singleClusterDataCount)
                        {
                            clusterList.Add(singleClusterDataCount);
                        }
                        if (!_isValid)
                        {
                            foreach (ITask countReleaseTask in clusterList.Select(count => count.Release()).Where(releaseTask => null != releaseTask))
                            {
                                countReleaseTask.Enqueue();
                            }
                            yield break;
                        }
                    }
                }
            }

            // Counts from several clusters are wrapped in one MultipleClusterAlarmCount on a queue
            // named after the user; with none, the result is null.
            if (0 < clusterList.Count)
            {
                string userName = UserCredential is GuestDBCredential ? "Guest" : UserCredential.UserName;
                dataCount =
                    new MultipleClusterAlarmCount(
                        _taskManager.CreateQueue("MultipleClusterDataCount:" + userName), clusterList);
            }

            task.Prop1 = dataCount;
        }

        /// <summary>
        /// Builds a server property from the DA subscription of the connector for the
        /// configuration's CurrentProcessCluster only; other clusters are not consulted.
        /// </summary>
        private IEnumerator<ITask> CreateServerPropertyTask(IterativeTask<IServerProperty> parentTask,
                                                     ServerPropertyType type, ITaskQueue callbackTaskQueue)
        {
            // Cleared first so that every early exit below leaves a null result.
            parentTask.Prop1 = null;
            if (_isValid && _redundancyConnectors != null)
            {
                // _configuration is dereferenced here, so Initialize or UpdateConfiguration must
                // already have run on this session.
                if (_configuration.CurrentProcessCluster != null && _redundancyConnectors.ContainsKey(_configuration.CurrentProcessCluster))
                {
                    IDaSubscriptionProvider subscriptionProvider = _redundancyConnectors[_configuration.CurrentProcessCluster];
                    if (subscriptionProvider != null)
                    {
                        ITask<IDaSubscription> subscriptionTask = subscriptionProvider.GetDaSubscription();
                        if (null != subscriptionTask)
                        {
                            yield return subscriptionTask;
                            // Validity is checked after the yield, so a session released while
                            // waiting for the subscription returns null.
                            if (_isValid && subscriptionTask.Prop1 != null)
                            {
                                IDaSubscription daSubscription = subscriptionTask.Prop1;
                                parentTask.Prop1 = _serverPropertyFactory.CreateServerProperty(type, callbackTaskQueue, daSubscription);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks every connector to switch locale, then stores the new value both as LocaleId and as
        /// the last server-side locale.
        /// </summary>
        private IEnumerator<ITask> UpdateUserLocaleTasks(ForkJoinTask task, int localeId)
        {
            if (!_isValid)
            {
                yield break;
            }
            
            // With no connectors, LocaleId keeps its old value, because the assignments sit inside
            // this block.
            if (null != _redundancyConnectors && 0 < _redundancyConnectors.Count)
            {
                foreach (IRedundancyConnector connector in _redundancyConnectors.Values)
                {
                    yield return connector.UpdateUserLocale(localeId);
                }
                LocaleId = localeId;
                // Storing the value here makes the server's echo of the same locale count as a
                // repeat. For example, after a user sets 1031, a report of 1031 from the server
                // raises no ServerLocaleChanged.
                _serverSideLocaleId = localeId;
            }
        }

        /// <summary>
        /// Returns null for a released session, a blank name or an unknown cluster; the lookup
        /// ignores case because of the dictionary's comparer.
        /// </summary>
        internal virtual IRedundancyConnector GetConnector(string
            clusterName)
        {
            IRedundancyConnector connector = null;
            if (!_isValid)
            {
                return connector;
            }
            if (!string.IsNullOrWhiteSpace(clusterName) && _redundancyConnectors != null)
            {
                _redundancyConnectors.TryGetValue(clusterName, out connector);
            }
            return connector;
        }

        /// <summary>
        /// Turns the session off before any yield, so every other enumerator sees _isValid false at
        /// its next check, and a second Release finds it already false and returns at once.
        /// </summary>
        private IEnumerator<ITask> Release(IterativeTask task)
        {
            if (!_isValid)
            {
                yield break;
            }
            _isValid = false;

            if (_redundancyConnectors != null)
            {
                // The connectors are taken out and the dictionary set to null before the first
                // yield, so no lookup made during teardown can return a connector that is being
                // released.
                var connectorList = new List<IRedundancyConnector>(_redundancyConnectors.Values);
                _redundancyConnectors.Clear();
                _redundancyConnectors = null;
                foreach (var connector in connectorList)
                {
                    // Only sessions with a user name registered the locale handler in
                    // AddConnectorTasks, so only those remove it here.
                    if (UserCredential != null && (!string.IsNullOrEmpty(UserCredential.UserName)))
                    {
                        var subTask = connector.GetDaSubscription();
                        if (subTask != null)
                        {
                            yield return subTask;
                            subTask.Prop1.DataChanged.Unregister(HandleServerSideLocaleChange);
                        }
                    }
                    // Connector releases are waited for one at a time, unlike the event cache
                    // release below, which is only enqueued.
                    ITask releaseTask = connector.Release();
                    if (null != releaseTask)
                    {
                        yield return releaseTask;
                    }
                }
            }

            if (null != _eventCache)
            {
                ITask releaseTask = _eventCache.Release();
                if (null != releaseTask)
                {
                    // The cache release is enqueued and not waited for, so Release can finish
                    // before the cache has been torn down.
                    releaseTask.Enqueue();
                }
                _eventCache = null;
            }

            // The session queue is kept; only the configuration and the task manager references
            // are dropped.
            _configuration = null;
            _taskManager = null;
        }

        private ITask AddConnector(string clusterName,
                                   IAlarmModelConfiguration configuration)
        {
            if (!_isValid)
            {
                return null;
            }
            // Returns null on a released session, which InitializeTasks and
            // UpdateConfigurationTasks read as "nothing to wait for".
            return new IterativeTask(_taskQueue, t => AddConnectorTasks(t, clusterName, configuration));
        }

        /// <summary>
        /// Creates a connector, initializes it, connects it if the session is connected, hooks up
        /// the user's locale subscription, and finally stores it. If the session is released at any
        /// of the waiting points, the new connector's release is enqueued and the connector is
        /// never stored.
        /// </summary>
        private IEnumerator<ITask> AddConnectorTasks(IterativeTask task,
                                                     string clusterName, IAlarmModelConfiguration configuration)
        {
            // Blank names, a released session (null dictionary) and clusters that already have a
            // connector are skipped, so calling this for an existing cluster changes nothing.
            if (!string.IsNullOrWhiteSpace(clusterName) && _redundancyConnectors != null && GetConnector(clusterName) == null && !_redundancyConnectors.ContainsKey(clusterName))
            {
                IRedundancyConnector connector = _redundancyConnectorFactory.Create(clusterName);
                ITask initializeTask = connector.Initialize(configuration);
                // If Initialize returns no task, the connect and subscription steps are skipped,
                // but the connector is still stored below.
                if (null != initializeTask)
                {
                    yield return initializeTask;
                    if (!_isValid)
                    {
                        ITask releaseTask = connector.Release();
                        if (null != releaseTask)
                        {
                            releaseTask.Enqueue();
                        }
                        yield break;
                    }
                    // New connectors follow the session's last Connect or Disconnect request, so a
                    // cluster added after Connect starts connected.
                    if (IsConnected)
                    {
                        ITask connectTask = connector.Connect(null);
                        if (null != connectTask)
                        {
                            yield return connectTask;
                            if (!_isValid)
                            {
                                ITask releaseTask = connector.Release();
                                if (null != releaseTask)
                                {
                                    releaseTask.Enqueue();
                                }
                                yield break;
                            }
                        }
                    }
                    if ((UserCredential != null) && (!string.IsNullOrEmpty(UserCredential.UserName)))
                    {
                        var subscriptionTask = connector.GetDaSubscription();
                        if (null != subscriptionTask)
                        {
                            yield return subscriptionTask;
                            if (!_isValid)
                            {
                                ITask releaseTask = connector.Release();
                                if (null != releaseTask)
                                {
                                    releaseTask.Enqueue();
                                }
                                yield break;
                            }
                            IDaSubscription daSubscription = subscriptionTask.Prop1;
                            // The handler is registered on the session queue before the
                            // subscription starts. The subscribe task is only enqueued, so the
                            // connector is stored without waiting for the first value.
                            daSubscription.DataChanged.Register(_taskQueue, HandleServerSideLocaleChange);
                            ITask subscribeTask = daSubscription.Subscribe(BuildUserLocalePropertyName(UserCredential.UserName));
                            if (null != subscribeTask)
                            {
                                subscribeTask.Enqueue();
                            }
                        }
                    }
                }
                // Keyed by the connector's own ClusterName, and checked again because the
                // dictionary may have gained this name while this enumerator was suspended.
                if (!_redundancyConnectors.ContainsKey(connector.ClusterName))
                {
                    _redundancyConnectors.Add(connector.ClusterName, connector);
                }
            }
        }

        private string BuildUserLocalePropertyName(string username)
        {
            // For a user named "op1" this gives "Torleren Users.op1.Locale", the key matched in
            // HandleServerSideLocaleChange.
            return "Torleren Users." + username + ".Locale";
        }

        /// <summary>
        /// Called through the DataChanged registrations made in AddConnectorTasks; it reacts only
        /// to the locale property of this session's user.
        /// </summary>
        private void HandleServerSideLocaleChange(IDataChangedEventArgs args)
        {
            if (null == args)
            {
                throw new ArgumentNullException();
            }

            // Keys are compared without regard to case, so a reported key that differs only in
            // case still matches.
            if (String.Compare(args.ItemValue.Key,
                               BuildUserLocalePropertyName(UserCredential.UserName),
                               StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                // The boxed value is unboxed as uint and then converted to int; a value that is
                // not a boxed uint throws InvalidCastException.
                var localeId = (int)(uint)args.ItemValue.Value;
                if (localeId != _serverSideLocaleId)
                {
                    // Only trigger if:
                    // 1. Not already the same
                    // 2. Someone is already listening for the change
                    if ((localeId != LocaleId)
                        && _serverLocaleChanged.HasRegisteredCallbacks)
                    {
                        // The event carries the session, the user name and the new locale to every
                        // registered callback.
                        _serverLocaleChanged.EnqueueCallbackTasks(new ServerLocaleChangedEventArgs(this, UserCredential.UserName, localeId));
                    }
                    // Updated even when no callback fired, so later reports of the same value are
                    // still treated as repeats.
                    _serverSideLocaleId = localeId;
                }
            }

        }

        /// <summary>
        /// Performs a full rebuild: every existing connector loses the locale handler and has its
        /// release enqueued, the dictionary is emptied, and one connector is added for each
        /// configured cluster in order.
        /// </summary>
        private IEnumerator<ITask> InitializeTasks(IAlarmModelConfiguration configuration)
        {
            if (_isValid)
            {
                _configuration = configuration;
                foreach (IRedundancyConnector connector in _redundancyConnectors.Values)
                {
                    if (UserCredential != null && (!string.IsNullOrEmpty(UserCredential.UserName)))
                    {
                        var subTask = connector.GetDaSubscription();
                        if (subTask != null)
                        {
                            yield return subTask;
                            subTask.Prop1.DataChanged.Unregister(HandleServerSideLocaleChange);
                        }
                    }
                    ITask releaseTask = connector.Release();
                    if (null != releaseTask)
                    {
                        releaseTask.Enqueue();
                    }
                }
                // The dictionary is emptied before any add, so AddConnectorTasks never finds an
                // old entry and skips a cluster.
                _redundancyConnectors.Clear();

                // A null configuration or null cluster list leaves the session with no connectors
                // at all.
                if (null != configuration && configuration.Clusters != null)
                {
                    foreach (IAlarmClusterConfiguration clusterConfig in configuration.Clusters)
                    {
                        ITask addConnectorTask = AddConnector(clusterConfig.ClusterName, configuration);
                        if (null != addConnectorTask)
                        {
                            // There is no validity check between adds, because AddConnector
                            // returns null once the session has been released.
                            yield return addConnectorTask;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Three phases: connectors whose cluster is gone are set aside, the remaining ones are
        /// updated in place, the set-aside ones are removed and released, and new clusters are
        /// added. For example, with connectors A and B and a new configuration of B and C, A is
        /// released, B is updated and C is created.
        /// </summary>
        private IEnumerator<ITask> UpdateConfigurationTasks(IAlarmModelConfiguration configuration)
        {
            if (_isValid)
            {
                _configuration = configuration;

                var connectors = new List<IRedundancyConnector>();
                // Iterating a copy of the pairs keeps the loop valid while this enumerator is
                // suspended at a yield.
                var oldConnectors = new List<KeyValuePair<string, IRedundancyConnector>>(_redundancyConnectors);
                foreach (var connector in oldConnectors)
                {
                    // With a null configuration no connector is set aside; each one is updated
                    // with null instead.
                    if (null != configuration)
                    {
                        var newConfig = configuration.FindCluster(connector.Key);
                        if (null == newConfig)
                        {
                            connectors.Add(connector.Value);
                            continue;
                        }
                    }
                    ITask updateTask = connector.Value.UpdateConfiguration(configuration);
                    if (null != updateTask)
                    {
                        yield return updateTask;
                    }
                    if (!_isValid)
                    {
                        yield break;
                    }
                }

                foreach (var connector in connectors)
                {
                    // Removed from the dictionary before the first yield, so lookups stop finding
                    // it while its subscription is being unhooked.
                    _redundancyConnectors.Remove(connector.ClusterName);
                    if (UserCredential != null && (!string.IsNullOrEmpty(UserCredential.UserName)))
                    {
                        var subTask = connector.GetDaSubscription();
                        if (subTask != null)
                        {
                            yield return subTask;
                            subTask.Prop1.DataChanged.Unregister(HandleServerSideLocaleChange);
                        }
                    }
                    ITask releaseTask = connector.Release();
                    if (null != releaseTask)
                    {
                        releaseTask.Enqueue();
                    }
                }

                if (null != configuration && null != configuration.Clusters)
                {
                    foreach (IAlarmClusterConfiguration clusterConfig in configuration.Clusters)
                    {
                        // AddConnectorTasks skips clusters that already have a connector, so only
                        // new clusters produce connectors here.
                        ITask addConnectorTask = AddConnector(clusterConfig.ClusterName, configuration);
                        if (null != addConnectorTask)
                        {
                            yield return addConnectorTask;
                        }
                        if (!_isValid)
                        {
                            yield break;
                        }
                    }
                }

                // Raised only when every phase finished without the session being released.
                _configurationChanged.EnqueueCallbackTasks(new ConfigurationChangedEventArgs());
            }
        }

        /// <summary>
        /// A blank name acts on every connector from a snapshot list and passes the blank name on
        /// to each; a named cluster acts only on that connector.
        /// </summary>
        private IEnumerator<ITask> ConnectionTasks(string clusterName, bool connect)
        {
            if (_isValid)
            {

                if (string.IsNullOrWhiteSpace(clusterName))
                {
                    foreach (IRedundancyConnector connector in ConnectorList)
                    {
                        ITask connectTask = connect ? connector.Connect(clusterName) : connector.Disconnect(clusterName);
                        if (null != connectTask)
                        {
                            yield return connectTask;
                        }
                        if (!_isValid)
                        {
                            yield break;
                        }
                    }
                }
                else
                {
                    IRedundancyConnector connector = GetConnector(clusterName);
                    // An unknown cluster name does nothing here, but IsConnected is still set
                    // below.
                    if (null != connector)
                    {
                        ITask connectTask = connect ? connector.Connect(clusterName) : connector.Disconnect(clusterName);
                        if (null != connectTask)
                        {
                            yield return connectTask;
                        }
                    }
                }
                // Set for single-cluster calls too, so the session-wide flag follows the most
                // recent request, whatever cluster it named.
                IsConnected = connect;
            }
        }

        /// <summary>
        /// Each proxy is created with the caller's queue and kept only if its Initialize returned a
        /// task; after Release, ConnectorList is null and no result is set.
        /// </summary>
        private IEnumerator<ITask> CreateRedundancyConnectorStatusProxies(
            ITask<IList<IRedundancyConnectorStatusProxy>> task, ITaskQueue taskQueue)
        {
            IList<IRedundancyConnectorStatusProxy> proxies = new List<IRedundancyConnectorStatusProxy>();
            IList<IRedundancyConnector> connectors = ConnectorList;
            if (null != connectors)
            {
                foreach (RedundancyConnector connector in connectors)
                {
                    IRedundancyConnectorStatusProxy proxy =
                        _redundancyConnectorFactory.CreateRedundancyConnectorStatusProxy(taskQueue, connector);
                    var initTask = proxy.Initialize();
                    if (null != initTask)
                    {
                        yield return initTask;
                        proxies.Add(proxy);
                    }
                }
                task.Prop1 = proxies;
            }
        }

        /// <summary>
        /// Gives a read-only list of the connectors seen through their status interface; each
        /// connector is cast in the foreach, and after Release the method returns null.
        /// </summary>
        private IList<IRedundancyConnectorStatus> CreateRedundancyConnectorStatusList()
        {
            IList<IRedundancyConnector> connectors = ConnectorList;
            if (null == connectors)
            {
                return null;
            }

            IList<IRedundancyConnectorStatus> statuses = new List<IRedundancyConnectorStatus>();
            // The foreach casts each connector to IRedundancyConnectorStatus, so the list holds
            // the connectors themselves.
            foreach (IRedundancyConnectorStatus connector in connectors)
            {
                statuses.Add(connector);
            }
            return new ReadOnlyCollection<IRedundancyConnectorStatus>(statuses);
        }

        /// <summary>
        /// Swaps the credential only for the same non-guest user (user names compared without
        /// regard to case) and only when the new credential is not equal to the current one; in
        /// every other case the task does nothing.
        /// </summary>
        private IEnumerator<ITask> SetCredentialTasks(IDBCredential input)
        {
            if (_isValid && (null != UserCredential) && !(UserCredential is GuestDBCredential) &&
                UserCredential.UserName.Equals(input.UserName,
                                               StringComparison.InvariantCultureIgnoreCase))
            {
                if (!(UserCredential.Equals(input)))
                {
                    // The session's credential is replaced before any connector is updated, so the
                    // locale handler and the queue names used after this point see the new
                    // credential.
                    UserCredential = input;
                    if (null != _redundancyConnectors)
                    {
                        var redundancyConnectors = new List<IRedundancyConnector>(_redundancyConnectors.Values);
                        foreach (RedundancyConnector redCon in redundancyConnectors)
                        {
                            if (null != redCon)
                            {
                                // An empty input.Cluster updates every connector; otherwise only
                                // the connector whose ClusterName equals it with case-sensitive ==
                                // is updated.
                                if (string.IsNullOrEmpty(input.Cluster) || (redCon.ClusterName == input.Cluster))
                                {
                                    ITask updateCredentialTask = redCon.SetCredential(input);
                                    if (null != updateCredentialTask)
                                    {
                                        yield return updateCredentialTask;
                                    }
                                    // The credential update stops at the first check that finds
                                    // the session released, leaving later connectors with their
                                    // old credential.
                                    if (!_isValid)
                                    {
                                        yield break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
