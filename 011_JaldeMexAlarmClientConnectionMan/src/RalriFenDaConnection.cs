/*
 * Keeps a data subscription to one RalriFen data server over a single reusable connection and
 * turns server property updates into data-changed notifications. ConnectTask tries the given nodes
 * in order; on the first one that connects, it attaches the update handler, advises every
 * registered item and starts the poll timer. PollServer treats a communications failure as a lost
 * server: it clears the value cache, disconnects, stops polling and raises Disconnected. Property
 * updates are queued as tasks that rebuild the full item name from the object id, cache the value
 * and forward it through OnDataChanged, and RefreshTask replays cached or default values. Once
 * ReleaseTask clears the inherited _isValid flag, each later task method returns without doing
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JaldeMex.Alarm.Client.Model.Interfaces;

using Torleren.Platform.Tasks;
using ItemDataCallback = Torleren.Platform.Tasks.TaskCallbackMethod<JaldeMex.Alarm.Client.Model.Interfaces.IDataChangedEventArgs>;
using Torleren.Platform.Logging;
using RalriFen.Client;
using RalriFen.Client.Advanced;
using System.Net.Sockets;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Provides data subscription from RalriFen DA Server.
    /// Note: The subscription socket is kept open as long as this class instance
    /// exists.
    /// </summary>
    internal class RalriFenDaConnection : BaseDaSubscription
    {
        /// <summary>
        /// The item name clients subscribe with; _propertyNameMap resolves it to object
        /// "ServerStatus", property "Value".
        /// </summary>
        private const string ServerStatusFullName = "ServerStatus.Value";
        private const string ServerStatusObjectName = "ServerStatus";
        private const string ServerStatusPropertyName = "Value";
        /// <summary>
        /// Used as the poll timer's first delay and period, and as the delay when polling restarts
        /// after a successful connect.
        /// </summary>
        private const int ServerPollInteveral = 1000; // 1000 milliseconds

        /// <summary>
        /// Items listed here are resolved to a named object and property; anything else is either a
        /// Torleren user property or a property of the root object.
        /// </summary>
        private static readonly Dictionary<string, DBObjectIdentifier> _propertyNameMap = new Dictionary<string,DBObjectIdentifier>()
        {
            // <Property Name>      <DBObject Identifier>
            { ServerStatusFullName,  new DBObjectIdentifier(ServerStatusObjectName, ServerStatusPropertyName) }
        };

        /// <summary>
        /// Gets the name of the RalriFen Data Server.
        /// </summary>
        public string ServerName { get; private set; }

        /// <summary>
        /// Gets the Disconected Event.
        /// </summary>
        public IRegisterTaskCallback<EventArgs> Disconnected { get { return _disconnectedEvent; } }

        /// <summary>
        /// Gets the RalriFen ServerName object that was used to connect
        /// to the active Data Server node.
        /// </summary>
        public ServerNode ActiveServerNode { get; private set; }

        #region Fields
        /// <summary>
        /// Last value seen for each subscribed full item name. Only HandlePropertyUpdatedEventTask
        /// writes it; a failed poll and ReleaseTask clear it, and RefreshTask reads it.
        /// </summary>
        private readonly Dictionary<string, object> _currentPropertyValues = new Dictionary<string, object>();
        /// <summary>
        /// Maps an advised object's id, cast to int, to that object's full name.
        /// SubscribeToDBObjects fills it, and update handling uses it to rebuild item names. A
        /// disconnect does not clear it; only ReleaseTask does.
        /// </summary>
        private readonly Dictionary<int, string> _objectIdToName = new Dictionary<int, string>();
        private TaskEvent<EventArgs> _disconnectedEvent;
        /// <summary>
        /// One connection object is reused by every Connect call; ReleaseTask sets it to null.
        /// </summary>
        private RalriFen.Client.Simple.Connection _connection;
        private TimerTask _pollTask;
        #endregion

        #region Constructor & Destructor
        /// <summary>
        /// Initializes a new instance of the <see cref="RalriFenDaConnection"/> class for the
        /// specified DA Server.
        /// </summary>
        /// <param name="taskQueue">The <see cref="ITaskQueue"/> downstream tasks are enqueued on.</param>
        /// <param name="serverName">The data server name.</param>
        public RalriFenDaConnection(ITaskQueue taskQueue, string serverName)
            : base(taskQueue)
        {
            ServerName = serverName;
            _disconnectedEvent = new TaskEvent<EventArgs>();
            // The connection is only created here; it does not connect to a server until
            // ConnectTask runs.
            _connection = new RalriFen.Client.Simple.Connection(typeof(RalriFenDaConnection).FullName);

            // ConnectTask stops this timer before it tries any node and starts it again only once
            // a node is connected and the result is true.
            _pollTask = new TimerTask(ServerPollInteveral, ServerPollInteveral, TaskQueue, PollServer);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Attempts to connect to the specified DA Server.
        /// </summary>
        /// <returns>true if a connection was successfull, false if not.</returns>
        public ITask<bool> Connect(IEnumerable<ServerNode> nodes, bool forceConnect)
        {
            // The task's result starts as false; ConnectTask runs as its body and sets it true
            // only when a node connects and its items are advised.
            return new Task<bool>(false, TaskQueue,
                (Task<bool> connectTask) =>
                {
                    ConnectTask(connectTask, nodes, forceConnect);
                });
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Does nothing after release or when nodes is null, and the result stays false in both
        /// cases. Without forceConnect, an existing connection is reported as success as it is.
        /// Otherwise it tries each node until one works.
        /// </summary>
        private void ConnectTask(ITask<bool> connectTask, IEnumerable<RalriFen.Client.ServerNode> nodes, bool forceConnect)
        {
            if (_isValid == true)
            {
                if (nodes == null)
                {
                    return;
                }

                // With forceConnect true this shortcut is skipped, and the nodes are tried again
                // even while connected.
                if ((forceConnect == false) && (_connection.IsConnected == true))
                {
                    connectTask.Prop1 = true;
                    return;
                }

                try
                {
                    // Polling stays stopped for the whole attempt, so PollServer cannot disconnect
                    // the connection while nodes are being tried; the finally block decides
                    // whether to restart it.
                    _pollTask.Stop();

                    foreach (RalriFen.Client.ServerNode node in nodes)
                    {
                        try
                        {
                            // Nodes are tried in enumeration order and the first one that connects
                            // ends the loop. For example, with nodes A and B, a
                            // CommunicationsException from A is logged and B is tried next.
                            _connection.Connect(node);
                            if (_connection.IsConnected == true)
                            {
                                if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager"))
                                {
                                    Logger.Write("RalriFenDaConnection", String.Format("Connect: Server={0} ({1}:{2}", ServerName, node.HostName, node.Port), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                                }
                                _connection.Server.PropertyUpdated += HandlePropertyUpdatedEvent;
                                // Advises, on the new connection, every item registered so far,
                                // including items subscribed while no connection existed. If this
                                // throws DBObjectNotExistException, the next node is tried.
                                if (SubscribedItems.Count > 0)
                                {
                                    SubscribeToDBObjects(SubscribedItems);
                                }

                                // The result and ActiveServerNode are set only after advising
                                // succeeds, so a failure while advising leaves the result false.
                                connectTask.Prop1 = true;
                                ActiveServerNode = node;
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            // These four exceptions count as a failure of this node only: they are
                            // logged at verbose level and the loop goes on. Any other exception is
                            // logged as an error and rethrown, which ends the attempt; the finally
                            // block still runs.
                            if ((e is RalriFen.Client.CommunicationsException) ||
                                (e is DBObjectNotExistException) || 
                                (e is RalriFen.Client.InvalidObjectException) ||
                                (e is RalriFen.Client.AdviseException))
                            {
                                if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager"))
                                {
                                    Logger.Write("RalriFenDaConnection", String.Format("Connect failed: Server={0} ({1}:{2}) Error={3}", ServerName, node.HostName, node.Port, e.Message), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                                }
                            }
                            else
                            {
                                if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "ConnectionManager"))
                                {
                                    Logger.Write("RalriFenDaConnection", String.Format("RalriFenDaConnection.Connect(): unexpected exception occurred, Server={0}, Error={1}", ServerName, e.Message), 0, System.Diagnostics.TraceEventType.Error, "ConnectionManager");
                                }
                                throw;
                            }
                        }
                    }
                }
                finally
                {
                    // If the connection is up but the result is still false, for example because
                    // advising failed on the last node, it is disconnected. If the result is true,
                    // polling restarts.
                    if (_connection.IsConnected == true)
                    {
                        if (connectTask.Prop1 == false)
                        {
                            try
                            {
                                _connection.Disconnect();
                            }
                            catch (System.Exception e)
                            {
                                // A SocketException from Disconnect is only logged. Any other
                                // exception is rethrown from inside the finally block and replaces
                                // any exception already propagating.
                                if (e is SocketException)
                                {
                                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager"))
                                    {
                                        Logger.Write("RalriFenDaConnection", String.Format("Disconnect failed: Server={0}, Error={1}", ServerName, e.Message), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                                    }
                                }
                                else
                                {
                                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "ConnectionManager"))
                                    {
                                        Logger.Write("RalriFenDaConnection", String.Format("RalriFenDaConnection.Connect(): unexpected exception occurred, Server={0}, Error={1}", ServerName, e.Message), 0, System.Diagnostics.TraceEventType.Error, "ConnectionManager");
                                    }
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            _pollTask.Start(ServerPollInteveral);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on each timer tick and does nothing after release or while disconnected. Only a
        /// CommunicationsException from Poll counts as a lost server; any other exception from Poll
        /// propagates out of the tick.
        /// </summary>
        private void PollServer(ITask timerTask)
        {
            if ((_isValid == true) && (_connection.IsConnected == true))
            {
                try
                {
                    _connection.Server.Poll();
                }
                catch (RalriFen.Client.CommunicationsException)
                {
                    // The cache is emptied so that a later RefreshTask falls back to default
                    // values instead of replaying values from the lost server.
                    _currentPropertyValues.Clear();
                    try
                    {
                        _connection.Disconnect();
                    }
                    catch (System.Exception e)
                    {
                        if (e is SocketException)
                        {
                            if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager"))
                            {
                                Logger.Write("RalriFenDaConnection", String.Format("Disconnect failed: Server={0}, Error={1}", ServerName, e.Message), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                            }
                        }
                        else
                        {
                            if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "ConnectionManager"))
                            {
                                Logger.Write("RalriFenDaConnection", String.Format("RalriFenDaConnection.PollServer(): unexpected exception occurred, Server={0}, Error={1}", ServerName, e.Message), 0, System.Diagnostics.TraceEventType.Error, "ConnectionManager");
                            }
                            throw;
                        }
                    }
                    finally
                    {
                        // These steps are in the finally block, so polling stops and Disconnected
                        // is raised even when Disconnect throws a non-socket exception that is
                        // rethrown.
                        _pollTask.Stop();
                        OnDisconnect();
                    }
                }
            }
        }

        private void OnDisconnect()
        {
            // Callbacks are queued with empty EventArgs, and only while the instance is valid and
            // at least one callback is registered.
            if ((_isValid == true) && (_disconnectedEvent.HasRegisteredCallbacks == true))
            {
                _disconnectedEvent.EnqueueCallbackTasks(new EventArgs());
            }
        }

        /// <summary>
        /// The task release method
        /// </summary>
        /// <param name="releaseTask"></param>
        protected override void ReleaseTask(ITask releaseTask)
        {
            // The flag is cleared first, so a second release does nothing. Any poll, connect,
            // subscribe, refresh or update task that runs afterwards also returns early and does
            // not touch the disposed timer or the null connection.
            if (_isValid == true)
            {
                if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Information, "ConnectionManager"))
                {
                    Logger.Write("RalriFenDaConnection", String.Format("ReleaseTask Called for Server: {0}", ServerName), 0, System.Diagnostics.TraceEventType.Information, "ConnectionManager");
                }

                _isValid = false;
                _currentPropertyValues.Clear();
                _objectIdToName.Clear();
                _pollTask.Dispose();
                _pollTask = null;

                try
                {
                    _connection.Dispose();
                }
                catch (System.Exception e)
                {
                    // A SocketException or NullReferenceException from Dispose is only logged at
                    // verbose level, and other exceptions are rethrown after logging. The finally
                    // block sets the connection to null in every case.
                    if ((e is SocketException) || (e is NullReferenceException))
                    {
                        if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager"))
                        {
                            Logger.Write("RalriFenDaConnection", String.Format("Release failed: Server={0}, Error={1}", ServerName, e.Message), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                        }
                    }
                    else
                    {
                        if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "ConnectionManager"))
                        {
                            Logger.Write("RalriFenDaConnection", String.Format("RalriFenDaConnection.Release(): unexpected exception occurred, Server={0}, Error={1}", ServerName, e.Message), 0, System.Diagnostics.TraceEventType.Error, "ConnectionManager");
                        }
                        throw;
                    }
                }
                finally
                {
                    _connection = null;
                }
            }
        }

        /// <summary>
        /// The task subscription method:  Subscribes to the DA Server
        /// </summary>
        /// <param name="subscribeTask"></param>
        /// <param name="itemNames"></param>
        protected override void SubscribeTask(ITask subscribeTask, string[] itemNames)
        {
            // Items are always registered through RegisterItems, but the returned list is advised
            // only while connected. When not connected, the next successful ConnectTask advises
            // them through SubscribedItems.
            if (_isValid == true)
            {
                List<string> subscribedItems = RegisterItems(itemNames);
                if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager"))
                {
                    // Logs every requested name, not only the list that RegisterItems returned.
                    Logger.Write("RalriFenDaConnection", String.Format("Subscribe: Server={0}, Items={1}", ServerName, String.Join(", ", itemNames)), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                }
                if (_connection.IsConnected == true)
                {
                    try
                    {
                        if (subscribedItems.Count > 0)
                        {
                            SubscribeToDBObjects(subscribedItems);
                        }
                    }
                    catch (RalriFen.Client.CommunicationsException)
                    {
                        // A communications failure here is only logged; the items stay registered
                        // and are advised again on the next successful ConnectTask.
                        if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager"))
                        {
                            Logger.Write("RalriFenDaConnection", String.Format("Subscribe failed: Server={0}", ServerName), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                        }
                    }
                    catch (DBObjectNotExistException e)
                    {
                        // Torleren user objects exist only while that user is logged in, so a
                        // missing object is expected when any requested item is a user property.
                        bool foundTorlerenUserProperty = subscribedItems.Where(item => IsTorlerenUserProperty(item)).Any();
                        // SubscribeToDBObjects resolves every item before it advises any, so one
                        // missing object means no item in this batch is advised, not even the ones
                        // that are not user properties.
                        if (foundTorlerenUserProperty == true)
                        {
                            // This is OK: The user object is not exists when the user is not logged in
                            if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager"))
                            {
                                Logger.Write("RalriFenDaConnection", String.Format("User Subscribe failed: Server={0}, User={1}", ServerName, subscribedItems[0]), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                            }
                        }
                        else
                        {
                            if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "ConnectionManager"))
                            {
                                Logger.Write("RalriFenDaConnection", String.Format("RalriFenDaConnection.SubscribeTask(): unexpected exception occurred, Server={0}, Error={1}", ServerName, e.Message), 0, System.Diagnostics.TraceEventType.Error, "ConnectionManager");
                            }
                            // When no user property is in the batch, the missing object is treated
                            // as an error and rethrown.
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The task refresh method:  Refreshes the data subscription
        /// </summary>
        /// <param name="refreshTask"></param>
        protected override void RefreshTask(ITask refreshTask)
        {
            // For each subscribed item it sends the cached value if there is one. Otherwise a
            // non-user item gets its default from AlarmOpcDataDefinitions, and an item with no
            // default is logged and skipped. A user property with no cached value is skipped
            // because its value stays null. For example, after a failed poll "ServerStatus.Value"
            // is reported with its default, if one is defined.
            if (_isValid == true)
            {
                foreach (var itemName in SubscribedItems)
                {
                    // Essentially we are just sending a current update
                    object currentValue = null;

                    if (_currentPropertyValues.ContainsKey(itemName) == true)
                    {
                        currentValue = _currentPropertyValues[itemName];
                    }
                    else if (IsTorlerenUserProperty(itemName) == false) 
                    {
                        bool found = AlarmOpcDataDefinitions.TryGetDefaultValue(itemName, out currentValue);

                        // This is referesh logic, we should not fail when we cannot find the property.
                        if (found == false)
                        {
                            string msg = "Failed to find the default value for the item: Name=" + itemName;

                            if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, "ConnectionManager"))
                            {
                                Logger.Write("RalriFenDaConnection", msg, 0, System.Diagnostics.TraceEventType.Error, "ConnectionManager");
                            }

                            // Skip the item that we do not have a dummy value
                            continue; 
                        }
                    }

                    // Notify the owner of the property change
                    if (currentValue != null)
                    {
                        // Null values are not reported, whether they came from the cache or from
                        // the default lookup.
                        OnDataChanged(itemName, currentValue);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the event's object id, property name and value into a PropertyUpdateResult and
        /// queues a task. The update is therefore handled as a task on TaskQueue, like ConnectTask
        /// and PollServer, and not inside the client's event handler.
        /// </summary>
        void HandlePropertyUpdatedEvent(object sender, PropertyUpdateEventArgs e)
        {
            PropertyUpdateResult result = new PropertyUpdateResult(e.ObjectId, e.Property, e.CurrentValue);
            ITask<PropertyUpdateResult> eventHandlerTask = new Task<PropertyUpdateResult>(result, TaskQueue, HandlePropertyUpdatedEventTask);
            eventHandlerTask.Enqueue();
        }

        void HandlePropertyUpdatedEventTask(ITask<PropertyUpdateResult> eventHandlerTask)
        {
            if (_isValid == true)
            {
                PropertyUpdateResult args = eventHandlerTask.Prop1;
                string objectName;
                // An update for an object id that SubscribeToDBObjects never recorded is logged
                // and dropped.
                if (_objectIdToName.TryGetValue((int)args.ParentId, out objectName) == false)
                {
                    Logger.Write("RalriFenDaConnection", String.Format("Received a notification for unknown object id {0}", args.ParentId), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                    return;
                }

                string itemFullName;
                // Root properties were advised under their full item name, so the bare name
                // already matches. Other objects are joined as "object.property"; for example,
                // object "Torleren Users.Operator" and property "Level" give "Torleren
                // Users.Operator.Level", and "ServerStatus" with "Value" gives the
                // _propertyNameMap key.
                if (args.ParentId == ObjectId.Root)
                {
                    itemFullName = args.Name;
                }
                else
                {
                    itemFullName = objectName + '.' + args.Name;
                }
                // An update for an item that is not subscribed is neither cached nor reported.
                if (SubscribedItems.Contains(itemFullName) == true)
                {
                    if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager"))
                    {
                        Logger.Write("RalriFenDaConnection", String.Format("OnDataChanged: Server={0}, Property={1}, Value={2}", ServerName, itemFullName, args.Value.ToString()), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                    }
                    _currentPropertyValues[itemFullName] = args.Value;
                    OnDataChanged(itemFullName, args.Value);
                }
            }
        }

        /// <summary>
        /// Works in two passes. The first resolves each item to an object and a property: mapped
        /// names through _propertyNameMap, user properties split at their last dot, and anything
        /// else as a property of the root object under its full item name. The second pass advises
        /// each object once. A lookup that returns null throws before any object in this call is
        /// advised.
        /// </summary>
        private void SubscribeToDBObjects(IEnumerable<string> itemNames)
        {
            Dictionary<ObjectId, List<string>> dbObjectToItemNameMap = new Dictionary<ObjectId,List<string>>();
            foreach (var itemName in itemNames)
            {
                RalriFen.Client.Simple.DBObject dbObject = null;
                string propertyName = null;

                if (_propertyNameMap.ContainsKey(itemName) == true)
                {
                    dbObject = _connection.GetObject(_propertyNameMap[itemName].ObjectName);
                    propertyName = _propertyNameMap[itemName].PropertyName;
                }
                else if (IsTorlerenUserProperty(itemName) == true)
                {
                    DBObjectIdentifier dbObjectIdentifier = ParseTorlerenUserProperty(itemName);
                    dbObject = _connection.GetObject(dbObjectIdentifier.ObjectName);
                    propertyName = dbObjectIdentifier.PropertyName;
                }
                else
                {
                    dbObject = _connection.GetObject(ObjectId.Root);
                    propertyName = itemName;
                }

                if (dbObject == null)
                {
                    throw new DBObjectNotExistException("Cannot find the DB object that contains the property: " + propertyName);
                }
                // Groups properties by object id. For example, "Torleren Users.Operator.Level" and
                // "Torleren Users.Operator.Name" become one entry with ["Level", "Name"] and lead
                // to a single AdvisePropertyUpdates call. The object's id and full name are
                // recorded the first time it is seen.
                if (dbObjectToItemNameMap.ContainsKey(dbObject.Id) == false)
                {
                    dbObjectToItemNameMap.Add(dbObject.Id, new List<string>());
                    _objectIdToName[(int)dbObject.Id] = dbObject.FullName;
                }
                List<string> itemNamesForDBObject = dbObjectToItemNameMap[dbObject.Id];
                itemNamesForDBObject.Add(propertyName);
            }

            foreach (var map in dbObjectToItemNameMap)
            {
                // An exception here propagates to the caller, and objects advised earlier in this
                // loop stay advised.
                _connection.Server.AdvisePropertyUpdates(map.Key, map.Value.ToArray());
                if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager"))
                {
                    Logger.Write("RalriFenDaConnection", String.Format("AdvicePropertyUpdates: Server={0}, ObjectId={1}, Properties={2}", ServerName, map.Key, String.Join(",", map.Value.ToArray())), 0, System.Diagnostics.TraceEventType.Verbose, "ConnectionManager");
                }
            }
        }

        /// <summary>
        /// True for names with at least three dot-separated parts whose first part is "Torleren
        /// Users", compared case-insensitively. For example, "Torleren Users.Operator.Level" matches
        /// and "Torleren Users.Level" does not.
        /// </summary>
        private static bool IsTorlerenUserProperty(string propertyName)
        {
            // A null name throws here. An empty name or a name without dots splits into a single
            // token and gives false.
            string[] tokens = propertyName.Split('.');
            return (tokens.Length >= 3) && (String.Compare(tokens[0], "Torleren Users", StringComparison.InvariantCultureIgnoreCase) == 0);
        }

        /// <summary>
        /// Splits at the last dot: everything before it is the object name and the last part is the
        /// property. For example, "Torleren Users.Operator.Level" gives object "Torleren
        /// Users.Operator" and property "Level".
        /// </summary>
        private static DBObjectIdentifier ParseTorlerenUserProperty(string fullUserPropertyName)
        {
            // Only called for names that IsTorlerenUserProperty accepted, so there are at least
            // three parts and the object name always keeps at least two of them.
            List<string> tokens = new List<string>(fullUserPropertyName.Split('.'));
            string propertyName = tokens[tokens.Count - 1];
            tokens.RemoveAt(tokens.Count - 1);

            string objectName = String.Join(".", tokens.ToArray());
            return new DBObjectIdentifier(objectName, propertyName);
        }
        #endregion
    }

    /// <summary>
    /// An immutable pair of object name and property name, used both for the static
    /// _propertyNameMap entries and for parsed user properties.
    /// </summary>
    internal class DBObjectIdentifier
    {
        public string ObjectName { get; private set; }
        public string PropertyName { get; private set; }

        public DBObjectIdentifier(string objectName, string propertyName)
        {
            ObjectName = objectName;
            PropertyName = propertyName;
        }
    }

    /// <summary>
    /// An immutable snapshot of one property update, carried as the queued task's Prop1 from
    /// HandlePropertyUpdatedEvent to HandlePropertyUpdatedEventTask.
    /// </summary>
    internal class PropertyUpdateResult
    {
        public ObjectId ParentId { get; private set; }
        public string Name { get; private set; }
        public object Value { get; private set; }

        public PropertyUpdateResult(ObjectId parentId, string name, object value)
        {
            ParentId = parentId;
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// Thrown by SubscribeToDBObjects when an object lookup returns null. ConnectTask treats it as
    /// a failure of one node, and SubscribeTask tolerates it when the batch contains a user
    /// property.
    /// </summary>
    internal class DBObjectNotExistException : Exception
    {
        public DBObjectNotExistException() : base()
        {
        }

        public DBObjectNotExistException(string message) : base(message)
        {
        }

        public DBObjectNotExistException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
