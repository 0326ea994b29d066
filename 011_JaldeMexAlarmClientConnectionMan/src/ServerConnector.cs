/*
 * Keeps one alarm server of a cluster connected and runs commands against it, building every piece
 * of work as a task on the shared _taskQueue. Initialize must run first: it picks the credential,
 * reads the server nodes from the systems XML file, creates the data-access connection subscribed
 * to the main-server flag and server status, and sets _isValid, which the other members check and
 * Release clears. Connect starts a timer whose listener pass reconnects data access, reads the
 * server configuration table over a pooled ODBC connection, validates it, logs on to the OPC A&E
 * server and opens a long-lived ODBC health channel, lengthening the timer period after each
 * failure. The connection state is derived from the A&E state, the reported server status and the
 * loop mode, and its changes are published through task events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using RalriFen.Client;
using JaldeMex.Alarm.Client.Connection.Manager.Status;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Opc;
using Opc.Ae;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    using ISubscription = JaldeMex.Alarm.Client.Model.Interfaces.ISubscription;

    /// <summary>
    /// Background worker task for connecting and executing commands against a PelnoVik server.
    /// </summary>
    class ServerConnector : BaseReleasable, IConnectionServicesEx, IConnectionServices, ISecurityServices, ILocalizable, IDaSubscriptionProvider
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="serverName">The name of the server.</param>
        /// <param name="clusterName">The parent cluster.</param>
        /// <param name="taskQueue"></param>
        public ServerConnector(Opc.Factory opcServerFactory, string serverName, string clusterName, ITaskQueue taskQueue)
            : base(false)
        {
            // A null factory is accepted here; Initialize then creates one from the systems XML
            // path. Priority starts at 1 until configuration supplies one. Cost is set only here,
            // to the pool high-water mark of 10, and is reported unchanged in snapshots and
            // configuration events.
            _opcServerFactory = opcServerFactory;
            ServerName = serverName;
            ClusterName = clusterName;

            _taskQueue = taskQueue;
            Priority = 1;
            Cost = _odbcConnectionsHighWaterMark;

            // With the status Stopped and the loop mode starting as Disconnected, State reads
            // Closed until the listener loop is started.
            _isMain = false;
            _alarmServerStatus = ServerStatus.Stopped;

            // _originalListenerInterval keeps the configured period, while ListenerInterval grows
            // under back-off and is set back to the original after a successful connect.
            _originalListenerInterval = 1000;
            ListenerInterval = 1000;

            // Each failed connect attempt adds BackoffTime to ListenerInterval until it reaches
            // MaxBackoffTime; see DelayRetryConnection for a worked sequence.
            BackoffTime = 1000;
            MaxBackoffTime = 5000L;

            // LocaleId stays 0 until a positive locale is applied. The next health-check time
            // starts at now, so the first check is due as soon as an ODBC channel exists.
            LocaleId = 0;
            _odbcChannelNextCheckTime = DateTime.Now;

            _subscribeOnOpcConnect = false;

            _daConnection = null;
            _isDaConnected = false;

            // -1 marks "no limit known" for all three; the configuration and the server table
            // replace them later.
            QueryRowLimit = -1;
            ClientQueryRowLimit = -1;
            MaxClientLeases = -1;

            // While this is false, ConnectTasks does nothing, so no listener loop runs until
            // UpdateConfigurationTask has decided that this machine may reach the server.
            _bCanConnect = false;

            // The first four bytes of each local address are packed into a uint with BitConverter.
            // When remote networking is off, UpdateConfigurationTask compares server node
            // addresses against this array, packed the same way. The DNS lookups happen once, at
            // construction.
            _clientAddresses =
                           Dns.GetHostAddresses(Dns.GetHostName())
                              .Select(addr => BitConverter.ToUInt32(addr.GetAddressBytes(), 0))
                              .ToArray();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="serverName">The name of the server.</param>
        /// <param name="clusterName">The parent cluster.</param>
        /// <param name="taskQueue"></param>
        public ServerConnector(string serverName, string clusterName, ITaskQueue taskQueue) : this(null, serverName, clusterName, taskQueue)
        {
        }

        #region Implementation of IServerConnector
        /// <summary>
        /// The name of the server.
        /// </summary>
        public virtual string ServerName
        {
            get;
            private set;
        }

        /// <summary>
        /// The parent cluster.
        /// </summary>
        public virtual string ClusterName
        {
            get;
            private set;
        }

        /// <summary>
        /// This is called when the <see cref="ConnectionState"/> for this <see cref="IServerConnector"/> has changed.
        /// </summary>
        public virtual IRegisterTaskCallback<ServerConnectionStateChangedEventArgs> ConnectionStateChanged
        {
            // Fired by OnConnectionStateChanged whenever the derived State or IsMain changes; the
            // arguments carry both values as they were when raised.
            get { return _connectionStateChanged; }
        }

        /// <summary>
        /// This is called when the <see cref="Priority"/> for this <see cref="IServerConnector"/> has changed.
        /// </summary>
        public virtual IRegisterTaskCallback<ServerConfigurationChangedEventArgs> ConfigurationChanged
        {
            get { return _configurationChanged; }
        }

        /// <summary>
        /// NotifyLoop raises this with true when waiting should end (a forced exit, or
        /// WaitforConnect is false) and with false while a connect is still expected;
        /// WaitForConnection waits on a number of these events.
        /// </summary>
        public virtual IRegisterTaskCallback<bool> RetryConnectEvent
        {
            get { return _retryConnect; }
        }

        /// <summary>
        /// Raised by OnConnectionFault from NotifyLoop, only while the connector is valid and State
        /// is Connecting, that is, after a listener pass that did not reach the Open state.
        /// </summary>
        public virtual IRegisterTaskCallback<ServerConnectionStateChangedEventArgs> ConnectionFaultNotify
        {
            get { return _connectionFaultNotify; }
        }


        /// <summary>
        /// Priority.
        /// </summary>
        protected virtual int Priority
        {
            get; private set;
        }

        /// <summary>
        /// Cost.
        /// </summary>
        protected virtual int Cost
        {
            get; private set;
        }

        /// <summary>
        /// Period of the listener timer. It starts equal to _originalListenerInterval and is raised
        /// by DelayRetryConnection after failures.
        /// </summary>
        protected virtual int ListenerInterval
        {
            get;
            private set;
        }

        protected virtual int BackoffTime
        {
            get;
            private set;
        }

        protected long MaxBackoffTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Builds the ODBC string from the driver prefix, the server name and the systems XML path,
        /// adding UID and PWD when credentials exist. With credentials but a null password it
        /// returns null, which stops GetOdbcConnectionFromPool and OpenOdbcChannel. With no
        /// credentials at all it returns the string without UID and PWD.
        /// </summary>
        protected virtual string ConnectionString
        {
            get
            {
                string connection = _citectdriver + ServerName + ";";
                connection += "SystemsXml=" + _systemXmlPath + ";";
                
                if (Credentials != null)
                {
                    if (IsCredentialReady)
                    {
                        connection += "UID=" + UserName + ";";
                        connection += "PWD=" + UnsecuredPassword + ";";
                    }
                    else
                    {
                        // A null result is the signal that credentials are present but not ready;
                        // callers treat it as "cannot connect now".
                        return null;
                    }
                }

                return connection;
            }
        }

        /// <summary>
        /// Set by the Initialize task; after that it is non-null, because a placeholder credential
        /// is used when the session has none for this server. SetCredential can later replace it.
        /// </summary>
        private IDBCredential Credentials { get; set; }

        private string UserName
        {
            get
            {
                if (Credentials != null)
                {
                    return Credentials.UserName;
                }
                return null;
            }
        }

        private string UnsecuredPassword
        {
            get
            {
                if (Credentials != null)
                {
                    return Credentials.Password;
                }
                return null;
            }
        }

        /// <summary>
        /// Readiness depends only on a non-null password; the user name is not checked. This gates
        /// the OPC connect, WaitforConnect and, through ConnectionString, the ODBC connections.
        /// </summary>
        private bool IsCredentialReady
        {
            get
            {
                if (UnsecuredPassword != null)
                {
                    return true;
                }
                return false;
            }
        }

        private ConnectionLoopMode ListenerLoopMode
        {
            get
            {
                return _connectionLoopMode;
            }
            set
            {
                _connectionLoopMode = value;
            }
        }

        /// <summary>
        /// The setter raises a state change only when the derived State actually changes. For
        /// example, going from running to commFault while the server status is Running and the loop
        /// is not Disconnected turns Open into Connecting and raises the event, whereas going from
        /// suspended to commFault while already Connecting raises nothing.
        /// </summary>
        private Opc.Ae.ServerState OpcAEState
        {
            get
            {
                return _opcAEState;
            }

            set
            {
                if (value != _opcAEState)
                {
                    var prevState = State;

                    _opcAEState = value;

                    // If the connection state has changed, notify subscribers
                    if (prevState != State)
                    {
                        OnConnectionStateChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Works like OpcAEState: the status comes from the data-access item and only a change in
        /// the derived State raises the event.
        /// </summary>
        private ServerStatus AlarmServerStatus
        {
            get
            {
                return _alarmServerStatus;
            }
            set
            {
                if (value != _alarmServerStatus)
                {
                    var prevState = State;

                    _alarmServerStatus = value;

                    // If the connection state has changed, notify subscribers
                    if (prevState != State)
                    {
                        OnConnectionStateChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Open requires both the A&amp;E state running and the server status Running. Otherwise,
        /// any loop mode other than Disconnected reads as Connecting, and only a stopped loop reads
        /// as Closed. For example, a running A&amp;E server whose status is Starting, with the loop
        /// in Retry, reads as Connecting.
        /// </summary>
        protected virtual ConnectionState State
        {
            get
            {
                if (OpcAEState == Opc.Ae.ServerState.running && AlarmServerStatus == ServerStatus.Running)
                {
                    return ConnectionState.Open;
                }

                if (ListenerLoopMode != ConnectionLoopMode.Disconnected)
                {
                    return ConnectionState.Connecting;
                }

                return ConnectionState.Closed;
            }
        }

        /// <summary>
        /// Fed from the main-server data-access item. Unlike the state setters, each change raises
        /// the connection state event even when State itself is unchanged.
        /// </summary>
        protected virtual bool IsMain
        {
            get
            {
                return _isMain;
            }
            private set
            {
                if (value != _isMain)
                {
                    _isMain = value;
                    OnConnectionStateChanged();
                }
            }
        }

        /// <summary>
        /// ClientQueryRowLimit comes from the client configuration. QueryRowLimit is the effective
        /// limit: the smaller of the server and client values when both are set, with -1 meaning
        /// none.
        /// </summary>
        protected int ClientQueryRowLimit { get; set; }

        protected int QueryRowLimit { get; set; }

        /// <summary>
        /// Read from the server configuration table with Convert.ToInt16; -1 when the table has no
        /// entry.
        /// </summary>
        protected short MaxClientLeases { get; set; }

        /// <summary>
        /// Returns an unenqueued task that does the setup once. Later Initialize tasks do nothing
        /// while the connector stays valid. session.UserCredential must be an
        /// IDBCredentialsByServer, or the cast throws inside the task.
        /// </summary>
        public virtual ITask Initialize(IAlarmModelConfiguration configuration, IUserConnectionSession session, IAlarmTagCache alarmTagCache)
        {
            // Enqueue an initialize task
            return new Task(_taskQueue,
                            task =>
                                {
                                    if (!_isValid)
                                    {
                                        // The credential is looked up by cluster and server. When
                                        // none is found, a placeholder built from the session user
                                        // name keeps Credentials non-null, so SetCredential and
                                        // the other credential checks still have an object to
                                        // compare.
                                        IDBCredential credential =
                                            ((IDBCredentialsByServer) session.UserCredential).GetCredential(ClusterName,
                                                                                                            ServerName);

                                        if (credential != null)
                                        {
                                            Credentials = credential;
                                        }
                                        else
                                        {
                                            Credentials = new InvalidDynamicHashedDBCredential(session.UserCredential.UserName, ClusterName, ServerName);
                                        }

                                        // Configuration is applied before the factory is created,
                                        // because the factory needs _systemXmlPath, which
                                        // UpdateConfigurationTask sets.
                                        UpdateConfigurationTask(configuration);

                                        if (_opcServerFactory == null)
                                        {
                                            _opcServerFactory = new RalriFenOpcFactory(_systemXmlPath);
                                        }

                                        // The unfiltered subscription is created once per valid
                                        // lifetime, and this cache is the one AcknowledgeTasks
                                        // queries later.
                                        if (_unfilteredSubscription == null)
                                        {
                                            _unfilteredSubscription = new UnfilteredSubscription(new DataAccessFilterEngine(), _taskQueue, ClusterName);
                                        }

                                        _unfilteredSubscription.AttachCache(alarmTagCache);

                                        _alarmTagCache = alarmTagCache;

                                        // The handlers are registered before Subscribe, so the
                                        // first values of the main-server and status items reach
                                        // serverDataChangedEventHandler, which sets IsMain and
                                        // AlarmServerStatus.
                                        _daConnection = new RalriFenDaConnection(_taskQueue, ServerName);

                                        _daConnection.DataChanged.Register(_taskQueue, serverDataChangedEventHandler);
                                        _daConnection.Disconnected.Register(_taskQueue, serverDisconnectedEventHandler);

                                        _daConnection.Subscribe(new[] { ServerIsMainIdentifier, ServerStatusIdentifier }).Enqueue();

                                        // Set last, so that members checking _isValid never see a
                                        // connector that is only partly set up.
                                        _isValid = true;
                                    }
                                });
        }

        /// <summary>
        /// Returns null when Initialize has not run yet, as do most public members below; callers
        /// must allow for a null task.
        /// </summary>
        public virtual ITask UpdateConfiguration(IAlarmModelConfiguration configuration)
        {
            // Ignore if invalid.
            if (!_isValid) return null;

            // Enqueue an update task.
            return new Task(_taskQueue,
                            task => { UpdateConfigurationTask(configuration); });
        }

        /// <summary>
        /// A null configuration changes nothing and raises no event. Otherwise it rereads the node
        /// list when the XML path changes, refreshes the cluster members and per-server settings,
        /// merges the row limit, decides whether connecting is allowed, and then raises the
        /// configuration event.
        /// </summary>
        private void UpdateConfigurationTask(IAlarmModelConfiguration configuration)
        {
            if (configuration != null)
            {
                // The file is parsed only when the path differs from the last one, so edits to the
                // same file are not picked up by a later update.
                if (_systemXmlPath != configuration.SystemXmlPath)
                {
                    _systemXmlPath = configuration.SystemXmlPath;

                    if (!String.IsNullOrEmpty(_systemXmlPath))
                    {
                        try
                        {
                            Logger.Write("Updating configuration from systems.xml", 30, TraceEventType.Information, "ConnectionManager");

                            XDocument systemsXml;
                            // DTDs are ignored and no resolver is set, so the reader fetches no
                            // external resources while loading the file.
                            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                            using (XmlReader reader = XmlReader.Create(_systemXmlPath, readerSettings))
                            {
                                systemsXml = XDocument.Load(reader);
                            }

                            // First throws InvalidOperationException when no System element
                            // carries this server's name. That exception is caught below and
                            // logged, and because it happens before the Clear, the old node list
                            // is kept.
                            XElement system = systemsXml.Descendants("System").First(sys =>
                                {
                                    XAttribute nameAttribute = sys.Attribute("name");
                                    return nameAttribute != null && nameAttribute.Value == ServerName;
                                });

                            // Select is lazy, so these lambdas only run inside AddRange, after the
                            // old list has been cleared. A missing attribute or an unparsable port
                            // therefore throws there, and those exception types are not in the
                            // logged set below, so they propagate out of the update.
                            IEnumerable<ServerNode> nodes = system.Descendants("Server").Select(node =>
                                {
                                    string hostName = node.Attribute("name").Value;
                                    // A non-numeric port fails here, because the attribute is
                                    // parsed as a number using the current culture.
                                    ushort port = ushort.Parse(node.Attribute("port").Value, CultureInfo.CurrentCulture);
                                    return new ServerNode(ConnectionType.Standard, hostName, port);
                                });

                            _serverNodes.Clear();
                            _serverNodes.AddRange(nodes);

                            foreach (ServerNode node in _serverNodes)
                            {
                                var message = string.Format("Added node to {0} - {1}:{2}", ServerName, node.HostName, node.Port);
                                Logger.Write(message, 0, TraceEventType.Information, "ConnectionManager");
                            }
                        }
                        catch (Exception e)
                        {
                            // Only a missing directory or file, InvalidOperationException and
                            // XmlException are logged. Any other exception is rethrown, and the
                            // rest of this update (cluster list, limits, connect permission and
                            // event) is then not applied.
                            if (e is DirectoryNotFoundException || e is FileNotFoundException || e is InvalidOperationException || e is XmlException)
                            {
                                Logger.Write("Exception", "An error occurred reading system.xml, alarms may not be displayed from server {0} : {1}", 0, TraceEventType.Critical, "ConnectionManager", ServerName, e.ToString());
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                }

                // The server names of the cluster are kept for IsServerConfigurationValid, which
                // accepts any member of this list, not only this server.
                IAlarmClusterConfiguration clusterConfiguration = configuration.FindCluster(ClusterName);

                if (clusterConfiguration != null)
                {
                    _serversInCluster.Clear();
                    _serversInCluster.AddRange(clusterConfiguration.Servers.Select(serverConf => serverConf.ServerName));

                    IAlarmServerConfiguration serverConfiguration = clusterConfiguration.FindServer(ServerName);

                    if (serverConfiguration != null)
                    {
                        Priority = serverConfiguration.Priority;

                        // The interval is reset only when the configured value changes, so an
                        // ongoing back-off survives updates that change other settings.
                        if (_originalListenerInterval != serverConfiguration.ListenerInterval)
                        {
                            _originalListenerInterval = serverConfiguration.ListenerInterval;
                            ListenerInterval = serverConfiguration.ListenerInterval;
                        }

                        BackoffTime = serverConfiguration.BackoffTime;
                        MaxBackoffTime = serverConfiguration.MaxBackoffTime;

                        // Turning the flag on while already logged on creates the subscription at
                        // once. Otherwise TryOpenOpcAE creates it after the next successful logon.
                        if (_subscribeOnOpcConnect != serverConfiguration.SubscribeOnOpcConnect)
                        {
                            _subscribeOnOpcConnect = serverConfiguration.SubscribeOnOpcConnect;

                            if (_subscribeOnOpcConnect && IsOPCLoggedIn())
                            {
                                ITask createSubscriptionTask = _unfilteredSubscription.CreateSubscription();

                                if (createSubscriptionTask != null)
                                {
                                    createSubscriptionTask.Enqueue();
                                }
                            }
                        }
                    }
                }

                // Example: a client limit of 500 with a server limit of 1000 gives 500. When no
                // server limit is known yet (-1), only the client value is stored, and
                // ReadConfigurationFromServer applies the minimum later. Raising the client limit
                // does not raise QueryRowLimit until the server table is read again.
                if (configuration.QueryRowLimit > 0)
                {
                    ClientQueryRowLimit = configuration.QueryRowLimit;
                    if (QueryRowLimit != -1)
                    {
                        QueryRowLimit = QueryRowLimit < ClientQueryRowLimit ? QueryRowLimit : ClientQueryRowLimit;
                    }
                }
                else
                {
                    ClientQueryRowLimit = -1;
                }

                // With remote networking enabled, any server may be reached. Otherwise connecting
                // is allowed only when a node resolves to a loopback address or to one of this
                // machine's addresses.
                if (configuration.RemoteNetworkingEnabled)
                {
                    _bCanConnect = true;
                }
                else
                {
                    // Only connect to servers running on this machine
                    foreach (ServerNode node in _serverNodes)
                    {
                        try
                        {
                            // The loop stops at the first node that matches. A DNS failure is
                            // logged and the next node is tried. When every lookup fails, or there
                            // are no nodes, _bCanConnect keeps its previous value.
                            IPAddress[] addresses = Dns.GetHostAddresses(node.HostName);

                            _bCanConnect = addresses.Where(ipAddress => IPAddress.IsLoopback(ipAddress) ||
                                                                        _clientAddresses.Contains(BitConverter.ToUInt32(ipAddress.GetAddressBytes(), 0)))
                                                    .Any();

                            if (_bCanConnect)
                            {
                                break;
                            }
                        }
                        catch (SocketException e)
                        {
                            Logger.Write("Exception", "An error occurred processing system.xml, alarms may not be displayed from server {0} : {1}", 0, TraceEventType.Error, "ConnectionManager", node.HostName, e.ToString());
                        }
                    }
                }

                // The event is raised for every non-null configuration, even when nothing changed.
                OnConfigurationChanged();
            }
        }

        /// <summary>
        /// Data access is made per cluster by the redundancy connector's data access factory; a single server hands out none.
        /// </summary>
        public virtual ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter)
        {
            return null;
        }

        public virtual ITask<ISubscription> CreateSubscription(IAlarmFilter filter)
        {
            // Ignore if invalid.
            if (!_isValid) return null;

            return new IterativeTask<ISubscription>(_taskQueue,
            task =>
            {
                return CreateSubscriptionTasks(task, filter);
            });
        }

        protected virtual IEnumerator<ITask> CreateSubscriptionTasks(ITask<ISubscription> task, IAlarmFilter filter)
        {
            if (_isValid)
            {
                // A null task from the subscription is treated as nothing to wait for.
                ITask createSubscriptionTask = _unfilteredSubscription.CreateSubscription();

                if (createSubscriptionTask != null)
                {
                    yield return createSubscriptionTask;

                    if (!_isValid)
                    {
                        yield break;
                    }
                }

                // Only a null filter gets a result. For a non-null filter the task completes with
                // Prop1 left unset, although the subscription was still created.
                if (filter == null)
                {
                    task.Prop1 = _unfilteredSubscription;
                }
            }
        }


        /// <summary>
        /// The connection handed out may be closed; ReadConfigurationFromServer opens it before
        /// use. Prop1 is null when credentials are not ready. Connections go back through
        /// PutOdbcConnection.
        /// </summary>
        public virtual ITask<OdbcConnection> GetOdbcConnection()
        {
            return new Task<OdbcConnection>(_taskQueue, t => { t.Prop1 = GetOdbcConnectionFromPool(); });
        }

        private OdbcConnection GetOdbcConnectionFromPool()
        {
            string currentConnection = ConnectionString;
            if (currentConnection != null)
            {
                OdbcConnection connection;

                // The pool is a stack, so the connection returned most recently is reused first.
                if (_odbcConnections.Count > 0)
                {
                    connection = _odbcConnections.Pop();

                    // Use an existing ODBC connection
                    if (!currentConnection.StartsWith(connection.ConnectionString))
                    {
                        connection.Close();
                        connection.ConnectionString = ConnectionString;
                    }
                }
                else
                {
                    connection = new OdbcConnection(ConnectionString);
                }

                return connection;
            }

            return null;
        }

        public virtual ITask PutOdbcConnection(OdbcConnection connection)
        {
            return new Task(_taskQueue, t => { PutOdbcConnectionToPool(connection); });
        }

        private void PutOdbcConnectionToPool(OdbcConnection connection)
        {
            // Check if we can reuse the connection
            if (connection.State == ConnectionState.Open && _odbcConnections.Count < _odbcConnectionsHighWaterMark)
            {
                if ((DateTime.Now - _localeLastUpdateTime).TotalMilliseconds > _odbcChannelPollPeriodMs)
                {
                    _odbcConnections.Push(connection);
                    return;
                }
            }

            connection.Close();
            connection.Dispose();
        }

        /// <summary>
        /// Closes and disposes every pooled connection. The listener calls this on each retry pass,
        /// and Release calls it during teardown.
        /// </summary>
        private void FlushOdbcPool()
        {
            foreach (var odbcConnection in _odbcConnections)
            {
                odbcConnection.Close();
                odbcConnection.Dispose();
            }
            _odbcConnections.Clear();
        }

        /// <summary>
        /// The cluster argument is not used; all connect work happens in ConnectTasks.
        /// </summary>
        public virtual ITask Connect(string cluster)
        {
            // Ignore if invalid.
            if (!_isValid) return null;

            return new IterativeTask(_taskQueue, ConnectTasks);
        }

        /// <summary>
        /// Nothing happens unless the connector is valid and allowed to connect. When the server is
        /// not Open or the OPC session is not logged on, the loop is put in Retry before the timer
        /// is started. An already healthy connection keeps its mode, and only the timer is started
        /// again.
        /// </summary>
        private IEnumerator<ITask> ConnectTasks(IterativeTask parentTask)
        {
            // Check if invalid after yield
            if (_isValid && _bCanConnect)
            {
                if (State != ConnectionState.Open || !IsOPCLoggedIn())
                {
                    ListenerLoopMode = ConnectionLoopMode.Retry;
                }
                StartLoop();
            }
            yield break;
        }

        /// <summary>
        /// Returns null when the connector is invalid or when there is nothing to wait for: the
        /// password is not ready, or the loop is already Connected.
        /// </summary>
        public virtual ITask WaitForConnection(int numRetry, ITaskQueue taskQueue)
        {
            if (!_isValid || WaitforConnect() == false)
            {
                return null;
            }

            return new WaitForNumberOfEventsTask(numRetry, RetryConnectEvent, taskQueue);
        }

        /// <summary>
        /// The loop is stopped first, so State no longer reads Connecting. Then the A&amp;E session
        /// is logged off and the health channel closed. The ODBC pool is kept; Release flushes it.
        /// </summary>
        public virtual ITask Disconnect(string cluster)
        {
            return new Task(_taskQueue, task =>
            {
                if (_isValid)
                {
                    StopLoop();
                    RemoveAEConnection(true);
                    CloseOdbcChannel();
                }
            });
        }
        #endregion

        #region Implementation of IConnectionServices
        public virtual ITask Disconnect()
        {
            return Disconnect((string)null);
        }

        public virtual ITask Connect()
        {
            return Connect((string)null);
        }

        /// <summary>
        /// Returns an unenqueued iterative task whose Prop1 goes from Pending to the command's own
        /// status, or to Error when no command task could be built.
        /// </summary>
        public virtual ITask<CommandStatus> ExecuteCommand(IAlarmCommand command)
        {
            // Ignore if invalid.
            if (!_isValid) return null;

            return new IterativeTask<CommandStatus>(_taskQueue, task => ExecuteCommandTasks(command, task));
        }

        public virtual ITask<CommandStatus> ExecuteCommand(IArchiveCommand command)
        {
            // Ignore if invalid.
            if (!_isValid) return null;

            return new IterativeTask<CommandStatus>(_taskQueue, task => ExecuteCommandTasks(command, task));
        }
        
        /// <summary>
        /// Any filter is first narrowed to this cluster and reduced to the RECNO field. The command
        /// type then picks the task to run; Acknowledge, Disable and Enable use the filter, and the
        /// other types use fields of the command.
        /// </summary>
        private IEnumerator<ITask> ExecuteCommandTasks(IAlarmCommand command, IterativeTask<CommandStatus> task)
        {
            if (!_isValid || command == null)
            {
                task.Prop1 = CommandStatus.Error;
            }
            else
            {
                IAlarmFilter commandFilter = command.Filter;

                // If the command has a filter then copy so it'll work on explicit cluster and be uneditable
                if (commandFilter != null)
                {
                    // A null copy task leaves the original filter in use unchanged. A copy that
                    // comes back null means the filter cannot apply to this cluster, and the
                    // command reports NotSupported.
                    ITask<IAlarmFilter> copyTask =
                        commandFilter.GetFilterForSingleCluster(_taskQueue, ClusterName);

                    // Check commandFilter
                    if (copyTask != null)
                    {
                        yield return copyTask;

                        // Check if invalid after yield
                        if (!_isValid)
                        {
                            task.Prop1 = CommandStatus.Error;
                            yield break;
                        }

                        // The copied filter is restricted to the RECNO field before use, because
                        // acknowledgement works on RECNO values (see AcknowledgeTasks). The
                        // property update is awaited before the command runs.
                        commandFilter = copyTask.Prop1;
                        if (commandFilter == null)
                        {
                            task.Prop1 = CommandStatus.NotSupported;
                            yield break;
                        }

                        // Filter should only deal with RECNO so remove all other fields
                        //
                        FilterModifiedEventArgs args = FilterModifiedEventArgs.CreateBuilder(commandFilter)
                                                                              .FieldNames("RECNO")
                                                                              .Args;

                        // Update properties
                        yield return commandFilter.UpdateProperties(args);

                        // Check if invalid after yield
                        if (!_isValid)
                        {
                            task.Prop1 = CommandStatus.Error;
                            yield break;
                        }
                    }
                }

                // An unknown command type, or a builder that returns null because the connector
                // became invalid, leaves this null, and the command reports Error.
                ITask<CommandStatus> commandTask = null;

                // Select the command type and feed the appropriate arguments to it's respective function
                //
                switch (command.TypeofCommand)
                {
                    case AlarmCommandType.Acknowledge:
                        commandTask = Acknowledge(commandFilter);
                        break;

                    case AlarmCommandType.Disable:
                        commandTask = _unfilteredSubscription.Disable(commandFilter);
                        break;

                    case AlarmCommandType.Enable:
                        commandTask = _unfilteredSubscription.Enable(commandFilter);
                        break;

                    case AlarmCommandType.AddComment:
                        commandTask = AddComment(command.RecordId, command.Comment);
                        break;
                    
                    case AlarmCommandType.DeleteSummaryRecord:
                        commandTask = DeleteSummaryRecord(command.SummaryId);
                        break;
                    
                    case AlarmCommandType.AddEvent:
                        commandTask = AddEvent(command.Time, command.Message, command.Tag);
                        break;

                    default:
                        break;
                }

                // Check commandTask
                if (commandTask != null)
                {
                    // Pending is visible to observers while the inner task runs; it is then
                    // replaced by that task's own result.
                    task.Prop1 = CommandStatus.Pending;
                    yield return commandTask;

                    task.Prop1 = commandTask.Prop1;
                }
                else
                {
                    task.Prop1 = CommandStatus.Error;
                }
            }
        }

        /// <summary>
        /// Archive, Mount and Dismount all act on the command's ObjectId; only Mount also passes
        /// the mount path.
        /// </summary>
        private IEnumerator<ITask> ExecuteCommandTasks(IArchiveCommand command, IterativeTask<CommandStatus> task)
        {
            if (!_isValid || command == null)
            {
                task.Prop1 = CommandStatus.Error;
            }
            else
            {
                string objId = command.ObjectId;

                ITask<CommandStatus> commandTask = null;

                // Select the command type and feed the appropriate arguments to it's respective function
                //
                switch (command.TypeofCommand)
                {
                    case ArchiveCommandType.Archive:
                        commandTask = Archive(objId);
                        break;

                    case ArchiveCommandType.Mount:
                        commandTask = Mount(objId, command.MountPath);
                        break;

                    case ArchiveCommandType.Dismount:
                        commandTask = Dismount(objId);
                        break;

                    default:
                        break;
                }

                // Check commandTask
                if (commandTask != null)
                {
                    task.Prop1 = CommandStatus.Pending;
                    yield return commandTask;

                    task.Prop1 = commandTask.Prop1;
                }
                else
                {
                    task.Prop1 = CommandStatus.Error;
                }
            }
        }

        /// <summary>
        /// Each command builder returns null when invalid, and its iterator checks _isValid again,
        /// because the task may run after the connector has been released.
        /// </summary>
        protected virtual ITask<CommandStatus> Archive(string objectId)
        {
            return _isValid
                       ? new IterativeTask<CommandStatus>(_taskQueue, t => ArchiveTasks(objectId, t))
                       : null;
        }

        protected virtual IEnumerator<ITask> ArchiveTasks(string objectId, ITask<CommandStatus> task)
        {
            if (!_isValid)
            {
                task.Prop1 = CommandStatus.Error;
            }
            else
            {
                task.Prop1 = RalriFenApiArchive(objectId);
            }

            yield break;
        }

        protected virtual ITask<CommandStatus> Mount(string objectId, string volumePath)
        {
            return _isValid
                       ? new IterativeTask<CommandStatus>(_taskQueue, t => MountTasks(objectId, volumePath, t))
                       : null;
        }

        protected virtual IEnumerator<ITask> MountTasks(string objectId, string volumePath, ITask<CommandStatus> task)
        {
            if (!_isValid)
            {
                task.Prop1 = CommandStatus.Error;
            }
            else
            {
                task.Prop1 = RalriFenApiMount(objectId, volumePath);
            }

            yield break;
        }

        protected virtual ITask<CommandStatus> Dismount(string objectId)
        {
            return _isValid
                       ? new IterativeTask<CommandStatus>(_taskQueue, t => DismountTasks(objectId, t))
                       : null;
        }

        protected virtual IEnumerator<ITask> DismountTasks(string objectId, ITask<CommandStatus> task)
        {
            if (!_isValid)
            {
                task.Prop1 = CommandStatus.Error;
            }
            else
            {
                task.Prop1 = RalriFenApiDismount(objectId);
            }

            yield break;
        }

        protected virtual ITask<CommandStatus> AddComment(string recordId, string comment)
        {
            return _isValid
                       ? new IterativeTask<CommandStatus>(_taskQueue, t => AddCommentTasks(recordId, comment, t))
                       : null;
        }

        protected virtual IEnumerator<ITask> AddCommentTasks(string recordId, string comment, ITask<CommandStatus> task)
        {
            // Check if we are still valid
            if (!_isValid)
            {
                task.Prop1 = CommandStatus.Error;
            }
            else
            {
                task.Prop1 = AddRalriFenApiComment(recordId, comment);
            }

            yield break;
        }

        protected virtual ITask<CommandStatus> Acknowledge(IAlarmFilter filter)
        {
            // Ignore if invalid.
            if (!_isValid) return null;

            return new IterativeTask<CommandStatus>(_taskQueue, t => AcknowledgeTasks(t, filter));
        }

        /// <summary>
        /// RECNOs come from the filter's own rows when it has them, or else from a query on the
        /// alarm tag cache. They are acknowledged in blocks of 100, and the statuses of all blocks
        /// are combined into the result.
        /// </summary>
        protected virtual IEnumerator<ITask> AcknowledgeTasks(ITask<CommandStatus> task, IAlarmFilter filter)
        {
            List<CommandStatus> queryEventStatusList = new List<CommandStatus>();

            IEnumerable<DataRow> keys = (filter == null ? null : filter.Keys);

            if (keys == null)
            {
                // We do not have a RECNO for each row. We perform a query to find alarm RECNOs
                // that match the filter. This are then acknowleged.

                DataAccessFilterEngine dataAccessFilterEngine = new DataAccessFilterEngine();

                dataAccessFilterEngine.Filter = filter;

                // When the cache returns no query task, keys stays null, nothing is acknowledged,
                // and the result comes from an empty status list.
                var queryEventTask = _alarmTagCache.Query(dataAccessFilterEngine, true);

                if (queryEventTask != null)
                {
                    yield return queryEventTask;

                    // Check if invalid after yield
                    if (!_isValid)
                    {
                        task.Prop1 = CommandStatus.Error;
                        yield break;
                    }

                    if (queryEventTask.Prop1 == null || queryEventTask.Prop1.QueryResult == null)
                    {
                        task.Prop1 = CommandStatus.Error;
                        yield break;
                    }

                    keys = queryEventTask.Prop1.QueryResult.AsEnumerable();
                }
            }

            if (keys != null)
            {
                // Each row must hold an int in its RECNO column, or the cast throws when the
                // sequence is enumerated.
                IEnumerable<int> recnos = keys.Select(row => (int)row["RECNO"]);

                // Split the alarm acknowledgements into blocks of 100 elements
                // that are acknowledged via the RalriFen API
                if (recnos.Count() > 0)
                {
                    // Example: 250 RECNOs get indices 0 to 249, and index / 100 groups them into
                    // blocks of 100, 100 and 50, each sent as one AcknowledgeAlarms call.
                    var indexedRecnos = recnos.Select((x, i) => new { Index = i, Value = x });
                    var recnoBlocks = indexedRecnos.GroupBy(x => x.Index / 100)
                                                     .Select(x => x.Select(v => v.Value).ToList())
                                                     .AsEnumerable<List<int>>();

                    foreach (var recnoBlock in recnoBlocks)
                    {
                        var acknowledgeTaskResult = AcknowledgeAlarms(recnoBlock.ToArray());

                        if (acknowledgeTaskResult != null)
                        {
                            yield return acknowledgeTaskResult;
                            
                            // The status is recorded before the validity check, so a release in
                            // mid-run still reports the blocks that finished.
                            queryEventStatusList.Add(acknowledgeTaskResult.Prop1);

                            // Check if invalid after yield
                            if (!_isValid)
                            {
                                task.Prop1 = Command.GetOverallStatus(queryEventStatusList);
                                yield break;
                            }
                        }
                    }
                }
            }

            task.Prop1 = Command.GetOverallStatus(queryEventStatusList);
        }

        protected virtual ITask<CommandStatus> AddEvent(DateTimeOffset time, string message, string tag)
        {
            return _isValid
                       ? new IterativeTask<CommandStatus>(_taskQueue, t => AddEventTasks(time, message, tag, t))
                       : null;
        }

        protected virtual IEnumerator<ITask> AddEventTasks(DateTimeOffset time, string message, string tag, ITask<CommandStatus> task)
        {
            // Check if we are still valid
            if (!_isValid)
            {
                task.Prop1 = CommandStatus.Error;
            }
            else
            {
                task.Prop1 = AddRalriFenApiEvent(time, message, tag);
            }

            yield break;
        }

        /// <summary>
        /// Returns true only when the statement runs on the existing health channel without an
        /// OdbcException. It returns false when there is no channel, and an OdbcException is logged
        /// and swallowed.
        /// </summary>
        private bool ExecuteOdbcCommand(string commandQuery)
        {
            bool success = false;

            if (_odbcChannel != null)
            {
                try
                {
                    using (var cmd = new OdbcCommand(commandQuery, _odbcChannel))
                    {
                        cmd.ExecuteNonQuery();
                        success = true;
                    }
                }
                catch (OdbcException e)
                {
                    Logger.Write("Exception", "An error occurred in OpenOdbcChannel: {0}", 0, TraceEventType.Information, "ConnectionManager", e.ToString());
                }
            }

            return success;
        }
        
        /// <summary>
        /// ConnectLogonExecuteAndLogoff opens a session to the data-access connection's active
        /// server node with the current user name and password, so each command uses its own short
        /// session. The result stays Error unless the callback runs and the call returns true.
        /// </summary>
        private CommandStatus RalriFenApiArchive(string objectId)
        {
            CommandStatus result = CommandStatus.Error;

            RalriFenClientApiConnection.ConnectLogonExecuteAndLogoff(
                apiConnection =>
                    {
                        if (apiConnection.Archive(objectId))
                        {
                            result = CommandStatus.Success;
                        }
                    }, _daConnection.ActiveServerNode, UserName, UnsecuredPassword);

            return result;
        }

        private CommandStatus RalriFenApiMount(string objectId, string volumePath)
        {
            CommandStatus result = CommandStatus.Error;

            RalriFenClientApiConnection.ConnectLogonExecuteAndLogoff(
                apiConnection =>
                    {
                        if (apiConnection.Mount(objectId, volumePath))
                        {
                            result = CommandStatus.Success;
                        }
                    }, _daConnection.ActiveServerNode, UserName, UnsecuredPassword);

            return result;
        }

        private CommandStatus RalriFenApiDismount(string objectId)
        {
            CommandStatus result = CommandStatus.Error;

            RalriFenClientApiConnection.ConnectLogonExecuteAndLogoff(
                apiConnection =>
                    {
                        if (apiConnection.Dismount(objectId))
                        {
                            result = CommandStatus.Success;
                        }
                    }, _daConnection.ActiveServerNode, UserName, UnsecuredPassword);

            return result;
        }
        
        /// <summary>
        /// Carriage returns and line feeds become spaces before sending; for example "a\r\nb"
        /// becomes "a  b", with two spaces.
        /// </summary>
        private CommandStatus AddRalriFenApiComment(string recordId, string comment)
        {
            CommandStatus result = CommandStatus.Error;

            RalriFenClientApiConnection.ConnectLogonExecuteAndLogoff(
                apiConnection =>
                {
                    comment = comment.Replace('\r', ' ');
                    comment = comment.Replace('\n', ' ');

                    if (apiConnection.AddComment(recordId, comment))
                    {
                        result = CommandStatus.Success;
                    }
                }, _daConnection.ActiveServerNode, UserName, UnsecuredPassword);

            return result;
        }

        /// <summary>
        /// Unlike the other builders, this one is a plain task with no validity check, and it reads
        /// _daConnection when it runs.
        /// </summary>
        private ITask<CommandStatus> DeleteSummaryRecord(long summaryId)
        {
            return new Task<CommandStatus>(_taskQueue, t =>
            {
                CommandStatus result = CommandStatus.Error;

                RalriFenClientApiConnection.ConnectLogonExecuteAndLogoff(
                apiConnection =>
                {
                    if (apiConnection.DeleteSummaryRecord(summaryId))
                    {
                        result = CommandStatus.Success;
                    }
                }, _daConnection.ActiveServerNode, UserName, UnsecuredPassword);

                t.Prop1 = result;
            });
        }
        
        private CommandStatus AddRalriFenApiEvent(DateTimeOffset time, string message, string tag)
        {
            CommandStatus result = CommandStatus.Error;

            RalriFenClientApiConnection.ConnectLogonExecuteAndLogoff(
                apiConnection =>
                {
                    // Same newline replacement as for comments, applied to the event message only;
                    // the tag is sent unchanged.
                    message = message.Replace('\r', ' ');
                    message = message.Replace('\n', ' ');

                    if (apiConnection.AddEvent(time, message, tag))
                    {
                        result = CommandStatus.Success;
                    }
                }, _daConnection.ActiveServerNode, UserName, UnsecuredPassword);

            return result;
        }

        #endregion

        #region Implementation of ISnapshotable<IServerConnectorSnapshot>

        public ITask<ServerConnectorSnapshot> TakeSnapshot()
        {
            return new Task<ServerConnectorSnapshot>(_taskQueue, TakeSnapshot);
        }

        /// <summary>
        /// A released connector reports Closed and not main, whatever its fields hold. The other
        /// values are copied as they stand.
        /// </summary>
        protected virtual void TakeSnapshot(ITask<ServerConnectorSnapshot> snapshotTask)
        {
            ServerConnectorSnapshot snapshot = new ServerConnectorSnapshot();

            snapshot.State = _isValid ? State : ConnectionState.Closed;
            snapshot.IsMain = _isValid ? IsMain : false;
            snapshot.Priority = Priority;
            snapshot.Cost = Cost;
            snapshot.QueryRowLimit = QueryRowLimit;
            snapshot.MaxClientLeases = MaxClientLeases;

            snapshotTask.Prop1 = snapshot;
        }

        #endregion

        #region Implementation of ICredentialValidation

        public virtual ITask SetCredential(IDBCredential input)
        {
            // Ignore if invalid.
            if (!_isValid) return null;

            return new Task(_taskQueue,
                            t =>
                                {
                                    // Check if invalid
                                    if (!_isValid)
                                    {
                                        return;
                                    }

                                    // The credential is replaced only when it targets this cluster
                                    // and server, the current one is not a guest credential, the
                                    // user name matches ignoring case, and the objects differ. In
                                    // effect this lets the password change but never the user.
                                    if (input != null
                                        && ClusterName == input.Cluster
                                        && ServerName == input.Server
                                        && Credentials != null
                                        && !(Credentials is GuestDBCredential)
                                        && Credentials.UserName.Equals(input.UserName, StringComparison.InvariantCultureIgnoreCase)
                                        && !Credentials.Equals(input)
                                        )
                                    {
                                        Credentials = input;

                                        try
                                        {
                                            // While Open, the session logs on again with the new
                                            // password. If that logon fails, the A&E connection is
                                            // dropped and its status copied, so State leaves Open
                                            // and the listener retries.
                                            if (State == ConnectionState.Open && IsCredentialReady)
                                            {
                                                _opcAeConnection.LogOn(UserName, UnsecuredPassword);
                                                if (IsOPCLoggedIn() == false)
                                                {
                                                    _opcAeConnection.ServerShutdown -= OnOpcAEServerShutdown;
                                                    _opcAeConnection.Disconnect();
                                                    OpcAEState = _opcAeConnection.Status;
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Write("Exception", "An error occurred connecting to the OPC A & E server: {0}", 0, TraceEventType.Information, "ConnectionManager", e.ToString());
                                        }

                                        // Raised after any accepted credential change, even when
                                        // the logon above failed or threw.
                                        OnConfigurationChanged();
                                    }
                                });
        }

        #endregion

        #region Implementation of ILocalizable

        /// <summary>
        /// Get the local ID was last sent to this <see cref="ILocalizable"/>.
        /// </summary>
        public virtual int LocaleId
        {
            get;
            private set;
        }

        /// <summary>
        /// Update the local Id.
        /// </summary>
        /// <param name="localeId">The local ID.</param>
        public ITask UpdateUserLocale(int localeId)
        {
            // Ignore if invalid.
            if (!_isValid) return null;

            // A non-positive locale does nothing. LocaleId is stored only through the API session,
            // so it stays unchanged when there is no user name.
            return new Task(_taskQueue, t => UpdateUserLocaleTask(t, localeId));
        }

        /// <summary>
        /// The task for UpdateUserLocale
        /// </summary>
        /// <param name="task"></param>
        /// <param name="localeId"></param>

        private void UpdateUserLocaleTask(ITask task, int localeId)
        {
            // The user locale stored on the server is compared with the new one and set only when
            // it differs. When it is changed, _localeLastUpdateTime stops pooling for 300000 ms
            // and the current pool is emptied, so later ODBC connections are opened fresh.
            if (_isValid && localeId > 0)
            {
                bool isLocaleReset = false;

                if (!String.IsNullOrEmpty(UserName))
                {
                    RalriFenClientApiConnection.ConnectLogonExecuteAndLogoff(
                    apiConnection =>
                    {
                        var userLocale = apiConnection.GetUserLocale();

                        if (localeId != userLocale)
                        {
                            apiConnection.SetUserLocale(localeId);
                            isLocaleReset = true;
                            _localeLastUpdateTime = DateTime.Now;
                        }

                        LocaleId = localeId;
                    }, _daConnection.ActiveServerNode, UserName, UnsecuredPassword);
                }

                if (isLocaleReset)
                {
                    foreach (OdbcConnection odbcConnection in _odbcConnections)
                    {
                        odbcConnection.Close();
                        odbcConnection.Dispose();
                    }
                    _odbcConnections.Clear();
                }

                // The locale is also applied to the logged-on OPC session, and the unfiltered
                // subscription is recreated only when that call reports success.
                if (IsOPCLoggedIn())
                {
                    if (_opcAeConnection.SetUserLocale(localeId))
                    {
                        _unfilteredSubscription.RecreateSubscription().Enqueue();
                    }
                }
            }
        }
        #endregion

        #region Implementation of IDaSubscriptionProvider

        public ITask<IDaSubscription> GetDaSubscription()
        {
            // Ignore if invalid.
            if (!_isValid) return null;

            // The data-access connection itself serves as the subscription. A task that runs after
            // release leaves Prop1 as the null it started with.
            return new Task<IDaSubscription>(null, _taskQueue, GetDaSubscriptionTask);
        }

        private void GetDaSubscriptionTask(ITask<IDaSubscription> getTask)
        {
            if (_isValid)
            {
                getTask.Prop1 = _daConnection;
            }
        }

        #endregion

        #region Overrides of BaseTask

        public override ITask Release()
        {
            // Returns an unenqueued task; the teardown itself is in Release(Task).
            return new Task(_taskQueue, Release);
        }

        /// <summary>
        /// The arguments are built only when someone is registered, and they capture State and
        /// IsMain at this moment.
        /// </summary>
        protected virtual void OnConnectionStateChanged()
        {
            if (_connectionStateChanged.HasRegisteredCallbacks)
            {
                ServerConnectionStateChangedEventArgs args = new ServerConnectionStateChangedEventArgs(this, State, IsMain);
                _connectionStateChanged.EnqueueCallbackTasks(args);
            }
        }

        protected virtual void OnConfigurationChanged()
        {
            if (_configurationChanged.HasRegisteredCallbacks)
            {
                ServerConfigurationChangedEventArgs args = new ServerConfigurationChangedEventArgs(this, Priority, Cost, QueryRowLimit, MaxClientLeases);
                _configurationChanged.EnqueueCallbackTasks(args);
            }
        }

        protected virtual void OnConnectionFault()
        {
            if (_connectionFaultNotify.HasRegisteredCallbacks)
            {
                ServerConnectionStateChangedEventArgs args = new ServerConnectionStateChangedEventArgs(this, State, IsMain);
                _connectionFaultNotify.EnqueueCallbackTasks(args);
            }
        }
        #endregion

        #region Implementation           
        /// <summary>
        /// Both names empty or null counts as logged on; a null on one side with a non-empty name
        /// on the other does not. Otherwise the names must match ignoring case, so "Operator" and
        /// "operator" match. With no connected session the result is false.
        /// </summary>
        private bool IsOPCLoggedIn()
        {
            // Check if there is an OPC connecton
            if (_opcAeConnection != null && _opcAeConnection.IsConnected)
            {
                // Check credentials
                return UserName == null || _opcAeConnection.LoggedInUser == null ? String.IsNullOrEmpty(UserName) && String.IsNullOrEmpty(_opcAeConnection.LoggedInUser) : String.Compare(UserName, _opcAeConnection.LoggedInUser, StringComparison.OrdinalIgnoreCase) == 0;
            }

            return false;
        }

        /// <summary>
        /// Connects when needed and hooks the shutdown event, copies the status, and logs on only
        /// once State is Open. A session still not logged on is disconnected again. Any exception
        /// is logged and reported as false, so the listener backs off.
        /// </summary>
        protected virtual bool TryOpenOpcAE()
        {
            if (_opcAeConnection == null)
            {
                return false;
            }

            // Early out if there are no credentials
            if (!IsCredentialReady) return false;

            try
            {
                if (!_opcAeConnection.IsConnected)
                {
                    if (_opcAeConnection.Connect())
                    {
                        //Hook into the ServerShutdownEventHandler
                        //
                        _opcAeConnection.ServerShutdown += OnOpcAEServerShutdown;
                    }

                    // Copying the status may raise a state change; a running status is what allows
                    // the logon below.
                    OpcAEState = _opcAeConnection.Status;
                }

                if (State == ConnectionState.Open && !IsOPCLoggedIn())
                {
                    _opcAeConnection.LogOn(UserName, UnsecuredPassword);
                }

                // Check the drop state of this servers connection
                //
                if (!IsOPCLoggedIn() && _opcAeConnection.IsConnected)
                {
                    // The handler is removed before disconnecting, so this deliberate disconnect
                    // is not handled as a server shutdown.
                    _opcAeConnection.ServerShutdown -= OnOpcAEServerShutdown;
                    _opcAeConnection.Disconnect();
                    OpcAEState = _opcAeConnection.Status;
                }

                bool opcLoggedIn = IsOPCLoggedIn();

                if (_subscribeOnOpcConnect && opcLoggedIn)
                {
                    // The subscription is created after each successful call while the flag is on,
                    // that is, on each retry pass that reaches logon.
                    _unfilteredSubscription.CreateSubscription().Enqueue();
                }

                return opcLoggedIn;
            }
            catch (Exception e)
            {
                Logger.Write("Exception", "An error occurred connecting to the OPC A & E server in TryOpenOpcAE: {0}", 0, TraceEventType.Information, "ConnectionManager", e.ToString());
                return false;
            }
        }
        
        private void Release(Task task)
        {
            if (_isValid)
            {
                // Cleared first, so tasks that check _isValid after their yields stop, and later
                // timer ticks do nothing.
                _isValid = false;

                StopLoop();

                if (_timerTask != null)
                {
                    _timerTask.Dispose();
                    _timerTask = null;
                }

                if (_daConnection != null)
                {
                    // The handlers are removed before the release task is enqueued, so late data
                    // changes and disconnects no longer reach this connector.
                    _daConnection.Disconnected.Unregister(serverDisconnectedEventHandler);
                    _daConnection.DataChanged.Unregister(serverDataChangedEventHandler);
                    ITask releaseTask = _daConnection.Release();

                    // Stop listening
                    if (releaseTask != null)
                    {
                        releaseTask.Enqueue();
                    }

                    _daConnection = null;
                }

                // true asks RemoveAEConnection to log off and disconnect gracefully when the
                // session is still connected.
                RemoveAEConnection(true);

                CloseOdbcChannel();

                FlushOdbcPool();

                _alarmTagCache = null;

                if (_unfilteredSubscription != null)
                {
                    ITask releaseTask = _unfilteredSubscription.Release();

                    // Stop unfiltered subscription
                    if (releaseTask != null)
                    {
                        releaseTask.Enqueue();
                    }

                    _unfilteredSubscription = null;
                }
            }
        }

        /// <summary>
        /// OpcAEListenerMethod is called in regular intervals to check the OPC A&E connection state.
        /// The connection state of the server is updated accordingly.
        /// </summary>
        /// <param name="timerTask"></param>
        private void OpcAEListenerMethod(ITask timerTask)
        {
            // _isListenerBusy stops passes from overlapping: a tick that fires while a pass is
            // still waiting on the data-access connect is dropped. Each exit path of
            // OpcAEListenerTasks clears the flag.
            if (_isValid && !_isListenerBusy)
            {
                _isListenerBusy = true;

                _taskQueue.Enqueue(new IterativeTask(OpcAEListenerTasks));
            }
        }

        /// <summary>
        /// In Connected mode a pass only checks health and may switch to Retry. In Retry mode it
        /// reconnects data access when needed, reads and validates the server table, logs on to
        /// A&amp;E and opens the health channel, backing off on any failure. Each path notifies
        /// loop waiters before it finishes.
        /// </summary>
        private IEnumerator<ITask> OpcAEListenerTasks(IterativeTask task)
        {
            if (!_isValid)
            {
                NotifyLoop(false);
                _isListenerBusy = false;
                yield break;
            }

            if (ListenerLoopMode != ConnectionLoopMode.Disconnected)
            {
                // This only builds the connection object when the password is ready; no network
                // connect happens here, and the return value is ignored.
                CreateOpcAeConnection();
                try
                {
                    if (_opcAeConnection != null)
                    {
                        OpcAEState = _opcAeConnection.Status;

                        // A dropped data-access link or a lost logon switches to Retry; the same
                        // pass then goes down the retry path below.
                        if (_isDaConnected == false || IsOPCLoggedIn() == false)
                            ListenerLoopMode = ConnectionLoopMode.Retry;
                        else
                        {
                            OpenOdbcChannel();
                        }
                    }
                    else
                    {
                        // No connection object means the password is not ready. The pass marks a
                        // fault and ends without backing off, so it tries again on the next tick.
                        OpcAEState = Opc.Ae.ServerState.commFault;
                        ListenerLoopMode = ConnectionLoopMode.Retry;
                        NotifyLoop(false);
                        _isListenerBusy = false;
                        yield break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Write("Exception", "An error occurred retreiving the state from OPC A & E in OpcAEListenerMethod: {0}", 0, TraceEventType.Information, "ConnectionManager", e.ToString());

                    OpcAEState = Opc.Ae.ServerState.commFault;

                    // NotConnectedException only forces a retry. ResultIDException also drops the
                    // A&E connection without logging off. Any other exception notifies waiters,
                    // clears the busy flag and propagates.
                    if (e is Opc.NotConnectedException)
                    {
                        ListenerLoopMode = ConnectionLoopMode.Retry;
                    }
                    else if (e is Opc.ResultIDException)
                    {
                        RemoveAEConnection(false);
                        ListenerLoopMode = ConnectionLoopMode.Retry;
                    }
                    else
                    {
                        NotifyLoop(true);
                        _isListenerBusy = false;
                        throw;
                    }
                }

                if (ListenerLoopMode == ConnectionLoopMode.Retry)
                {
                    // Pooled connections are dropped before reconnecting, so the configuration
                    // read below opens a fresh connection.
                    FlushOdbcPool();

                    if (!_isDaConnected || _forceDaConnect)
                    {
                        // The data-access connect is awaited. During the wait,
                        // serverDisconnectedEventHandler or Release may change state, which is why
                        // _isValid is checked again afterwards.
                        var connectTask = _daConnection.Connect(_serverNodes, _forceDaConnect);

                        yield return connectTask;

                        if (!_isValid || connectTask.Prop1 == false)
                        {
                            NotifyLoop(true);
                            _isListenerBusy = false;

                            // Release timed out calls
                            RemoveAEConnection((Opc.Ae.ServerState.running == OpcAEState));

                            // A failed data-access connect ends the pass with a graceful A&E
                            // removal only when the last known state was running, then lengthens
                            // the timer period.
                            DelayRetryConnection();
                            yield break;
                        }
                        
                        _isDaConnected = true;
                        _forceDaConnect = false;
                    }

                    // The table must be read before validation, which depends on it. The && means
                    // TryOpenOpcAE runs only for a server whose table names the expected cluster
                    // and a member server.
                    ReadConfigurationFromServer();

                    if (IsServerConfigurationValid() && TryOpenOpcAE())
                    {
                        if (_timerTask != null)
                        {
                            // After success the back-off is undone: the period returns to the
                            // configured value and the timer is restarted with a due time of 0.
                            ListenerInterval = _originalListenerInterval;
                            _timerTask.Change(0, ListenerInterval);
                        }

                        OpenOdbcChannel();

                        ListenerLoopMode = ConnectionLoopMode.Connected;
                    }
                    else
                    {
                        // Release timed out calls
                        RemoveAEConnection((Opc.Ae.ServerState.running == OpcAEState));

                        // Any validation or logon failure takes the same back-off path as a failed
                        // data-access connect.
                        DelayRetryConnection();
                    }
                }
            }

            // Waiters get false and are released only when WaitforConnect is now false; a fault is
            // signalled when State still reads Connecting.
            NotifyLoop(false);

            _isListenerBusy = false;

            yield break;
        }

        /// <summary>
        /// At most once per 300000 ms, an existing channel runs a fixed query; a failure closes and
        /// discards it. A missing channel is then reopened, provided credentials allow a connection
        /// string.
        /// </summary>
        private void OpenOdbcChannel()
        {
            bool bFault;

            // Check if we wish to perform a health check
            //
            if ((_odbcChannel != null) && (_odbcChannelNextCheckTime < DateTime.Now))
            {
                _odbcChannelNextCheckTime = DateTime.Now.AddMilliseconds(_odbcChannelPollPeriodMs);

                // Perform a basic query on the channel. This alone will not test
                // auth or security, but will test for basic network availability.
                //
                bFault = !ExecuteOdbcCommand("SELECT ID FROM CROOTGROUP");

                // The query tests reachability only, so a failed query ends the channel's use and
                // the code below opens a new one in the same call.
                if (bFault)
                {
                    _odbcChannel.Close();
                    _odbcChannel.Dispose();
                    _odbcChannel = null;
                }
            }
            
            if (_odbcChannel == null && ConnectionString != null)
            {
                var connection = new OdbcConnection(ConnectionString);

                try
                {
                    connection.Open();

                    Logger.Write(string.Format("Opened an ODBC connection to server {0}.{1}", ClusterName, ServerName), 0, TraceEventType.Verbose, "ConnectionManager");

                    // Only an open connection is kept, and the next health check is scheduled
                    // 300000 ms ahead.
                    if (connection.State == ConnectionState.Open)
                    {
                        _odbcChannel = connection;
                        _odbcChannelNextCheckTime = DateTime.Now.AddMilliseconds(_odbcChannelPollPeriodMs);
                    }
                }
                catch (OdbcException e)
                {
                    Logger.Write("Exception", "An error occurred in OpenOdbcChannel: {0}", 0, TraceEventType.Information, "ConnectionManager", e.ToString());
                }
            }
        }

        /// <summary>
        /// The channel is closed and its reference dropped; close errors are logged and do not stop
        /// the cleanup.
        /// </summary>
        private void CloseOdbcChannel()
        {
            if (_odbcChannel != null)
            {
                try
                {
                    _odbcChannel.Close();

                    Logger.Write(string.Format("Closed an ODBC connection to server {0}.{1}", ClusterName, ServerName), 0, TraceEventType.Verbose, "ConnectionManager");
                }
                catch (OdbcException e)
                {
                    Logger.Write("Exception", "An error occurred whilst closing odbc connection", 0, TraceEventType.Information, "ConnectionManager", e.ToString());
                }

                _odbcChannel = null;
            }
        }

        /// <summary>
        /// Event method, the OPC server (Torleren alarm driver) has declared that it is shutting down. We have to cope with this situation being unexpected - ie we have to try to reconnect.
        /// </summary>
        /// <param name="reason">Shutdown reason</param>
        private void OnOpcAEServerShutdown(string reason)
        {
            // The event is handled later as a task on _taskQueue, not inside the callback.
            var shutdownTask = new Task<string>(reason, _taskQueue, OnOpcAEServerShutdown);

            shutdownTask.Enqueue();
        }

        /// <summary>
        /// The connection is removed without logging off, because the server is going away. On the
        /// next pass the loop mode, being neither Disconnected nor Connected, builds a new
        /// connection object, finds it not logged on and switches to Retry.
        /// </summary>
        private void OnOpcAEServerShutdown(ITask<string> task)
        {
            string reason = task.Prop1;

            // Clean up the (OPC) connection so that the listener can reconnect
            RemoveAEConnection(false);

            Logger.Write("onOPCAeServerShutdown", "The OPC A & E server has been shutdown: {0}", 0, TraceEventType.Information, "ConnectionManager", reason);

            ListenerLoopMode = ConnectionLoopMode.WaitForDisconnect;

            // RemoveAEConnection already set the state to suspended, so this second change is what
            // marks the fault.
            OpcAEState = Opc.Ae.ServerState.commFault;
        }

        private bool CreateOpcAeConnection()
        {
            if (_isValid)
            {
                if (!IsCredentialReady)
                {
                    return false;
                }

                // Check if there is no existing connection to an OPC A & E server
                if (_opcAeConnection == null)
                {
                    string url = "opcae://" + ServerName;
                    Opc.Ae.Server serv = new Opc.Ae.Server(_opcServerFactory, new Opc.URL(url));
                    _opcAeConnection = new OpcAeConnection(serv);
                    if(_unfilteredSubscription != null)
                    {
                        _unfilteredSubscription.Connection = _opcAeConnection;
                    }
                }
            }
            return false;
        }

        private void serverDataChangedEventHandler(IDataChangedEventArgs args)
        {
            // Check for early out
            if (!_isValid)
            {
                return;
            }

            if (args != null)
            {
                string itemName;
                object itemValue;

                // From the callback we should get out ItemName and change values
                //
                var item = args.ItemValue;
                // Only the main-server flag and the server status item are acted on; other item
                // names are ignored.
                itemName = item.Key;
                itemValue = args.ItemValue.Value;

                if (Logger.ShouldLog(0, TraceEventType.Verbose, "ConnectionManager"))
                {
                    Logger.Write("OPCDA DataChanged", string.Format("Server: {0}.{1}, ItemName: {2}, V: {3}.", ClusterName, ServerName, itemName, itemValue), 0, TraceEventType.Verbose, "ConnectionManager");
                }

                if (itemName == ServerIsMainIdentifier)
                {
                    // The value must be a boxed bool and the status a value that unboxes to
                    // ServerStatus; otherwise the cast throws inside the handler.
                    IsMain = (bool)itemValue;
                }

                else if (itemName == ServerStatusIdentifier)
                {
                    AlarmServerStatus = (ServerStatus)itemValue;
                }
            }
        }

        private void serverDisconnectedEventHandler(EventArgs args)
        {
            // This only marks the link as down; the next listener pass sees it and reconnects data
            // access.
            _isDaConnected = false;
        }

        /// <summary>
        /// Detaches the connection from the subscription and from this connector, and marks the
        /// state suspended, which may raise a state change. Log-off and disconnect happen only when
        /// aliveServer is true and the connection is still connected. The connection is disposed in
        /// every case.
        /// </summary>
        private void RemoveAEConnection(bool aliveServer)
        {
            if (_opcAeConnection != null)
            {
                if (_unfilteredSubscription != null)
                {
                    _unfilteredSubscription.Connection = null;
                }
                OpcAeConnection piConnection = _opcAeConnection;
                _opcAeConnection = null;
                OpcAEState = Opc.Ae.ServerState.suspended;

                // If the OPC server is still alive we need to remove the server shut down event handler from the existing connection and close it correctly
                //
                if (aliveServer && piConnection.IsConnected)
                {
                    piConnection.ServerShutdown -= OnOpcAEServerShutdown;
                    piConnection.LogOff();
                    piConnection.Disconnect();
                }

                piConnection.Dispose();
            }
        }

        /// <summary>
        /// forceExit true tells waiters to stop at once. Otherwise they get true only when
        /// WaitforConnect has turned false, for example after reaching Connected.
        /// </summary>
        private void NotifyLoop(bool forceExit)
        {
            if (_retryConnect.HasRegisteredCallbacks)
            {
                _retryConnect.EnqueueCallbackTasks((forceExit || (!WaitforConnect())));
            }

            if (_isValid && State == ConnectionState.Connecting)
            {
                OnConnectionFault();
            }
        }

        private void StopLoop()
        {
            // Setting Disconnected first makes State read Closed unless the connection is Open,
            // and makes any pending pass do nothing more than notify.
            ListenerLoopMode = ConnectionLoopMode.Disconnected;

            if (_timerTask != null)
            {
                _timerTask.Stop();
            }

            NotifyLoop(true);
        }

        /// <summary>
        /// The timer is created once, with due time 0 and the current period, and is restarted on
        /// each later call to StartLoop.
        /// </summary>
        private void StartLoop()
        {
            if (_timerTask == null)
            {
                _timerTask = new TimerTask(0,
                    ListenerInterval,
                    _taskQueue, OpcAEListenerMethod);
            }

            if (_timerTask != null)
            {
                _timerTask.Start(ListenerInterval);
            }
        }

        private ITask<CommandStatus> AcknowledgeAlarms(int[] objectIds)
        {
            return new Task<CommandStatus>(_taskQueue, t =>
            {
                // A task that runs after release leaves Prop1 unset.
                if (_isValid)
                {
                    t.Prop1 = AcknowledgeAlarmsTask(objectIds);
                }
            });
        }

        /// <summary>
        /// Counts the RECNOs the API acknowledges in one session. Example with 100 ids: 100
        /// successes give Success, 97 give PartialSuccess, and 0 give Error. An empty array gives
        /// NotSupported without opening a session.
        /// </summary>
        private CommandStatus AcknowledgeAlarmsTask(int[] objectIds)
        {
            CommandStatus result = CommandStatus.Error;
            int successes = 0;

            // If the filter has no rows early out.
            // 
            if (objectIds.Length > 0)
            {
                RalriFenClientApiConnection.ConnectLogonExecuteAndLogoff(
                    apiConnection =>
                    {
                        successes += objectIds.Count(apiConnection.Acknowledge);
                    }, _daConnection.ActiveServerNode, UserName, UnsecuredPassword);

                if (successes > 0)
                {
                    result = successes == objectIds.Count() ? CommandStatus.Success : CommandStatus.PartialSuccess;
                }
            }
            else
            {
                result = CommandStatus.NotSupported;
            }

            return result;
        }

        protected virtual bool WaitforConnect()
        {
            // True while a connect is still expected: the connector is valid, the password is
            // ready, and the loop is not yet Connected.
            return _isValid && IsCredentialReady && !(ListenerLoopMode == ConnectionLoopMode.Connected);
        }

        private void ReadConfigurationFromServer()
        {
            // Cleared first, so a failed read leaves the dictionary empty and
            // IsServerConfigurationValid then fails.
            _serverConfiguration.Clear();
            var odbcConnection = GetOdbcConnectionFromPool();
            if (odbcConnection != null)
            {
                try
                {
                    if (odbcConnection.State != ConnectionState.Open)
                    {
                        odbcConnection.Open();
                    }

                    string cmd = string.Format("SELECT * FROM {0}", ServerConfigurationTable);

                    using (OdbcCommand command = new OdbcCommand(cmd, odbcConnection))
                    {
                        using (OdbcDataAdapter adapter = new OdbcDataAdapter(command))
                        {
                            DataTable configTable = new DataTable();
                            adapter.Fill(configTable);
                            if (configTable.Columns.Contains(ServerConfigurationKeyColumn) && configTable.Columns.Contains(ServerConfigurationValueColumn))
                            {
                                foreach (DataRow row in configTable.AsEnumerable())
                                {
                                    // Rows with a DBNull label or value are skipped, and a
                                    // repeated label keeps the value of its last row.
                                    if (!DBNull.Value.Equals(row[ServerConfigurationKeyColumn]) && !(DBNull.Value.Equals(row[ServerConfigurationValueColumn])))
                                    {
                                        string key = row.Field<string>(ServerConfigurationKeyColumn);
                                        string value = row.Field<string>(ServerConfigurationValueColumn);
                                        _serverConfiguration[key] = value;
                                    }
                                }

                                string queryRowLimitValue;
                                // Example: a server value of "1000" with a client limit of 500
                                // gives 500, and with no client limit (-1) it gives 1000. A
                                // missing entry resets the limit to -1.
                                if (_serverConfiguration.TryGetValue(ServerConfigurationQueryRowLimit, out queryRowLimitValue))
                                {
                                    // Convert throws FormatException on a non-numeric value. That
                                    // exception is in the set that is swallowed below, so it is
                                    // logged after the connection is closed.
                                    QueryRowLimit = Convert.ToInt32(queryRowLimitValue);
                                    if (ClientQueryRowLimit != -1)
                                    {
                                        QueryRowLimit = QueryRowLimit < ClientQueryRowLimit ? QueryRowLimit : ClientQueryRowLimit;
                                    }
                                }
                                else
                                {
                                    QueryRowLimit = -1;
                                }
                                
                                string maxClientLeases;
                                if (_serverConfiguration.TryGetValue(ServerConfigurationMaxClientLeases, out maxClientLeases))
                                {
                                    MaxClientLeases = Convert.ToInt16(maxClientLeases);
                                }
                                else
                                {
                                    MaxClientLeases = -1;
                                }   
                                // Raised only when the table has the expected columns, after both
                                // limits are set.
                                OnConfigurationChanged();
                            }
                            else
                            {
                                Logger.Write("Configuration table did not contain expected columns", 0, TraceEventType.Error, "ConnectionManager");
                            }
                        }
                    }
                }
                catch (Exception e)
                {                    
                    Logger.Write("Exception", "An error occurred whilst reading server configuration", 0, TraceEventType.Error, "ConnectionManager", e.ToString());
                    odbcConnection.Close();
                    // Only ODBC, constraint and value conversion failures are swallowed. The
                    // finally block still runs in every case and returns the connection to the
                    // pool, where it is disposed if it is not open.
                    if (!(e is OdbcException || e is ConstraintException || e is FormatException || e is OverflowException))
                    {
                        throw;
                    }
                }
                finally
                {
                    // The connection goes back to the pool in every case; there it is kept only if
                    // it is still open.
                    PutOdbcConnectionToPool(odbcConnection);
                }
            }
        }

        /// <summary>
        /// The ServerName entry must have the form cluster.server. "ClusterA.Server2" is valid when
        /// ClusterA matches this cluster and Server2 is one of its servers, both ignoring case.
        /// "A.B.C" splits into three parts and fails the format check. Each failure is logged.
        /// </summary>
        private bool IsServerConfigurationValid()
        {
            var isValid = false;
            if (_serverConfiguration.Count > 0)
            {
                string serverName;
                if (_serverConfiguration.TryGetValue("ServerName", out serverName))
                {
                    var parts = serverName.Split(new[] {'.'});
                    if (parts.Count() == 2)
                    {
                        if (String.Equals(parts[0], ClusterName, StringComparison.InvariantCultureIgnoreCase) &&
                            _serversInCluster.Contains(parts[1], StringComparer.InvariantCultureIgnoreCase))
                        {
                            isValid = true;
                        }
                        else
                        {
                            // error wrong cluster.servername
                            var message = string.Format(
                                "Server mismatch. Configured server name is {0}, but expected {1}.{{{2}}}",
                                serverName, ClusterName, String.Join("|", _serversInCluster));
                            Logger.Write(message, 0, TraceEventType.Error, "ConnectionManager");
                        }
                    }
                    else
                    {
                        var message = string.Format("ServerName was not in correct format. Expected <cluster>.<server>, but got {0}", serverName);
                        Logger.Write(message, 0, TraceEventType.Error, "ConnectionManager");
                    }
                }
                else
                {
                    Logger.Write("No server configuration entry for ServerName found", 0, TraceEventType.Error,
                                 "ConnectionManager");
                }
            }
            else
            {
                Logger.Write("No server configuration available", 0, TraceEventType.Error, "ConnectionManager");
            }
            return isValid;
        }

        private void DelayRetryConnection()
        {
            // Example with 1000 start, BackoffTime 1000 and MaxBackoffTime 5000: periods go 2000,
            // 3000, 4000, 5000 and then stop growing. With BackoffTime 1500 they go 2500, 4000,
            // 5500, because the check happens before adding.
            if (ListenerInterval < MaxBackoffTime)
            {
                ListenerInterval += BackoffTime;
                if (_timerTask != null)
                {
                    _timerTask.Change(ListenerInterval, ListenerInterval);
                }
            }
        }
        #endregion

        #region Private Members
        /// <summary>
        /// Prefix of the ODBC connection string; ConnectionString appends the server name and the
        /// remaining settings.
        /// </summary>
        private const string _citectdriver = @"DRIVER={Torleren Alarm Driver};Server=";

        /// <summary>
        /// Data-access item names subscribed in Initialize and matched in
        /// serverDataChangedEventHandler.
        /// </summary>
        private const string ServerIsMainIdentifier = "ServerIsMain";

        private const string ServerStatusIdentifier = "ServerStatus.Value";

        /// <summary>
        /// Table and column names read by ReadConfigurationFromServer; the labels below are the
        /// keys it looks for.
        /// </summary>
        private const string ServerConfigurationTable = "DTConfiguration";

        private const string ServerConfigurationKeyColumn = "Label";

        private const string ServerConfigurationValueColumn = "Value";

        private const string ServerConfigurationQueryRowLimit = "QueryRowLimit";

        private const string ServerConfigurationMaxClientLeases = "MaxClientLease";

        /// <summary>
        /// Loop modes of the listener: Connected runs only health checks, Retry reconnects,
        /// WaitForDisconnect is set after a server shutdown, and Disconnected stops all work.
        /// </summary>
        private enum ConnectionLoopMode
        {
            Connected,
            WaitForDisconnect,
            Retry,
            Disconnected
        }

        /// <summary>
        /// Status values reported by the server status item; only Running counts towards the Open
        /// state.
        /// </summary>
        private enum ServerStatus : short
        {
            Stopped,
            Starting,
            Running,
            Stopping,
            Reloading,
            Hanging,
            Exception,
            Synchronizing
        }

        /// <summary>
        /// Used both as the health-check period of the ODBC channel and as the quiet window after a
        /// locale change during which returned connections are not pooled.
        /// </summary>
        private const int _odbcChannelPollPeriodMs = 300000; // 5 minutes

        /// <summary>
        /// Cap on pooled ODBC connections; it is also the fixed Cost value.
        /// </summary>
        private const int _odbcConnectionsHighWaterMark = 10;
        
        private ITaskQueue _taskQueue;

        /// <summary>
        /// Periodic timer that drives OpcAEListenerMethod. It is created by StartLoop, stopped by
        /// StopLoop and disposed by Release.
        /// </summary>
        private TimerTask _timerTask;

        /// <summary>
        /// The interval at which to check the A&E connection.
        /// </summary>
        private int _originalListenerInterval;

        /// <summary>
        /// db data dispatcher's ODBC channel to alarmsrv.
        /// </summary>
        private OdbcConnection _odbcChannel;

        /// <summary>
        /// Time after which OpenOdbcChannel runs the next health query on the channel.
        /// </summary>
        private DateTime _odbcChannelNextCheckTime;

        /// <summary>
        /// Label-to-value pairs from the last server table read, used for the row limit, the lease
        /// count and the server-name check.
        /// </summary>
        private readonly Dictionary<string, string> _serverConfiguration = new Dictionary<string, string>();

        /// <summary>
        /// Server names of this cluster from the client configuration, used to validate the name
        /// the server reports.
        /// </summary>
        private readonly List<string> _serversInCluster = new List<string>();

        /// <summary>
        /// Pool of idle ODBC connections, capped at 10 by PutOdbcConnectionToPool.
        /// </summary>
        private readonly Stack<OdbcConnection> _odbcConnections = new Stack<OdbcConnection>();

        /// <summary>
        /// Time of the last locale change made through UpdateUserLocaleTask; DateTime.MinValue
        /// until then.
        /// </summary>
        private DateTime _localeLastUpdateTime;

        /// <summary>
        /// The connection to the OPC A&E server.
        /// </summary>
        private OpcAeConnection _opcAeConnection;

        /// <summary>
        /// The current state of the A&E connection.
        /// </summary>
        private Opc.Ae.ServerState _opcAEState;

        /// <summary>
        /// Shared alarm subscription: it is created in Initialize, follows the current A&amp;E
        /// connection, and serves the Enable and Disable commands.
        /// </summary>
        private UnfilteredSubscription _unfilteredSubscription;
        private ConnectionLoopMode _connectionLoopMode = ConnectionLoopMode.Disconnected;
        /// <summary>
        /// Host and port pairs from the systems XML file, handed to the data-access connect and
        /// checked against local addresses.
        /// </summary>
        private readonly List<RalriFen.Client.ServerNode> _serverNodes = new List<ServerNode>();

        /// <summary>
        /// Task events behind the public callback properties; each raise method checks for
        /// registered callbacks before building its arguments.
        /// </summary>
        private readonly TaskEvent<ServerConnectionStateChangedEventArgs> _connectionStateChanged = new TaskEvent<ServerConnectionStateChangedEventArgs>();
        private readonly TaskEvent<ServerConfigurationChangedEventArgs> _configurationChanged = new TaskEvent<ServerConfigurationChangedEventArgs>();
        private readonly TaskEvent<bool> _retryConnect = new TaskEvent<bool>();
        private readonly TaskEvent<ServerConnectionStateChangedEventArgs> _connectionFaultNotify = new TaskEvent<ServerConnectionStateChangedEventArgs>();

        private string _systemXmlPath;
        private Opc.Factory _opcServerFactory;

        private bool _isMain;

        private bool _forceDaConnect;

        private bool _subscribeOnOpcConnect;

        private ServerStatus _alarmServerStatus;

        private IAlarmTagCache _alarmTagCache;

        private RalriFenDaConnection _daConnection;

        /// <summary>
        /// Set after a successful data-access connect and cleared by the disconnect handler; the
        /// listener reconnects whenever it is false.
        /// </summary>
        private bool _isDaConnected;

        /// <summary>
        /// Result of the local-address check in UpdateConfigurationTask; ConnectTasks starts
        /// nothing while it is false.
        /// </summary>
        private bool _bCanConnect;

        private readonly uint[] _clientAddresses;

        /// <summary>
        /// Set when a listener pass is queued and cleared on each of its exits, so timer ticks
        /// never start overlapping passes.
        /// </summary>
        private bool _isListenerBusy;

        #endregion
    }
}
