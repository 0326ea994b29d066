/*
 * Tracks the combined connection status of one redundancy cluster by watching the server connector
 * proxies it gets from the redundancy connector. Initialize and Release each run as an iterative
 * task on TaskQueue, and _isValid gates every query until Initialize has filled ServerConnectors.
 * Each server connection change recomputes the cluster state from how many servers are open. When
 * that state differs, the virtual RedundancyConnector_ConnectionStateChanged is called so derived
 * classes can react, and server-level change args are forwarded through ConnectionStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    public class RedundancyConnectorStatusProxy : BaseReleasable, IRedundancyConnectorStatusProxy
    {
        private IRedundancyConnector _redundancyConnector = null;
        private bool _isInitalizing = false;
        private RedundancyConnectorState _state = RedundancyConnectorState.Unknown;

        public event EventHandler ConnectionStatusChanged;

        /// <summary>
        /// Keyed by server name, ignoring case; null until Initialize succeeds and emptied by
        /// Release.
        /// </summary>
        protected IDictionary<string, IServerConnectorControlProxy> ServerConnectors { get; private set; }

        internal RedundancyConnectorStatusProxy(ITaskQueue taskQueue, IRedundancyConnector redundancyConnector)
            : base(false)
        {
            TaskQueue = taskQueue;
            Name = redundancyConnector.ClusterName;
        	IsActive = false;
            _redundancyConnector = redundancyConnector;
        }

        public string Name { get; private set; }

        /// <summary>
        /// Chosen by RedundancyConnectorHelper from the server connectors, taking IsActive into
        /// account.
        /// </summary>
        public IServerConnectorStatus ActiveServer { get { return _isValid ? FindFirstAvailable() : null; } }

        public virtual bool IsActive { get; private set; }

        public virtual RedundancyConnectorState State
        {
            get
            {
                return _state;
            }
            private set
            {
                if (_state != value)
                {
                    _state = value;
                }
            }
        }

        public IServerConnectorStatus FindServerConnectorStatus(string serverName)
        {
            if (_isValid)
            {
                IServerConnectorControlProxy state = null;
                if (ServerConnectors.TryGetValue(serverName, out state))
                {
                    return state;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when there is nothing to release, so callers must not assume a task is
        /// returned.
        /// </summary>
        public override ITask Release()
        {
            var task = _isValid ? new IterativeTask(TaskQueue, Release) : null;
            return task;
        }


        internal ITaskQueue TaskQueue { get; private set; }



        public virtual ITask Initialize()
        {
            return new IterativeTask(TaskQueue, Initialize);
        }

        /// <summary>
        /// _isInitalizing keeps a second Initialize from starting while the first is waiting on the
        /// proxy-creation task. If that task yields no proxies, the proxy stays invalid and the
        /// flag is reset, so Initialize can be called again.
        /// </summary>
        private IEnumerator<ITask> Initialize(IterativeTask task)
        {
            if (!_isValid && !_isInitalizing)
            {
                _isInitalizing = true;

                var taskServerConnectors = _redundancyConnector.CreateServerConnectorStatusProxies(TaskQueue);
                yield return taskServerConnectors;
                if (taskServerConnectors.Prop2 != null)
                {
                    var serverConnectors = taskServerConnectors.Prop2;
                    ServerConnectors = new Dictionary<string, IServerConnectorControlProxy>(StringComparer.InvariantCultureIgnoreCase);

                    foreach (var proxy in serverConnectors)
                    {
                        // Dictionary.Add throws on a duplicate key, so server names must be unique
                        // ignoring case.
                        ServerConnectors.Add(proxy.Name, proxy);
                        proxy.ConnectionStateChanged += serverConnector_ConnectionStateChanged;
                    }

                    // The state and IsActive are set before _isValid becomes true, so nothing can
                    // read a half-initialized proxy.
                    State = CalculateNewState();
                    IsActive = _redundancyConnector.IsActive;
                    
                    _isValid = true;
                }
                _isInitalizing = false;
            }
        }

        private IEnumerator<ITask> Release(IterativeTask task)
        {
            if (_isValid)
            {
                // Cleared first so that server events arriving while the releases below are
                // awaited are ignored by serverConnector_ConnectionStateChanged.
                _isValid = false;
                foreach (var serverConnector in ServerConnectors.Values)
                {
                    serverConnector.ConnectionStateChanged -= serverConnector_ConnectionStateChanged;
                    // Each server connector is released in turn, and the loop waits for its
                    // release task before moving to the next one.
                    yield return serverConnector.Release();
                }

                ServerConnectors.Clear();
                State = RedundancyConnectorState.Unknown;
                IsActive = false;
                _redundancyConnector = null;
            }
        }

        /// <summary>
        /// The only place State follows a change at runtime; derived classes override it to publish
        /// the change after calling this base version.
        /// </summary>
        protected virtual void RedundancyConnector_ConnectionStateChanged(RedundantConnectionStateChangedEventArgs e)
        {
            if (_isValid)
            {
                this.State = e.State;
            }
        }

        internal virtual IServerConnectorControlProxy FindFirstAvailable()
        {
            return _isValid ? RedundancyConnectorHelper.FindFirstAvailableServerConnector(ServerConnectors.Values, IsActive) : null;
        }

        private void serverConnector_ConnectionStateChanged(object sender, EventArgs args)
        {
            if (!_isValid) // Could arrive after proxy has been released
            {
                return;
            }

            RedundancyConnectorState newState = CalculateNewState();
            if (newState != this.State)
            {
                var firstAvailable = FindFirstAvailable();
                // The event carries the name of the first available server, or an empty string
                // when none is available.
                RedundantConnectionStateChangedEventArgs e = new RedundantConnectionStateChangedEventArgs(this, newState, firstAvailable == null ? String.Empty : firstAvailable.Name);
                this.RedundancyConnector_ConnectionStateChanged(e);
            }

            // Only server-level args are forwarded; other EventArgs still update the cluster state
            // but raise no ConnectionStatusChanged.
            if (args is ServerConnectionStateChangedEventArgs)
            {
                if (ConnectionStatusChanged != null)
                    ConnectionStatusChanged(this, args as ServerConnectionStateChangedEventArgs);
            }
        }

        /// <summary>
        /// Counts open server connections by stepping the enum up from Unknown once per open
        /// server, which relies on the enum's declared order. With no open servers the result stays
        /// Unknown. Counting stops once it reaches Redundant, so extra open servers cannot step
        /// past that value.
        /// </summary>
        private RedundancyConnectorState CalculateNewState()
        {
            RedundancyConnectorState newState = RedundancyConnectorState.Unknown;

            foreach (var serverConnector in ServerConnectors.Values)
            {
                if (serverConnector.State == ConnectionState.Open)
                {
                    newState++;
                    if (newState == RedundancyConnectorState.Redundant)
                    {
                        break;
                    }
                }
            }

            return newState;
        }

    }

}
