using System;
using System.Data;
using System.Data.Odbc;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// The base class provides basic functions to access server connector's information.
    /// The proxies are created by the ServerConnector itself - 
    /// The proxies are located in the same tasking context as the server connector
    /// and implement the functions to sync the state to the consumer. 
    /// </summary>
    /// <remarks>
    /// THREADING: The class is not thread safe, client must syncrhonize accesses.
    /// </remarks>
    internal class ServerConnectorProxy : IServerConnectorProxy
    {
        #region public functions

        //
        // initializing the event handlers data member to NULL is mandatory 
        // for .net standard library / stylecop analysis compliance.
        //
        private EventHandler _connectionStateChangedEventHandler = null;
        /// <summary>
        /// Both handler fields change only through the lock-free compare-exchange loops below; the
        /// fault notify handler and the two On... methods read them directly.
        /// </summary>
        private EventHandler _configurationChangedEventHandler = null;

        /// <summary>
        /// Implementation of <see cref="IServerConnectorStatus.ConnectionStateChanged">
        /// 'ConnectionStateChanged'</see>.
        /// </summary>
        public event EventHandler ConnectionStateChanged
        {
            add
            {
                // Lock-free subscribe: build a combined delegate from the last seen value and
                // publish it only if the field still holds that value; otherwise retry with the
                // value another thread installed.
                EventHandler handler = _connectionStateChangedEventHandler;
                EventHandler comparand;
                do
                {
                    comparand = handler;
                    EventHandler newValue = (EventHandler)
                        Delegate.Combine(comparand, value);
                    // CompareExchange returns the field's value before the swap; it equals the
                    // comparand only when our new delegate was stored.
                    handler = System.Threading.Interlocked.CompareExchange(
                            ref _connectionStateChangedEventHandler, newValue, comparand);
                }
                while (!object.ReferenceEquals(handler, comparand));
            }
            remove
            {
                // Same retry loop as add; removing a handler that was never added leaves the
                // delegate unchanged, and the swap still succeeds.
                EventHandler handler = _connectionStateChangedEventHandler;
                EventHandler comparand;
                do
                {
                    comparand = handler;
                    EventHandler newValue = (EventHandler)
                        Delegate.Remove(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange(
                            ref _connectionStateChangedEventHandler, newValue, comparand);
                }
                while (!object.ReferenceEquals(handler, comparand));
            }
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorStatus.ConfigurationChanged">
        /// 'ConfigurationChanged'</see>.
        /// </summary>
        public event EventHandler ConfigurationChanged
        {
            add
            {
                // Same lock-free combine loop as ConnectionStateChanged, applied to the
                // configuration handler field.
                EventHandler handler = _configurationChangedEventHandler;
                EventHandler comparand;
                do
                {
                    comparand = handler;
                    EventHandler newValue = (EventHandler)
                        Delegate.Combine(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange(
                            ref _configurationChangedEventHandler, newValue, comparand);
                }
                while (!object.ReferenceEquals(handler, comparand));
            }
            remove
            {
                // Same lock-free remove loop as ConnectionStateChanged, applied to the
                // configuration handler field.
                EventHandler handler = _configurationChangedEventHandler;
                EventHandler comparand;
                do
                {
                    comparand = handler;
                    EventHandler newValue = (EventHandler)
                        Delegate.Remove(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange(
                            ref _configurationChangedEventHandler, newValue, comparand);
                }
                while (!object.ReferenceEquals(handler, comparand));
            }
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorStatus.Name">
        /// 'Name'</see> as Read-only property.
        /// </summary>
        public string Name
        {
            get
            {
                // After detaching, Connector is null, so the name falls back to an empty string
                // instead of throwing.
                if (Connector == null)
                {
                    return string.Empty;
                }

                return Connector.ServerName;
            }
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorStatus.State">
        /// 'State'</see> as settable property.
        /// </summary>
        public ConnectionState State 
        { 
            get; 
            private set; 
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorStatus.IsReady">
        /// 'IsReady'</see> as Read-only property.
        /// </summary>
        public bool IsReady
        {
            // Only Open counts as ready; Connecting, Executing, Fetching and Broken all report
            // false.
            get { return this.State == ConnectionState.Open; }
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorStatus.IsMain">
        /// 'IsMain'</see> as settable property.
        /// </summary>
        public bool IsMain 
        {   
            get; 
            private set; 
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorStatus.QueryRowLimit">
        /// 'QueryRowLimit'</see> as settable property.
        /// </summary>
        public int QueryRowLimit
        {
            get;
            private set;
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorStatus.Priority">
        /// 'Priority'</see> as settable property.
        /// </summary>
        public int Priority
        {
            get;
            private set;
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorStatus.Cost">
        /// 'Cost'</see> as settable property.
        /// </summary>
        public int Cost
        {
            get;
            private set;
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorStatus.MaxClientLeases">
        /// 'MaxClientLeases'</see> as settable property.
        /// </summary>
        public short MaxClientLeases
        {
            get;
            private set;
        }

        #endregion // public functions

        /// <summary>
        /// Constructor taking a task queue and a server connector.  
        /// </summary>
        /// <param name="proxyTaskQueue">The task queue to perform task actions.</param>
        /// <param name="connector">The server connector to track.</param>
        /// <exception cref="System.ArgumentNullException"> 
        /// One of the parameter is a null reference. 
        /// </exception>
        public ServerConnectorProxy(ITaskQueue proxyTaskQueue, ServerConnector connector)
            : this(proxyTaskQueue, connector, false)
        {
        }

        /// <summary>
        /// Constructor taking a task queue, a server connector, and a parameter 
        /// that indicates if it requires notification for connection fault.  
        /// </summary>
        /// <param name="proxyTaskQueue">The task queue to perform task actions.</param>
        /// <param name="connector">The server connector to track.</param>
        /// <param name="reqireConnectionFaultNotify">
        /// The parameter indicating if this proxy requires connection fault notification.
        /// </param>
        /// <exception cref="System.ArgumentNullException"> 
        /// One of the parameter is a null reference. 
        /// </exception>
        public ServerConnectorProxy(ITaskQueue proxyTaskQueue, ServerConnector connector, 
            bool reqireConnectionFaultNotify)
        {
            // Both arguments are needed, because DoAttach and RequestConnectorSnapshot below use
            // them at once.
            if (proxyTaskQueue == null || connector == null)
            {
                throw new ArgumentNullException(
                    "ServerConnectorProxy was given a null reference to ServerConnector");
            }

            // Fields must be set before DoAttach and RequestConnectorSnapshot, because both read
            // Connector, ProxyTaskQueue and the fault-notify flag.
            this.Connector = connector;
            this._reqireConnectionFaultNotify = reqireConnectionFaultNotify;
            // Until the snapshot task completes on the proxy queue, the proxy reports Closed and
            // not main.
            this.State = ConnectionState.Closed;
            this.IsMain = false;
            this.ProxyTaskQueue = proxyTaskQueue;
            this.Dettached = false;

            // Attach before requesting the snapshot so that no change raised after the snapshot is
            // taken is missed. DoAttach is virtual, so an override runs before the derived
            // constructor body.
            this.DoAttach();
            this.RequestConnectorSnapshot();
        }

        /// <summary>
        /// Constructor taking a task queue, a server connection proxy, and flag 
        /// indicating if it requires notification for connection fault.  
        /// Server connection proxy are often created in pairs, direct child 
        /// and indirect child, when direct child isn't available.
        /// </summary>
        /// <remarks>
        /// Since both link to the same server connector, so connector status 
        /// can be copied from the origianl.  
        /// </remarks>
        /// <param name="proxyTaskQueue">
        /// The task queue to perform tasks action for this proxy.
        /// </param>
        /// <param name="connectorProxy">The origianl server connection proxy.</param>
        /// <param name="connectionFaultNotifyRequired">
        /// the flag indicating if proxy requires connection fault notification.
        /// </param>
        /// <exception cref="System.ArgumentNullException"> 
        /// One of the parameter is a null reference. 
        /// </exception>
        public ServerConnectorProxy(ITaskQueue proxyTaskQueue, ServerConnectorProxy connectorProxy, 
            bool connectionFaultNotifyRequired)
            : this(proxyTaskQueue, connectorProxy.Connector, connectionFaultNotifyRequired)
        {
            // Copied after the chained constructor so that the new proxy at once reflects the
            // original's state. The snapshot requested by that constructor overwrites these values
            // when it completes.
            this.State = connectorProxy.State;
            this.IsMain = connectorProxy.IsMain;
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorProxy.CreateSubscription()">
        /// 'CreateSubscription'</see> which returns the request 
        /// to create a new client subscription.
        /// </summary>
        /// <returns>A task creating a client subscription.</returns>
        public ITask<ISubscription> CreateSubscription(
            IAlarmFilter alarmFilter)
        {
            if (Dettached)
            {
                throw new ProxyDettachedException(
                    "CreateSubscription() was called after the proxy has been dettached.");
            }

            return this.Connector.CreateSubscription(alarmFilter);
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorProxy.GetOdbcConnection()">
        /// 'GetOdbcConnection'</see> which returns the 
        /// task for getting an ODBC connection from the Connector.
        /// </summary>
        /// <returns>Task to getting an ODBC connection.</returns>
        public ITask<OdbcConnection> GetOdbcConnection()
        {
            if (this.Dettached)
            {
                // A detached proxy returns null here instead of throwing as CreateSubscription
                // does, so callers must check for null.
                return null;
            }

            return this.Connector.GetOdbcConnection();
        }

        /// <summary>
        /// Implementation of <see cref="IServerConnectorProxy.PutOdbcConnection()">
        /// 'PutOdbcConnection'</see> which returns the task for putting 
        /// an ODBC connection.
        /// </summary>
        /// <param name="connection">An ODBC connection.</param>
        /// <returns>
        /// Task for putting an ODBC connection or null if the proxy is dettached.
        /// </returns>
        public ITask PutOdbcConnection(OdbcConnection connection)
        {
            if (this.Dettached)
            {
                // return NULL if no proxy attached
                return null;
            }

            return this.Connector.PutOdbcConnection(connection);
        }

        #region protected functions

        /// <summary>
        /// Attach is after constructor, take out these in constructor to make it virtual function safe.
        /// Derived classes should define their attach functions with identical signature as this, 
        /// and call this function in the beginning.
        /// </summary>
        protected virtual void DoAttach()
        {
            // Handlers are invoked on ProxyTaskQueue, not on the connector's context, so the proxy
            // state is only touched from its own queue.
            this.Connector.ConnectionStateChanged.Register(this.ProxyTaskQueue,
                this.HandleConnectionStateChangedEvent);
            this.Connector.ConfigurationChanged.Register(this.ProxyTaskQueue,
                this.HandleConfigurationChangedEvent);

            // Fault notification is registered only on request; DoDettach checks the same flag so
            // that register and unregister stay paired.
            if (this._reqireConnectionFaultNotify)
            {
                this.Connector.ConnectionFaultNotify.Register(this.ProxyTaskQueue,
                    this.HandleConnectionFaultNotifyEvent);
            }
        }

        /// <summary>
        /// Detach proxy from Connector.
        /// </summary>
        protected virtual void DoDettach()
        {
            // Detaching twice throws, so Release can only succeed once per proxy.
            if (this.Dettached)
            {
                throw new ProxyDettachedException(
                    "CreateSubscription() was called after the proxy has been dettached.");
            }

            // Unregister before nulling Connector; afterwards there is no reference left to
            // unregister from.
            this.Connector.ConnectionStateChanged.Unregister(this.HandleConnectionStateChangedEvent);
            this.Connector.ConfigurationChanged.Unregister(this.HandleConfigurationChangedEvent);

            if (this._reqireConnectionFaultNotify)
            {
                this.Connector.ConnectionFaultNotify.Unregister(this.HandleConnectionFaultNotifyEvent);
            }

            //
            // Detach this proxy from the connector
            //
            this.Dettached = true;
            // Clearing Connector makes later member access throw, which is why the public members
            // check Dettached first.
            this.Connector = null;
        }

        /// <summary>
        /// Update server connection state from event.
        /// </summary>
        /// <param name="args">
        /// Event arguments from <see cref="IServerConnectorStatus">
        /// IServerConnectorStatus</see> 'ConnectionStateChanged'.
        /// </param>
        protected virtual void UpdateConnectionState(ServerConnectionStateChangedEventArgs args)
        {
            // Overridable hook. The base class copies only State and IsMain; the caller raises
            // ConnectionStateChanged afterwards.
            this.State = args.State;
            this.IsMain = args.IsMain;
        }

        /// <summary>
        /// Update server configuration from event.
        /// </summary>
        /// <param name="args">
        /// Event arguments from <see cref="IServerConnectorStatus">
        /// IServerConnectorStatus</see> 'ConfigurationChanged'.
        /// </param>
        protected virtual void UpdateConfigurationFromEvent(ServerConfigurationChangedEventArgs args)
        {
            // Overridable hook. The base class copies the four configuration values; the caller
            // raises ConfigurationChanged afterwards.
            this.QueryRowLimit = args.QueryRowLimit;
            this.Cost = args.Cost;
            this.Priority = args.Priority;
            this.MaxClientLeases = args.MaxClientLeases;
        }

        /// <summary>
        /// initialize the proxy.
        /// </summary>
        /// <param name="snapshot">Proxy snapshot.</param>
        protected virtual void InitializeProxyFromSnapshot(ServerConnectorSnapshot snapshot)
        {
            // init the proxy's state.
            this.State = snapshot.State;
            this.IsMain = snapshot.IsMain;
            this.QueryRowLimit = snapshot.QueryRowLimit;
            this.Cost = snapshot.Cost;
            this.Priority = snapshot.Priority;
            this.MaxClientLeases = snapshot.MaxClientLeases;

            // Only ConnectionStateChanged is raised here, even though the configuration values
            // were also refreshed from the snapshot.
            this.OnConnectionStateChanged();
        }


        /// <summary>
        /// Request connector's snapshot by a taks.
        /// </summary>
        private void RequestConnectorSnapshot()
        {
            // The snapshot is taken asynchronously; the completion handler runs on the proxy queue
            // and fills in the initial state.
            ITask<ServerConnectorSnapshot> snapshotTask = this.Connector.TakeSnapshot();

            // define the listener for the completion of snapshot task.
            snapshotTask.Completed.Register(this.ProxyTaskQueue, (t) =>
                {
                    // The lambda captures snapshotTask itself, so the task argument t is not used.
                    this.InitializeProxy(snapshotTask);
                });

            // async enqueue snapshot task and return.
            snapshotTask.Enqueue();
        }

        /// <summary>
        /// initialize the proxy.
        /// </summary>
        /// <param name="snapshotTask">Server connector snapshot task.</param>
        /// <exception cref="System.ArgumentNullException"> 
        /// One or more parameters are null reference.
        /// </exception>
        private void InitializeProxy(ITask<ServerConnectorSnapshot> snapshotTask)
        {
            // A missing snapshot result throws on the proxy queue instead of leaving default
            // values in place.
            if (snapshotTask == null || snapshotTask.Prop1 == null)
            {
                throw new ArgumentNullException();
            }

            ServerConnectorSnapshot snapshot = snapshotTask.Prop1;

            this.InitializeProxyFromSnapshot(snapshot);
        }

        #endregion // protected functions

        #region private logic

        /// <summary>
        /// Handle connection state changed event.
        /// Since the sender of the event generates data, so it's defer by task.
        /// </summary>
        /// <param name="args">
        /// Connection state changed event arguments.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// input parameter is null reference.
        /// </exception>
        private void HandleConnectionStateChangedEvent(ServerConnectionStateChangedEventArgs args)
        {
            // if proxy is detached, ignore.
            if (this.Dettached)
            {
                // Events already queued before detaching can still arrive; they are dropped here.
                return;
            }

            // null check.
            if (args == null)
            {
                throw new ArgumentNullException(
                    "ServerConnector.ConnectionStateChanged sends a null event argument.");
            }

            // source check.
            object sender = args.Sender;
            // Events from any other connector are ignored, so only the tracked connector updates
            // this proxy.
            if (this.Connector == sender)
            {
                this.UpdateConnectionState(args);

                this.OnConnectionStateChanged();
            }
        }

        /// <summary>
        /// Handle server configuration changed event.
        /// Since the sender of the event generates data, so it's defer by task.
        /// </summary>
        /// <param name="args">
        /// Server configuration changed event arguments.
        /// </param>
        /// <exception cref="System.ArgumentNullException">
        /// input parameter is null reference.
        /// </exception>
        private void HandleConfigurationChangedEvent(ServerConfigurationChangedEventArgs args)
        {
            // As with state changes, queued configuration events that arrive after detaching are
            // dropped.
            if (this.Dettached)
            {
                return;
            }

            if (args == null)
            {
                throw new ArgumentNullException(
                    "ServerConnector.ConfigurationChanged sends a null event argument.");
            }

            object sender = args.Sender;
            // Only configuration events from the tracked connector are applied.
            if (this.Connector == sender)
            {
                this.UpdateConfigurationFromEvent(args);

                this.OnConfigurationChanged();
            }
        }

        /// <summary>
        /// Hand connection failure notification event.
        /// </summary>
        /// <param name="args">
        /// Connection state changed event arguments.
        /// </param>
        private void HandleConnectionFaultNotifyEvent(ServerConnectionStateChangedEventArgs args)
        {
            // Unlike the other handlers, this one ignores null arguments and the detached state
            // instead of throwing.
            if (args == null)
            {
                return;
            }

            // A fault is reported through ConnectionStateChanged with the fault's state, without
            // changing this proxy's own State or IsMain.
            EventHandler handler = this._connectionStateChangedEventHandler;
            if (handler != null)
            {
                handler(this, new ServerConnectionStateChangedEventArgs(this, args.State, args.IsMain));
            }
        }

        /// <summary>
        /// Invoke event on connection state changed.
        /// </summary>
        private void OnConnectionStateChanged()
        {
            // The handler is copied to a local so that a concurrent unsubscribe between the null
            // check and the call cannot cause a null reference.
            EventHandler handler = this._connectionStateChangedEventHandler;
            if (handler != null)
            {
                // The event arguments name this proxy as sender, not the connector, so consumers
                // see the proxy.
                handler(
                    this, new ServerConnectionStateChangedEventArgs(this, this.State, this.IsMain));
            }
        }

        /// <summary>
        /// Invoke event on configuration changed.
        /// </summary>
        private void OnConfigurationChanged()
        {
            // The handler is copied to a local for the same reason as in OnConnectionStateChanged.
            EventHandler handler = this._configurationChangedEventHandler;
            if (handler != null)
            {
                handler(this, new ServerConfigurationChangedEventArgs(this,
                        this.Priority, this.Cost, this.QueryRowLimit, this.MaxClientLeases));
            }
        }

        #endregion // private logic

        #region private data member

        /// <summary>
        /// Gets a flag indicating if this proxy requires notification for connection fail.
        /// </summary>
        private bool _reqireConnectionFaultNotify;

        #endregion // private data member

        #region internal data member

        /// <summary>
        /// Gets the task queue that this proxy is scheduled onto.
        /// </summary>
        protected ITaskQueue ProxyTaskQueue { get; private set; }

        /// <summary>
        /// Gets the Server Connector. Should be casted to 
        /// <see cref="ServerConnector">ServerConnector</see>.
        /// </summary>
        protected internal ServerConnector Connector { get; private set; }

        /// <summary>
        /// Gets a value indicating if this proxy has been dettached from Connector.
        /// All events from Connector won't be handled by proxy.
        /// All functions in <see cref="IServerConnectorStatus">
        /// IServerConnectorStatus</see> and 
        /// <see cref="ISubscriptionProvider">
        /// ISubscriptionProvider</see> are invalid.
        /// </summary>
        protected bool Dettached { get; private set; }

        #endregion // internal data member
    }
}
