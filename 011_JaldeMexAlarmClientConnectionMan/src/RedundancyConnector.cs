/*
 * Manages one cluster of redundant alarm servers through a list of server connector proxies, and
 * runs its work as tasks on its own connector queue. Each public method returns a task that the
 * caller must enqueue, or null when the connector is not valid. Initialize or UpdateConfiguration
 * builds and updates the connector list and sets the validity flag. Connect then drives every
 * connector and can wait for one to open. Connector events lead to UpdateConnectionStateTasks,
 * which recomputes the overall state and the first available server, rebinds the unfiltered and DA
 * subscriptions, and raises callbacks. Release clears the validity flag first, and work in flight
 * checks that flag after each awaited step so it can stop and hand back what it built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// The class <see cref="RedundancyConnector"/> is used to manage a single cluster of redundant servers. 
    /// </summary>
    internal class RedundancyConnector : BaseReleasable, IRedundancyConnector
    {
        #region Members
        /// <summary>
        /// Overall connection state. Only the private State setter writes it, and only
        /// UpdateConnectionStateTasks calls that setter, so it keeps the enum's default value until
        /// the first connector event.
        /// </summary>
        private RedundancyConnectorState _state;

        /// <summary>
        /// One control proxy for each configured server with a non-negative priority, in the order
        /// InitializeTasks added them. ReleaseConnectors sets this to null, so code that can run
        /// after release checks for null or for the validity flag first.
        /// </summary>
        private List<IServerConnectorControlProxy> _connectorList;

        /// <summary>
        /// The first available connector as of the last UpdateConnectionStateTasks run. It is
        /// compared by reference to detect a switch of active server, and it supplies the server
        /// name in state-change events.
        /// </summary>
        private IServerConnectorControlProxy _currentFirstConnector;

        // Task manager and queues
        private readonly ITaskManager _taskManager;
        /// <summary>
        /// Nearly every task body, event handler and setter here runs on this queue, and the list
        /// and fields are read and written without locks on that basis.
        /// </summary>
        private readonly ITaskQueue _connectorTaskQueue;
        /// <summary>
        /// Connect, Disconnect and both ExecuteCommand overloads use this queue. It is built on
        /// _connectorTaskQueue, so their bodies still run in line with the rest of this connector's
        /// work.
        /// </summary>
        private readonly ITaskQueue _sequentialCompletionTaskQueue; // This task queue is used to complete tasks sequentially (in the order tasks are enqueued).
        /// <summary>
        /// Replaced only through the AlarmTagCache setter. It is passed to each new ServerConnector
        /// in InitializeTasks, and Release releases it and sets it to null.
        /// </summary>
        private IAlarmTagCache _alarmTagCache;

        /// <summary>
        /// Raised through NotifyConnectionStateChanged with this connector, the new state and the
        /// active server name whenever the computed state changes.
        /// </summary>
        private readonly TaskEvent<RedundantConnectionStateChangedEventArgs> _redundantConnectionStateChanged =
            new TaskEvent<RedundantConnectionStateChangedEventArgs>();

        private const int _maxRetries = 3;

        /// <summary>
        /// Builds data access objects, counts and subscriptions for this cluster. InitializeTasks
        /// pushes DefaultLocaleId and DefaultQueryRowLimit into it from configuration.
        /// </summary>
        private readonly RedundancyConnectorDataAccessFactory _dataAccessFactory;

        /// <summary>
        /// Supplies the user credential for Identifier and is passed to server connectors and
        /// locale events. It may be null; Identifier then falls back to the guest name.
        /// </summary>
        private readonly IUserConnectionSession _session;

        /// <summary>
        /// Stays -1 until a server raises a ServerConfigurationChangedEventArgs. While it is -1,
        /// ObtainLeaseTasks gives up with Retry false. Any other value is the cap compared against
        /// the current lease count.
        /// </summary>
        private short _maxClientLeases = -1;

        private readonly IServerConnectorFactory _serverConnectorFactory;

        /// <summary>
        /// Used only to construct the alarm tag cache.
        /// </summary>
        private readonly DelayedEnqueueManager _delayedEnqueueManager;

        /// <summary>
        /// Created on the first GetDaSubscription call and kept afterwards. Its provider is
        /// switched on each connection state change and cleared before a disconnect.
        /// </summary>
        private IRedundantDaSubscription _mainServerOpcDaSubscription;

        /// <summary>
        /// Holds the unfiltered subscription taken from the current first available server.
        /// UpdateConnectionStateTasks swaps it when the active server changes.
        /// </summary>
        private readonly UnfilteredSubscriptionProxy _unfilteredSubscriptionProxy;

        /// <summary>
        /// Set when a locale update could not reach a server. The next connection state change
        /// retries it with the stored LocaleId.
        /// </summary>
        private bool _hasPendingLocaleUpdate;

        /// <summary>
        /// Raised after a server has applied a user locale update.
        /// </summary>
        private readonly TaskEvent<ServerLocaleChangedEventArgs> _localeChanged = new TaskEvent<ServerLocaleChangedEventArgs>();

        /// <summary>
        /// Set by Release and never cleared. InitializeTasks checks it, so the validity flag cannot
        /// be turned back on after release.
        /// </summary>
        private bool _released;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RedundancyConnector"/> class.
        /// </summary>
        /// <param name="clusterName">The name of the cluster</param>
        /// <param name="taskManager"> The taskmanager to be used. </param>
        /// <param name="session"></param>
        /// <param name="serverConnectorFactory"></param>
        /// <param name="delayedEnqueueManager"></param>
        public RedundancyConnector(string clusterName, ITaskManager taskManager, IUserConnectionSession session,
                                    IServerConnectorFactory serverConnectorFactory, DelayedEnqueueManager delayedEnqueueManager)
            : base(false /*don't auto release*/)
        {
            // Only the task manager is checked; session, factory and delayed enqueue manager are
            // stored as given, and the session may be null.
            if (taskManager == null)
            {
                throw new ArgumentNullException("TaskManager cannot be null");
            }

            _taskManager = taskManager;

            _connectorList = new List<IServerConnectorControlProxy>();

            // ClusterName and _session must both be set before the queues below are created,
            // because Identifier reads them to build the queue names.
            ClusterName = clusterName;

            LocaleId = 0;      // reset all language (will be filled up when reading local file)

            // Active by default until InitializeTasks copies IsActive from the matching cluster
            // configuration.
            IsActive = true;

            _session = session;
            _serverConnectorFactory = serverConnectorFactory;
            _delayedEnqueueManager = delayedEnqueueManager;

            // With no session user name and a cluster called North, Identifier gives
            // "Guest:North", so this queue is named "RedundancyConnector_Guest:North".
            _connectorTaskQueue = _taskManager.CreateQueue("RedundancyConnector_" + Identifier);

            _sequentialCompletionTaskQueue = new SequentialCompletionTaskQueue(_connectorTaskQueue,
                                                                               "RedundancyConnector." + GetHashCode());

            // The setter only enqueues a task, so _alarmTagCache stays null until that task runs
            // on the connector queue, not by the end of the constructor.
            AlarmTagCache = new AlarmTagCache(_taskManager.CreateQueue("AlarmTagCache_" + Identifier), this, _delayedEnqueueManager);

            _mainServerOpcDaSubscription = null;

            // The unfiltered subscription proxy gets its own queue, and the same instance is
            // shared with the data access factory on the next line.
            _unfilteredSubscriptionProxy = new UnfilteredSubscriptionProxy(_taskManager.CreateQueue("UnfilteredSubscriptionProxy_" + Identifier));
            _dataAccessFactory = new RedundancyConnectorDataAccessFactory(this, _taskManager, _unfilteredSubscriptionProxy);

            _hasPendingLocaleUpdate = false;
            DefaultLocaleId = 0;
        }

        #endregion

        #region IRedundancyConnector implementation
        /// <summary>
        /// Sets or gets whether this cluster is independent from other clusters.
        /// This can be overriden whilst connected.
        /// </summary>
        public virtual bool IsActive { get; set; }

        /// <summary>
        /// Reports current connection status
        /// </summary>
        public virtual RedundancyConnectorState State
        {
            get
            {
                return _state;
            }

            private set
            {
                // Only stores the value; change notification happens separately in
                // NotifyConnectionStateChanged.
                if (_state != value)
                {
                    _state = value;
                }
            }
        }

        /// <summary>
        /// Reports currently configured cluster name for this connector
        /// </summary>
        public virtual string ClusterName { get; private set; }

        /// <summary>
        /// 
        /// </summary>
        public virtual IAlarmTagCache AlarmTagCache
        {
            get { return _alarmTagCache; }

            private set
            {
                // The swap runs as a task on the connector queue. The old cache's release task is
                // enqueued but not awaited before the new value is stored.
                var task = new Task<IAlarmTagCache>(_connectorTaskQueue,
                    t =>
                    {
                        if (_alarmTagCache != null)
                        {
                            ITask releaseTask = _alarmTagCache.Release();

                            if (releaseTask != null)
                            {
                                releaseTask.Enqueue();
                            }
                        }

                        _alarmTagCache = value;
                    });

                task.Enqueue();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual IRegisterTaskCallback<RedundantConnectionStateChangedEventArgs> RedundantConnectionStateChanged
        {
            get { return _redundantConnectionStateChanged; }
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual IRegisterTaskCallback<ServerLocaleChangedEventArgs> LocaleChanged
        {
            get { return _localeChanged; }
        }

        internal string Identifier
        {
            get
            {
                // A NetworkCredential is built only to read back its user name. The guest name is
                // used when the session is null or has an empty user name, so user "ops" on
                // cluster "North" gives "ops:North".
                var creds = (_session != null && !string.IsNullOrEmpty(_session.UserCredential.UserName))
                                ? new System.Net.NetworkCredential(_session.UserCredential.UserName, _session.UserCredential.Password)
                                : new System.Net.NetworkCredential("Guest", "");

                return creds.UserName + ":" + ClusterName;
            }
        }
        #endregion

        #region Methods

        private int DefaultLocaleId { get; set; }

        /// <summary>
        /// Creates an <see cref="IDataAccess"/> for this cluster.  
        /// </summary>
        /// <param name="alarmFilter">Filter for retrieving contents</param>
        /// <returns>ITask</returns>
        public virtual ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter)
        {
            // The body runs only when the task runs. The result stays null when the connector is
            // invalid, the filter is null or the filter copy yields nothing.
            var task = new IterativeTask<IDataAccess>(_connectorTaskQueue, t => CreateDataAccessTasks(alarmFilter, t));

            return task;
        }

        /// <summary>
        /// Creates a data count task for this cluster.
        /// </summary>
        /// <param name="filter">A filter object containing various filtering criteria.</param>
        /// <returns>A task with a count data instance of type <see cref="ISingleClusterDataCount"/>.</returns>
        public virtual ITask<ISingleClusterDataCount> CreateDataCount(IAlarmFilter filter)
        {
            var task = new Task<ISingleClusterDataCount>(_connectorTaskQueue,
                t =>
                    {
                        // When the connector is not valid, Prop1 is left unset.
                        if (_isValid)
                        {
                            t.Prop1 = _dataAccessFactory.CreateDataCount(filter);
                        }
                    });

            return task;
        }

        /// <summary>
        /// Creates a subscription to a cluster.
        /// </summary>
        /// <param name="alarmFilter"></param>
        /// <returns></returns>
        public virtual ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter)
        {
            var task = new Task<ISubscription>(_connectorTaskQueue,
                                                          t =>
                                                              {
                                                                  // Same rule as CreateDataCount: the subscription is
                                                                  // created only while the connector is valid.
                                                                  if (_isValid)
                                                                  {
                                                                      t.Prop1 =
                                                                          _dataAccessFactory.CreateSubscription(alarmFilter);
                                                                  }
                                                              });
            return task;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public virtual ITask SetCredential(IDBCredential input)
        {
            // Returns null once released or before Initialize, so callers must check before
            // enqueueing.
            if (!_isValid) return null;

            var task = new IterativeTask(_connectorTaskQueue, t => SetCredentialTasks(input));
            return task;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public virtual ITask Initialize(IAlarmModelConfiguration configuration)
        {
            // No validity check here, because InitializeTasks is what sets the validity flag.
            var task = new ForkJoinTask(_connectorTaskQueue, t => InitializeTasks(configuration));
            return task;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public virtual ITask UpdateConfiguration(IAlarmModelConfiguration configuration)
        {
            // Runs the same steps as Initialize, but refuses before the first Initialize and after
            // Release.
            if (!_isValid) return null;

            var task = new ForkJoinTask(_connectorTaskQueue, t => InitializeTasks(configuration));
            return task;
        }

        /// <summary>
        /// 
        /// </summary>
        public virtual int LocaleId { get; private set; }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="localeId"></param>
        /// <returns></returns>
        public ITask UpdateUserLocale(int localeId)
        {
            if (!_isValid) return null;

            var task = new IterativeTask(_connectorTaskQueue, t => UpdateUserLocaleTasks(localeId));
            return task;
        }

        private IEnumerator<ITask> UpdateUserLocaleTasks(int localeId)
        {
            // The flag is cleared here and set again below on each path where the update cannot be
            // delivered.
            if (!_isValid) yield break;

            // postpone locale update in case of failure.
            _hasPendingLocaleUpdate = false;

            // Force immediate locale update if parameter is valid
            if (localeId > 0)
            {
                // The id is stored before any server is contacted, so a later retry from the
                // connection state handler has a value. A zero or negative argument keeps the
                // previously stored id.
                LocaleId = localeId;
            }

            IServerConnectorControlProxy serverConnector = FindFirstAvailable();

            if (serverConnector == null)
            {
                // With no server available, UpdateUserLocale(1036) leaves LocaleId at 1036 and
                // sets the flag, and the next ConnectionStateChanged enqueues
                // UpdateUserLocale(1036) again.
                _hasPendingLocaleUpdate = true;
            }
            else if (localeId > 0)
            {
                // else there is no specific locale to update.
                ITask updateTask = serverConnector.LocalizationServices.UpdateUserLocale(localeId);

                if (updateTask != null)
                {
                    // Waits for the server to apply the locale before notifying listeners.
                    yield return updateTask;

                    // Listeners are notified only if the connector was not released during the
                    // wait, and only when any are registered.
                    if (_isValid && _localeChanged.HasRegisteredCallbacks)
                    {
                        ServerLocaleChangedEventArgs args = new ServerLocaleChangedEventArgs(_session, string.Empty, localeId);
                        _localeChanged.EnqueueCallbackTasks(args);
                    }
                }
                else
                {
                    // The server's localization services returned no task, so the update is kept
                    // pending for the next state change.
                    _hasPendingLocaleUpdate = true;
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public virtual ITask<CommandStatus> ExecuteCommand(IAlarmCommand command)
        {
            if (!_isValid) return null;

            // Runs on the sequential completion queue, so command results complete in the order
            // the commands were submitted.
            var task = new IterativeTask<CommandStatus>(_sequentialCompletionTaskQueue, t => ExecuteCommandTasks(command, t));
            return task;
        }

        private IEnumerator<ITask> ExecuteCommandTasks(IAlarmCommand command, ITask<CommandStatus> task)
        {
            // A released connector and a cluster with no available server both report
            // ConnectionError instead of leaving the status at its default.
            if (!_isValid)
            {
                task.Prop1 = CommandStatus.ConnectionError;
                yield break;
            }

            IServerConnectorControlProxy serverProxy = FindFirstAvailable();

            if (serverProxy == null)
            {
                task.Prop1 = CommandStatus.ConnectionError;
                yield break;
            }

            ITask<CommandStatus> commandTask = serverProxy.Connection.ExecuteCommand(command);

            // When the server returns no task, Prop1 keeps its default value rather than
            // ConnectionError.
            if (commandTask == null) yield break;

            yield return commandTask;

            // Copies the server's status only after its command task has completed.
            task.Prop1 = commandTask.Prop1;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public virtual ITask<CommandStatus> ExecuteCommand(IArchiveCommand command)
        {
            if (!_isValid) return null;

            var task = new IterativeTask<CommandStatus>(_sequentialCompletionTaskQueue, t => ExecuteCommandTasks(command, t));
            return task;
        }

        /// <summary>
        /// Same steps as the alarm command overload, applied to an archive command.
        /// </summary>
        private IEnumerator<ITask> ExecuteCommandTasks(IArchiveCommand command, ITask<CommandStatus> task)
        {
            if (!_isValid)
            {
                task.Prop1 = CommandStatus.ConnectionError;
                yield break;
            }

            IServerConnectorControlProxy serverProxy = FindFirstAvailable();

            if (serverProxy == null)
            {
                task.Prop1 = CommandStatus.ConnectionError;
                yield break;
            }

            ITask<CommandStatus> commandTask = serverProxy.Connection.ExecuteCommand(command);

            if (commandTask == null) yield break;

            yield return commandTask;

            task.Prop1 = commandTask.Prop1;
        }

        /// <summary>
        /// Connects specified or all (null) clusters to the specified or top priority servers
        /// </summary>
        /// <param name="cluster">cluster to be connected. (e.g. null = all clusters,"Main Cluster" = Only Main Cluster)</param>
        /// <returns>A <see cref="ITask"/>.</returns>
        public virtual ITask Connect(string cluster)
        {
            // Validity is checked inside ConnectTasks when the task runs, not here.
            var task = new IterativeTask(_sequentialCompletionTaskQueue, t => ConnectTasks(cluster, true));
            return task;
        }

        /// <summary>
        /// Disconnects specified or all (null) clusters to the specified or top priority servers
        /// </summary>
        /// <param name="cluster">cluster to be connected. (e.g. null = all clusters,"Main Cluster" = Only Main Cluster)</param>
        /// <returns>A <see cref="ITask"/>.</returns>
        public virtual ITask Disconnect(string cluster)
        {
            var task = new IterativeTask(_sequentialCompletionTaskQueue, t => ConnectTasks(cluster, false));
            return task;
        }

        /// <summary>
        /// Disconnects all clusters from all servers
        /// </summary>
        /// <returns>A <see cref="ITask"/>.</returns>
        public virtual ITask Disconnect()
        {
            if (!_isValid) return null;
            // A null cluster name selects every cluster and is passed on to each server connection
            // unchanged.
            return Disconnect(null);
        }

        /// <summary>
        /// Connects all clusters to the top priority servers
        /// </summary>
        /// <returns>A <see cref="ITask"/>.</returns>
        public virtual ITask Connect()
        {
            if (!_isValid) return null;
            return Connect(null);
        }

        /// <summary>
        /// 
        /// </summary>
        public string Name
        {
            get { return ClusterName; }
        }
        
        /// <summary>
        /// 
        /// </summary>
        public IServerConnectorStatus ActiveServer
        {
            // Computed on each read from the current list, so it can differ from the server named
            // in the last state-change event.
            get { return _isValid ? (IServerConnectorStatus)FindFirstAvailable() : null; }
        }

        /// <summary>
        /// Returns a running list of server connectors.
        /// </summary>
        /// <param name="proxyTaskQueue"></param>
        /// <returns></returns>
        public virtual ITask<ITaskQueue, IList<IServerConnectorControlProxy>> CreateServerConnectorStatusProxies(
            ITaskQueue proxyTaskQueue)
        {
            if (!_isValid) return null;

            // Prop1 of this task is the caller's proxy queue, and the body runs on the connector
            // queue and fills Prop2 with the proxies.
            return new Task<ITaskQueue, IList<IServerConnectorControlProxy>>(proxyTaskQueue, _connectorTaskQueue,
                                                                             CreateServerConnectorStatusProxies);

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public virtual ITask<IServerConnectorControlProxy> FindFirstAvailableServer()
        {
            // Evaluated on the connector queue, so the list is read on the queue that owns it.
            return new Task<IServerConnectorControlProxy>(_connectorTaskQueue, t => t.Prop1 = FindFirstAvailable());
        }

        /// <summary>
        /// 
        /// </summary>
        public override ITask Release()
        {
            // A second call after release returns null, so only one release sequence is ever
            // built.
            if (!_isValid) return null;
            return new IterativeTask(_connectorTaskQueue, Release);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public virtual ITask<IDataReadyEventArgs> GetAlarmConfiguration(
            int[] outdatedAlarms,
            string rowFilterString,
            FieldInfoTypes types,
            IEnumerable<string> additionalFields)
        {
            var task = new IterativeTask<IDataReadyEventArgs>

                           (
                           _connectorTaskQueue, t =>
                                                       GetAlarmConfigurationTasks(t, outdatedAlarms, rowFilterString, types, additionalFields)
                           );

            return task;
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="tableNames"></param>
        /// <returns></returns>
        public ITask<IDictionary<string, DataTable>> GetRawDataTables(IEnumerable<string> tableNames)
        {
            return new IterativeTask<IDictionary<string, DataTable>>(_connectorTaskQueue,
                t => GetRawDataTablesTasks(t, tableNames));
        }

        /// <summary>
        /// 
        /// </summary>
        public ITask<ObtainLeaseArgs> ObtainLease()
        {
            // Starts from a fresh ObtainLeaseArgs. LeaseId and Retry are changed only when a lease
            // is inserted or leases are disabled; other outcomes leave the values ObtainLeaseArgs
            // starts with.
            return new IterativeTask<ObtainLeaseArgs>(new ObtainLeaseArgs(), _connectorTaskQueue, t => ObtainLeaseTasks(t));
        }

        /// <summary>
        /// 
        /// </summary>
        public ITask RelinquishLease(int leaseId)
        {
            return new IterativeTask(_connectorTaskQueue,
                                        t => RelinquishLeaseTasks(t, leaseId));
        }

        /// <summary>
        /// 
        /// </summary>
        public ITask<IDaSubscription> GetDaSubscription()
        {
            // Returns null after release; the body also checks validity again when it runs.
            if (!_isValid) return null;

            return new Task<IDaSubscription>(_connectorTaskQueue, GetDaSubscriptionTask);
        }

        private void GetDaSubscriptionTask(ITask<IDaSubscription> task)
        {
            // Cleared first, so a task that runs after release yields null.
            task.Prop1 = null;
            if (_isValid)
            {
                if (_mainServerOpcDaSubscription == null)
                {
                    // Created once with the provider of the first available server if that server
                    // is main, or null otherwise. Later calls return this same instance, and
                    // connection state changes update its provider.
                    _mainServerOpcDaSubscription = new RedundantDaSubscription(_taskManager.CreateQueue("MainServerDaSubscription" + Identifier),
                    FindMainDaSubscriptionProvider());
                }

                task.Prop1 = _mainServerOpcDaSubscription;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        internal virtual IServerConnectorControlProxy FindFirstAvailable()
        {
            // Returns null after release. Otherwise the helper picks from the list in its current
            // order, taking IsActive into account.
            if (!_isValid) return null;

            return RedundancyConnectorHelper.FindFirstAvailableServerConnector(_connectorList, IsActive);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="proxyTaskQueue"></param>
        /// <returns></returns>
        protected virtual ITask<IRedundancyConnectorProxy> CreateProxy(ITaskQueue proxyTaskQueue)
        {
            if (!_isValid) return null;

            return new IterativeTask<IRedundancyConnectorProxy>(_connectorTaskQueue,
                                                                t => CreateProxyTasks(t, proxyTaskQueue));
        }

        private IEnumerator<ITask> CreateProxyTasks(ITask<IRedundancyConnectorProxy> task,
                                                    ITaskQueue proxyTaskQueue)
        {
            // Stops without a result if the connector was released before this task ran.
            if (!_isValid) yield break;

            // The proxy returned will use the task proxyTaskQueue and refer to this redundancyConnector.
            var proxy = new RedundancyConnectorProxy(proxyTaskQueue, this);

            // Initialize the proxy on the task queue it will be used from.
            ITask initTask = proxy.Initialize();

            // Waits for the proxy to finish initializing on its own queue before handing it out.
            yield return initTask;

            if (_isValid)
            {
                // The proxy is returned only if the connector is still valid after the wait;
                // otherwise the else branch releases it.
                task.Prop1 = proxy;
            }
            else
            {
                // If redundancy connector was released whilst the proxy was being initialized,
                // release the proxy.
                ITask proxyReleaseTask = proxy.Release();
                if (proxyReleaseTask != null) proxyReleaseTask.Enqueue();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns></returns>
        protected IServerConnectorControlProxy GetConnector(string serverName)
        {
            IServerConnectorControlProxy connector = null;
            if (_isValid)
            {
                // Matching ignores case by upper-casing both sides with the invariant culture, so
                // "srv1" finds a connector named "SRV1".
                string serverNameNormalized = serverName == null ? null : serverName.ToUpperInvariant();

                // A null, empty or whitespace name, or a released list, gives null.
                if (!string.IsNullOrWhiteSpace(serverName) && _connectorList != null)
                {
                    connector = _connectorList.Find(server => (server.Name == null ? null : server.Name.ToUpperInvariant()) == serverNameNormalized);
                }
            }
            return connector;
        }


        private IEnumerator<ITask> CreateDataAccessTasks(IAlarmFilter alarmFilter, ITask<IDataAccess> task)
        {
            if (_isValid && alarmFilter != null)
            {
                // The data access is built from a copy of the filter made on the connector queue,
                // not from the caller's instance.
                ITask<IAlarmFilter> filterCopyTask = alarmFilter.Copy(_connectorTaskQueue);

                yield return filterCopyTask;

                // Checks again after the copy, because Release may have run while waiting.
                if (_isValid && filterCopyTask.Prop1 != null)
                {
                    task.Prop1 = _dataAccessFactory.CreateDataAccess(filterCopyTask.Prop1);
                }
            }
        }

        /// <summary>
        /// Release this object and any resources it contains.
        /// </summary>
        /// <param name="task"></param>
        private IEnumerator<ITask> Release(IterativeTask task)
        {
            // Set before anything else so that an InitializeTasks that starts later does nothing.
            _released = true;

            if (_isValid)
            {
                _isValid = false; // Send signal to pendings tasks that work should no longer be done.
                // An ITask cannot have its connector childs released first.
                // Therefore Fork/Join Task queue is used.
                // Especially for CITRIX environment.
                // The ForkJoinTask will wait for all the connectors to be release.

                if (_mainServerOpcDaSubscription != null)
                {
                    // The DA subscription is released first, while the connectors it may use still
                    // exist.
                    yield return _mainServerOpcDaSubscription.Release();
                }

                // The connectors are released inside a ForkJoinTask, and this step waits for it
                // before the cache is touched.
                var taskFJQ = new ForkJoinTask(_connectorTaskQueue, ReleaseConnectors);

                yield return taskFJQ;

                // The tag cache is released only after every connector, because connectors were
                // initialized with it.
                if (_alarmTagCache != null)
                {
                    ITask task3 = _alarmTagCache.Release();

                    if (task3 != null)
                    {
                        yield return task3;
                    }

                    _alarmTagCache = null;
                }

                // This release is enqueued but not awaited, so the Release task can complete
                // before it finishes.
                _unfilteredSubscriptionProxy.Release().Enqueue();
            }
        }


        private IEnumerator<ITask> ReleaseConnectors(ForkJoinTask fjTask)
        {
            if (_connectorList != null)
            {
                // Works on a copy and sets the field to null first, so other code on the queue
                // sees no connectors while the releases are awaited.
                List<IServerConnectorControlProxy> connectorList = _connectorList.ToList();
                _connectorList.Clear();
                _connectorList = null;
                foreach (IServerConnectorControlProxy server in connectorList)
                {
                    // A connection that implements IReleasable is released before its proxy.
                    IReleasable connectionReleasable = server.Connection as IReleasable;

                    if (connectionReleasable != null)
                    {
                        yield return connectionReleasable.Release();
                    }

                    // Handlers are detached before the proxy is released, so its late events no
                    // longer reach this connector.
                    server.ConfigurationChanged -= serverConnector_ConfigurationChanged;
                    server.ConnectionStateChanged -= serverConnector_ConnectionStateChanged;

                    ITask serverReleaseTask = server.Release();

                    if (serverReleaseTask != null)
                    {
                        yield return serverReleaseTask;
                    }
                }
            }
        }

        /// <summary>
        /// Connect all server of specified cluster (or all if null) to the specified server 
        /// (or their priority server) (or the specified one)
        /// </summary>
        /// <param name="clustername"></param>
        /// <param name="connect"></param>
        /// <returns></returns>
        private IEnumerator<ITask> ConnectTasks(string clustername, bool connect)
        {
            // Does nothing once released.
            if (_isValid)
            {
                var connecttask = new ForkJoinTask(_connectorTaskQueue,
                                                        t => ConnectAllConnectorsTasks(t, clustername, connect));
                yield return connecttask;

                // Waits only when connecting, when no server is open yet after the connect calls,
                // and when there is at least one connector.
                if (_isValid && connect && (FindFirstAvailable() == null) && _connectorList.Count > 0)
                {
                    var waitTask = new ForkJoinTask(_connectorTaskQueue, t => WaitFor1ConnectionTasks());

                    // The first wait subtask to complete cancels the whole wait. With three
                    // servers where the second opens first, its completion ends the Connect task
                    // without waiting for the other two.
                    waitTask.SubTaskCompleted.Register(_connectorTaskQueue, t => waitTask.Cancel());

                    yield return waitTask;
                }
            }
        }

        /// <summary>
        /// A null or empty name, or one equal to ClusterName, selects this cluster. An inactive
        /// cluster or a released list makes both connect and disconnect do nothing.
        /// </summary>
        private IEnumerator<ITask> ConnectAllConnectorsTasks(ForkJoinTask parentTask, string clusterName, bool connect)
        {
            // Forced, or signal changing the cluster name, a change in the cluster severs connection to all redundancy connectors.
            if (((ClusterName == clusterName) || string.IsNullOrEmpty(clusterName)) &&
                (_connectorList != null) && (IsActive))
            {
                // Before changing configuration stop any data subscription
                if ((!connect) && (_mainServerOpcDaSubscription != null))
                {
                    // On disconnect the DA subscription's provider is set to null before any
                    // server connection is closed.
                    yield return _mainServerOpcDaSubscription.ChangeSubscriptionProvider(null);
                }

                if (_isValid)
                {
                    // Each server connection gets a connect or disconnect task carrying the same
                    // cluster name, possibly null, and the fork-join parent completes after all of
                    // them.
                    foreach (IServerConnectorControlProxy server in _connectorList)
                    {
                        ITask task2 = connect
                                          ? server.Connection.Connect(clusterName)
                                          : server.Connection.Disconnect(clusterName);

                        if (task2 != null)
                        {
                            yield return task2;
                        }
                    }
                }
            }
        }

        private IEnumerator<ITask> WaitFor1ConnectionTasks()
        {
            if (_connectorList != null && IsActive)
            {
                // The Select is lazy, so each connector's WaitForConnection task is created only
                // when the loop reaches it.
                IEnumerator<ITask> tasks = _connectorList.Select(
                                (Func<IServerConnectorControlProxy, ITask>)(proxy => proxy.Connection.WaitForConnection(3,
                                                                                        _connectorTaskQueue)))
                                .GetEnumerator();
                try
                {
                    while (tasks.MoveNext())
                    {
                        ITask t = tasks.Current;
                        if (t != null)
                            yield return t;

                        // Stops creating wait tasks for the remaining connectors once the
                        // connector has been released.
                        if (!_isValid)
                        {
                            /* Stop waiting for any connections. */
                            yield break;
                        }
                    }
                }
                finally
                {
                    // Disposed in finally so the enumerator is cleaned up even when iteration
                    // stops early or the wait is cancelled.
                    if (tasks != null)
                        tasks.Dispose();
                }
            }
        }

        private IEnumerator<ITask> InitializeTasks(IAlarmModelConfiguration configuration)
        {
            // After Release this does nothing, so the validity flag can never be set again.
            if (!_released)
            {
                // The flag is set even when configuration is null or names no matching cluster.
                _isValid = true;

                if (configuration != null)
                {
                    DefaultLocaleId = configuration.DefaultLocaleId;
                    _dataAccessFactory.DefaultLocaleId = configuration.DefaultLocaleId;
                    _dataAccessFactory.DefaultQueryRowLimit =
                        configuration.QueryRowLimit;

                    // When the configuration has no cluster with this name, IsActive and the
                    // connector list stay as they are.
                    IAlarmClusterConfiguration cluster = configuration.FindCluster(ClusterName);

                    if (cluster != null)
                    {
                        // IsActive is taken from configuration on every initialize or update,
                        // overriding any value set in between.
                        IsActive = cluster.IsActive;

                        foreach (IAlarmServerConfiguration server in cluster.Servers)
                        {
                            // Negative number was the 'skip' previous indicator
                            if (server.Priority < 0)
                            {
                                continue;
                            }

                            // Names are compared after upper-casing with the invariant culture. A
                            // server that is already listed is updated rather than created again,
                            // and listed servers that are now skipped or absent from configuration
                            // stay in the list.
                            IServerConnectorControlProxy serverProxy = _connectorList.Find(
                                    proxy =>
                                    proxy.Name.ToUpperInvariant() == server.ServerName.ToUpperInvariant());

                            if (serverProxy == null)
                            {
                                // For user "ops", cluster "North" and server "SrvA", the connector
                                // identifier is "ops:North:ServerConnector_SrvA".
                                ServerConnector serverConnector =
                                    _serverConnectorFactory.Create(server.ServerName, ClusterName,
                                                                   Identifier +
                                                                   ":ServerConnector_" + server.ServerName);

                                // The connector is initialized with the session and the current
                                // tag cache before it is wrapped in a proxy and listed.
                                ITask initializeTask = serverConnector.Initialize(configuration, _session, _alarmTagCache);

                                if (initializeTask != null)
                                {
                                    yield return initializeTask;

                                    // If Release ran during initialization, the new connector is
                                    // released without waiting and the remaining servers are not
                                    // processed.
                                    if (!_isValid)
                                    {
                                        // Release initializing connector.
                                        ITask connectorReleaseTask = serverConnector.Release();

                                        if (connectorReleaseTask != null)
                                        {
                                            connectorReleaseTask.Enqueue();
                                        }

                                        yield break;
                                    }
                                }

                                // The proxy runs on the connector queue. It is added to the list
                                // before its events are subscribed, so a handler always finds it
                                // there.
                                serverProxy =
                                    _serverConnectorFactory.CreateControlProxy(_connectorTaskQueue,
                                                                               serverConnector);
                                _connectorList.Add(serverProxy);
                                serverProxy.ConnectionStateChanged += serverConnector_ConnectionStateChanged;
                                serverProxy.ConfigurationChanged += serverConnector_ConfigurationChanged;
                            }
                            else
                            {
                                // A known server only receives the new configuration; its
                                // connection is not rebuilt.
                                ITask updateTask = serverProxy.UpdateConfiguration(configuration);
                                if (updateTask != null)
                                {
                                    yield return updateTask;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void CreateServerConnectorStatusProxies(
            ITask<ITaskQueue, IList<IServerConnectorControlProxy>> task)
        {
            if (_isValid)
            {
                // Produces a snapshot: each proxy's GetProxy is called with the caller's queue and
                // true, and connectors added later are not included.
                IList<IServerConnectorControlProxy> statusProxies =
                    _connectorList.Select(
                        (Func<IServerConnectorControlProxy, IServerConnectorControlProxy>)(
                         serverProxy => serverProxy.GetProxy(task.Prop1, true)))
                            .
                            ToList();

                task.Prop2 = statusProxies;
            }
        }

        private IEnumerator<ITask> SetCredentialTasks(IDBCredential input)
        {
            if (!_isValid) yield break;

            if (_connectorList != null)
            {
                // Iterates over a copy because ReleaseConnectors clears the original list, and it
                // could run between the awaited credential tasks.
                var connectorList = new List<IServerConnectorControlProxy>(_connectorList);

                // The credential is looked up per cluster and server name. Servers with no
                // credential, or whose SetCredential returns no task, are skipped, and the
                // pipeline runs lazily as the loop advances.
                IEnumerator<ITask> tasks = connectorList
                    .Select(
                        server =>
                        new {server, credential = input.GetCredential(ClusterName, server.Name)})
                    .Where(@t => @t.credential != null)
                    .Select(@t => @t.server.SetCredential(@t.credential))
                    .Where(task => task != null)
                    .GetEnumerator();

                try
                {
                    while (tasks.MoveNext())
                    {
                        ITask t = tasks.Current;

                        yield return t;

                        // Stops sending credentials to the remaining servers once released.
                        if (!_isValid) yield break;
                    }
                }
                finally
                {
                    if (tasks != null) tasks.Dispose();
                }
            }
        }


        // Called from task queue connector task queue -- No need to control access.
        private void serverConnector_ConnectionStateChanged(object sender, EventArgs args)
        {
            // Events that arrive after release are ignored.
            if (!_isValid) return;

            if (_mainServerOpcDaSubscription != null)
            {
                // The DA provider follows the first available server, and it becomes null when
                // that server is not the main one.
                _mainServerOpcDaSubscription.ChangeSubscriptionProvider(FindMainDaSubscriptionProvider()).
                    Enqueue();
            }

            // If connectivity changed and there is a pending user locale change, forward it.
            if (_hasPendingLocaleUpdate)
            {
                // Retries the locale stored by UpdateUserLocaleTasks. The validity check above
                // ensures UpdateUserLocale does not return null here.
                UpdateUserLocale(LocaleId).Enqueue();
            }

            // State recomputation is queued after the provider switch and locale retry.
            var task = new IterativeTask(_connectorTaskQueue, UpdateConnectionStateTasks);
            task.Enqueue();
        }

        private void serverConnector_ConfigurationChanged(object sender, EventArgs args)
        {
            if (!_isValid) return;

            // The lease limit is stored in a queued task. Arguments of any other type leave the
            // current limit unchanged.
            var task = new Task(_connectorTaskQueue,
                t =>
                    {
                        var argsTyped = args as ServerConfigurationChangedEventArgs;
                        if(argsTyped != null)
                        {
                            _maxClientLeases = argsTyped.MaxClientLeases;
                        }
                    }
            );

            task.Enqueue();
        }


        private IEnumerator<ITask> UpdateConnectionStateTasks(IterativeTask parentTask)
        {
            if (_isValid)
            {
                // The old state is captured so that listeners are notified only on a real change.
                RedundancyConnectorState oldstate = State;

                State = CalculateNewState();

                IServerConnectorControlProxy previousFirstConnector = _currentFirstConnector;

                // Updated before notifying, so the state-change event names the new first
                // available server.
                _currentFirstConnector = FindFirstAvailable();

                if (State != oldstate)
                {
                    NotifyConnectionStateChanged();
                }

                // The unfiltered subscription is rebuilt only when the first available connector
                // is a different object than before.
                if (!ReferenceEquals(previousFirstConnector, _currentFirstConnector))
                {
                    if (State != RedundancyConnectorState.AllClosed) // Also means _currentFirstConnector != null
                    {
                        if (_currentFirstConnector != null)
                        {
                            // The code here creates an unfiltered subscription, this
                            // can only work if the filters have already been received.

                            // Client should implement what to do when told it's connected by requesting filters.

                            var connectorTask = _currentFirstConnector.CreateSubscription(null);

                            if (connectorTask != null)
                            {
                                yield return connectorTask;

                                if (_isValid)
                                {
                                    // Swaps in the new server's subscription only if the connector
                                    // is still valid after the wait.
                                    ITask setTask = _unfilteredSubscriptionProxy.SetSubscription(connectorTask.Prop1);

                                    if (setTask != null)
                                    {
                                        yield return setTask;
                                        if (!_isValid) yield break;
                                    }

                                    // The refresh follows the swap so that data comes from the new
                                    // server.
                                    ITask refreshSubscription = _unfilteredSubscriptionProxy.Refresh();

                                    if (refreshSubscription != null)
                                    {
                                        yield return refreshSubscription;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // With every server closed, the unfiltered proxy is detached from any
                        // subscription.
                        ITask setTask = _unfilteredSubscriptionProxy.SetSubscription(null);

                        if (setTask != null)
                        {
                            yield return setTask;
                        }
                    }
                }
            }
        }

        private RedundancyConnectorState CalculateNewState()
        {
            // An empty list, or one with no open server, yields AllClosed.
            var state = RedundancyConnectorState.AllClosed;

            // In order to navigate the whole tree of queues, the connectorList must be used in the task queue.
            foreach (IServerConnectorControlProxy server in _connectorList)
            {
                // Null entries and servers in any state other than Open do not count.
                if (server != null && server.State == ConnectionState.Open)
                {
                    // The state advances one enum value for each open server and stops at
                    // Redundant. The result therefore depends on the declaration order of
                    // RedundancyConnectorState. No open server leaves AllClosed, one open server
                    // gives the value after it, and so on until the cap.
                    state++;
                    if (state == RedundancyConnectorState.Redundant)
                    {
                        break;
                    }
                }
            }

            // If _state is RedundancyConnectorState.AllClosed here, the cluster has no serverconnectors.
            return state;
        }

        private IDaSubscriptionProvider FindMainDaSubscriptionProvider()
        {
            // Looks only at the first available server; when that server is not main, the result
            // is null even if a later server in the list is main.
            IDaSubscriptionProvider provider = null;
            IServerConnectorControlProxy firstConnector = FindFirstAvailable();
            if (firstConnector != null)
            {
                provider = firstConnector.IsMain? firstConnector.DaSubscriptionProvider : null;
            }

            return provider;
        }

        private void NotifyConnectionStateChanged()
        {
            // Skipped entirely when no callback is registered; the server name is empty when no
            // server is available.
            if (_redundantConnectionStateChanged.HasRegisteredCallbacks)
            {
                var args = new RedundantConnectionStateChangedEventArgs(this,
                                                                           _state,
                                                                           _currentFirstConnector == null ? string.Empty : _currentFirstConnector.Name);

                _redundantConnectionStateChanged.EnqueueCallbackTasks(args);
            }
        }

        private IEnumerator<ITask> GetAlarmConfigurationTasks(ITask<IDataReadyEventArgs> task, 
                                                                int[] outdatedAlarms, 
                                                                string rowFilterString, 
                                                                FieldInfoTypes types, 
                                                                IEnumerable<string> additionalFields = null)
        {
            // Cleared first, so every early exit leaves a null result.
            task.Prop1 = null;
            
            if (_isValid)
            {
                // The configuration filter is bound to the connector queue.
                IAlarmFilter alarmFilter = new ConfigFilter(_connectorTaskQueue); 

                // This code will prepare a filter for detail fields only (without column restriction string),
                // based on the records that are outdated.

                IEnumerable<DataRow> specificKeys = null;

                // The key table is built only for a non-empty list of outdated records. Otherwise
                // specificKeys stays null and the filter's default keys apply.
                if(outdatedAlarms != null && outdatedAlarms.Length > 0)
                {
                    // Form a table with which to join 'RECNO' and 'CLUSTER'
                    DataTable joinTable = new DataTable();

                    var recnoColumn = new DataColumn
                    {
                        DataType = typeof(int),
                        ColumnName = "RECNO"
                    };
                    joinTable.Columns.Add(recnoColumn);

                    var clusterColumn = new DataColumn
                    {
                        DataType = typeof(string),
                        ColumnName = "CLUSTER"
                    };
                    joinTable.Columns.Add(clusterColumn);

                    // Build tple list with 'RECNO' and 'CLUSTER'
                    foreach (var alarmRecord in outdatedAlarms)
                    {
                        // One row per record number, each with this cluster's name, so [12, 40] on
                        // cluster North gives rows (12, North) and (40, North).
                        DataRow tpleRow = joinTable.NewRow();

                        tpleRow[recnoColumn] = alarmRecord;
                        tpleRow[clusterColumn] = ClusterName;

                        joinTable.Rows.Add(tpleRow);
                    }

                    specificKeys = joinTable.AsEnumerable();
                }

                var tableNames = ConfigFilter.KeyFields;
                // PropertiesFields takes precedence over BasicFields, and when neither flag is set
                // only the key fields are requested.
                if ((types & FieldInfoTypes.PropertiesFields) != 0)
                {
                    tableNames = ConfigFilter.DetailFields;
                }
                else if ((types & FieldInfoTypes.BasicFields) != 0)
                {
                    tableNames = ConfigFilter.BasicFields;
                }

                if (additionalFields != null && additionalFields.Any())
                {
                    // deliver always the "Basic_fields" plus the requested additionalFields.
                    var additionalFieldsString = string.Join(",", additionalFields);
                    // Extra names are appended to whichever field list was chosen, so additional
                    // fields "A" and "B" add ",A,B" to its end.
                    tableNames = tableNames + "," + additionalFieldsString;
                }

                var filterModifiedArgs = FilterModifiedEventArgs.CreateBuilder(alarmFilter)
                                                          .RowFiltersCheckDefault(rowFilterString)      
                                                          .FieldNamesCheckDefault(tableNames)
                                                          .KeysCheckDefault(specificKeys)
                                                          .Args;

                // The data access below is created only after the filter has applied the new rows,
                // fields and keys.
                ITask propertiesTask = alarmFilter.UpdateProperties(filterModifiedArgs);

                yield return propertiesTask;
                

                IDataAccess dataAccess = null;

                // This nested task is created here and run by yielding it.
                ITask<IDataAccess> dataAccessTask = CreateDataAccess(alarmFilter);

                if (dataAccessTask != null)
                {
                    yield return dataAccessTask;

                    dataAccess = dataAccessTask.Prop1;

                    // A data access that completed after release is released without waiting, and
                    // no result is returned.
                    if (!_isValid)
                    {
                        if (dataAccess != null)
                        {
                            ITask releaseTask = ((IReleasable)dataAccess).Release();
                            if (releaseTask != null)
                            {
                                releaseTask.Enqueue();
                            }
                        }
                        yield break;
                    }
                }

                if(dataAccess != null)
                {
                    IDataReadyEventArgs dataReadyArgs = null;
                    // The callback stores the delivered arguments in a local and is registered
                    // before Refresh, so data delivered during the refresh is captured.
                    TaskCallbackMethod<IDataReadyEventArgs> callback =
                        readyArgs => dataReadyArgs = readyArgs;

                    dataAccess.DataReady.Register(_connectorTaskQueue, callback);

                    ITask submitTask = dataAccess.Refresh();
                    if (submitTask != null)
                    {
                        yield return submitTask;

                        // The result is whatever DataReady delivered before the refresh task
                        // completed; it stays null if nothing was delivered by then.
                        task.Prop1 = dataReadyArgs;
                    }

                    // The callback is removed and the data access released once the result has
                    // been captured.
                    dataAccess.DataReady.Unregister(callback);

                    ITask releaseTask = ((IReleasable)dataAccess).Release();

                    if (releaseTask != null)
                    {
                        releaseTask.Enqueue();
                    }
                }
            }
        }

        private IEnumerator<ITask> GetRawDataTablesTasks(IterativeTask<IDictionary<string, DataTable>> parentTask,
                                                            IEnumerable<string> tableNames)
        {
            if(_isValid)
            {
                // Reads from the first available server only; with no server the result stays
                // null.
                var proxy = FindFirstAvailable();

                if (proxy != null)
                {
                    // The ODBC connection is borrowed from the server proxy and handed back to it
                    // on every later path.
                    var connTask = proxy.GetOdbcConnection();
                    if (connTask != null)
                    {
                        yield return connTask;

                        // When released during the wait or given no connection, any connection
                        // received is handed back and the task ends without a result.
                        if (!_isValid || connTask.Prop1 == null)
                        {
                            if (connTask.Prop1 != null)
                            {
                                var putTask = proxy.PutOdbcConnection(connTask.Prop1);
                                if (putTask != null) putTask.Enqueue();
                            }
                            yield break;
                        }

                        // Ensure the culture is the expected one
                        CultureInfo originalCulture = System.Threading.Thread.CurrentThread.CurrentCulture;

                        // The thread culture is switched only when a positive default locale
                        // differs from the current one, and the finally block switches it back.
                        if (DefaultLocaleId > 0 && System.Threading.Thread.CurrentThread.CurrentCulture.LCID != DefaultLocaleId)
                        {
                            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(DefaultLocaleId);
                        }

                        var conn = connTask.Prop1;
                        var executedCommand = string.Empty;
                        var tables = new List<DataTable>();

                        try
                        {
                            // A borrowed connection may already be open, so it is opened only when
                            // needed.
                            if (conn.State != ConnectionState.Open)
                            {
                                conn.Open();
                                Logger.Write(string.Format("Opened an ODBC connection to server {0}", proxy.Name), 40, TraceEventType.Verbose, "ConnectionManager");

                            }

                            foreach (var name in tableNames)
                            {
                                // Each name is put into the query text as given and fills a table
                                // of the same name. An empty name list yields an empty dictionary.
                                executedCommand = string.Format("SELECT * FROM {0}",name);
                                using (var command = new OdbcCommand(executedCommand, conn))
                                {
                                    using (var adapter = new OdbcDataAdapter(command))
                                    {
                                        var table = new DataTable(name);
                                        adapter.Fill(table);
                                        tables.Add(table);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The failing statement is logged with the exception before the
                            // connection is closed.
                            Logger.Write("Exception", "An error occurred whilst fetching raw tables", 0, TraceEventType.Error, "ConnectionManager", executedCommand, ex.ToString());
                            conn.Close();
                            // ODBC and constraint errors end the task with no result; any other
                            // exception is rethrown after the finally block runs.
                            if (ex is OdbcException || ex is ConstraintException)
                            {
                                yield break;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        finally
                        {
                            // The connection is handed back on success and on failure, even when
                            // it was closed above.
                            var putTask = proxy.PutOdbcConnection(conn);
                            if (putTask != null) putTask.Enqueue();

                            // Restore thread culture
                            if (System.Threading.Thread.CurrentThread.CurrentCulture.LCID != originalCulture.LCID)
                            {
                                System.Threading.Thread.CurrentThread.CurrentCulture = originalCulture;
                            }
                        }

                        // Tables are keyed by table name, so a name listed twice makes
                        // ToDictionary throw an ArgumentException.
                        parentTask.Prop1 = tables.ToDictionary(table=>table.TableName, table=>table);
                    }
                }
            }
        }

        private IEnumerator<ITask> ObtainLeaseTasks(IterativeTask<ObtainLeaseArgs> parentTask)
        {
            if (_isValid)
            {
                // Uses the first available server; with none available, the args keep the values
                // they started with.
                var proxy = FindFirstAvailable();

                if (proxy != null)
                {
                    var connTask = proxy.GetOdbcConnection();
                    if (connTask != null)
                    {
                        yield return connTask;

                        // The same hand-back rule as GetRawDataTablesTasks applies when released
                        // or given no connection.
                        if (!_isValid || connTask.Prop1 == null)
                        {
                            if (connTask.Prop1 != null)
                            {
                                var putTask = proxy.PutOdbcConnection(connTask.Prop1);
                                if (putTask != null) putTask.Enqueue();
                            }
                            yield break;
                        }

                        if (_maxClientLeases == -1)
                        {
                            // Opted out of DataSynchronizationService
                            var putTask = proxy.PutOdbcConnection(connTask.Prop1);
                            if (putTask != null) putTask.Enqueue();

                            // Retry false tells the caller not to ask again, because no lease
                            // limit has been reported.
                            parentTask.Prop1.Retry = false;
                            yield break;
                        }

                        var conn = connTask.Prop1;
                        var executedCommand = string.Empty;

                        try
                        {
                            // The connection is opened only when the borrowed one is not already
                            // open.
                            if (conn.State != ConnectionState.Open)
                            {
                                conn.Open();
                                Logger.Write(string.Format("Opened an ODBC connection to server {0}", proxy.Name), 40, TraceEventType.Verbose, "ConnectionManager");

                            }

                            executedCommand = "SELECT COUNT(*) FROM DTCLIENTLEASE";
                            short currentLeases = 0;
                            using (var command = new OdbcCommand(executedCommand, conn))
                            {
                                // The count is converted to a short; a count above Int16.MaxValue
                                // throws OverflowException, which the catch below rethrows.
                                currentLeases = Convert.ToInt16(command.ExecuteScalar());
                            }

                            // With a limit of 5, a count of 4 inserts a lease, while a count of 5
                            // only logs a warning and leaves Retry as it was.
                            if (currentLeases < _maxClientLeases)
                            {
                                var uid = Guid.NewGuid();
                                // The lease id is the hash code of a new Guid, giving a 32-bit
                                // integer.
                                var id = uid.GetHashCode();

                                var sb = new StringBuilder();
                                sb.Append("{ TS '"); // Timestamp escape sequence
                                // The UTC time is written with seven fractional digits using the
                                // invariant culture, so the literal does not depend on the thread
                                // culture.
                                sb.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture));
                                sb.Append("' }");

                                executedCommand = string.Format("INSERT INTO DTCLIENTLEASE (ID, LEASETIME) VALUES ({0}, {1})", id, sb.ToString());
                                using (var command = new OdbcCommand(executedCommand, conn))
                                {
                                    command.ExecuteNonQuery();
                                    // LeaseId and Retry are set only after the insert has
                                    // succeeded.
                                    parentTask.Prop1.LeaseId = id;
                                    parentTask.Prop1.Retry = false;
                                }
                            }
                            else
                            {
                                Logger.Write(string.Format("Maximum amount of {0} client leases reached, will retry later.", _maxClientLeases), 0, TraceEventType.Warning, "ConnectionManager");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("Exception", "An error occurred whilst obtaining a lease", 0, TraceEventType.Error, "ConnectionManager", executedCommand, ex.ToString());
                            conn.Close();
                            // ODBC and constraint errors end the task with the args unchanged;
                            // other exceptions are rethrown after the connection is handed back.
                            if (ex is OdbcException || ex is ConstraintException)
                            {
                                yield break;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        finally
                        {
                            var putTask = proxy.PutOdbcConnection(conn);
                            if (putTask != null) putTask.Enqueue();
                        }
                    }
                }
            }
        }

        private IEnumerator<ITask> RelinquishLeaseTasks(IterativeTask parentTask, int leaseId)
        {
            if (_isValid)
            {
                // Relinquishing also goes through the first available server, which may differ
                // from the server that granted the lease.
                var proxy = FindFirstAvailable();

                if (proxy != null)
                {
                    var connTask = proxy.GetOdbcConnection();
                    if (connTask != null)
                    {
                        yield return connTask;

                        if (!_isValid || connTask.Prop1 == null)
                        {
                            if (connTask.Prop1 != null)
                            {
                                var putTask = proxy.PutOdbcConnection(connTask.Prop1);
                                if (putTask != null) putTask.Enqueue();
                            }
                            yield break;
                        }

                        var conn = connTask.Prop1;
                        var executedCommand = string.Empty;
                        
                        try
                        {
                            if (conn.State != ConnectionState.Open)
                            {
                                conn.Open();
                                Logger.Write(string.Format("Opened an ODBC connection to server {0}", proxy.Name), 40, TraceEventType.Verbose, "ConnectionManager");

                            }

                            // The affected row count is not checked, so an id with no matching row
                            // completes without an error.
                            executedCommand = string.Format("DELETE FROM DTCLIENTLEASE WHERE ID = {0}", leaseId);
                            using (var command = new OdbcCommand(executedCommand, conn))
                            {
                                command.ExecuteNonQuery();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("Exception", "An error occurred whilst relinquishing a lease", 0, TraceEventType.Error, "ConnectionManager", executedCommand, ex.ToString());
                            conn.Close();
                            // Same error handling as the other lease operations: ODBC and
                            // constraint errors end quietly, and anything else is rethrown.
                            if (ex is OdbcException || ex is ConstraintException)
                            {
                                yield break;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        finally
                        {
                            var putTask = proxy.PutOdbcConnection(conn);
                            if (putTask != null) putTask.Enqueue();
                        }
                    }
                }
            }
        }
        #endregion
    }
}
