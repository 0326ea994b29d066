/*
 * Tracks the redundancy connectors of one user session and republishes their server connection
 * changes through a single event. Initialize and Release each wrap a private iterator in an
 * IterativeTask on TaskQueue. Lookups return null while the _isValid flag is false, so Initialize
 * must finish first. Release undoes Initialize: it unhooks and releases each connector proxy, then
 * drops the map and the session.
 */
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;
using System;
using System.Collections.Generic;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    public class ConnectionStatusProxy : BaseReleasable, Model.Interfaces.IConnectionStatusProxy
    {
        #region Properties and Fields

        private IUserConnectionSession _session;
        protected IUserConnectionSession Session
        {
            get { return _session; }
            private set { _session = value; }
        }

        internal ITaskQueue TaskQueue { get; private set; }

        /// <summary>
        /// Keyed by connector name ignoring case, so a lookup for "plant1" finds a connector named
        /// "Plant1"; null until Initialize succeeds and again after Release.
        /// </summary>
        private IDictionary<string, IRedundancyConnectorStatusProxy> _redundancyConnectors;

        #endregion

        #region Events

        public event EventHandler ConnectionStatusChanged;

        #endregion

        #region Constructor

        internal ConnectionStatusProxy(ITaskQueue taskQueue, IUserConnectionSession session)
            : base(false)
        {
            TaskQueue = taskQueue;
            Session = session;
        }

        #endregion

        #region IReleasable members

        public override ITask Release()
        {
            // Passes the private Release(IterativeTask) iterator as the task body.
            return new IterativeTask(TaskQueue, Release);
        }

        #endregion

        #region Methods

        public virtual ITask Initialize()
        {
            return new IterativeTask(TaskQueue, Initialize);
        }

        public IRedundancyConnectorStatus FindRedundancyConnectorStatus(string clusterName)
        {
            // Gives null before initialization, after release, and when no connector has that
            // name.
            if (!_isValid)
            {
                return null;
            }
            IRedundancyConnectorStatusProxy redundancyConnectorStatus = null;
            _redundancyConnectors.TryGetValue(clusterName, out redundancyConnectorStatus);
            return redundancyConnectorStatus;
        }

        #endregion

        #region Private Methods

        private IEnumerator<ITask> Initialize(IterativeTask task)
        {
            if (!_isValid)
            {
                // A null task or a null result leaves _isValid false, so a later Initialize call
                // repeats the whole creation; once valid, further calls do nothing.
                var createRedundancyConnectorStatusProxiesTask = Session.CreateRedundancyConnectorStatusProxies(TaskQueue);
                if (createRedundancyConnectorStatusProxiesTask != null)
                {
                    yield return createRedundancyConnectorStatusProxiesTask;
                    var redundancyConnectors = createRedundancyConnectorStatusProxiesTask.Prop1;
                    if (redundancyConnectors != null)
                    {
                        _redundancyConnectors = new Dictionary<string, IRedundancyConnectorStatusProxy>(StringComparer.InvariantCultureIgnoreCase);
                        foreach (var rc in redundancyConnectors)
                        {
                            // Add throws if two connector names differ only by case, because of
                            // the case-insensitive comparer.
                            _redundancyConnectors.Add(rc.Name, rc);
                            rc.ConnectionStatusChanged += serverConnector_ConnectionStatusChanged;
                        }
                        _isValid = true;
                    }
                }
            }
            yield break;
        }

        private IEnumerator<ITask> Release(IterativeTask task)
        {
            if (_isValid)
            {
                // Cleared before the loop so lookups made while this iterator waits on a release
                // task return null rather than a connector being torn down.
                _isValid = false;
                foreach (var rc in _redundancyConnectors.Values)
                {
                    rc.ConnectionStatusChanged -= serverConnector_ConnectionStatusChanged;
                    var releaseTask = ((IReleasable)rc).Release();
                    if (releaseTask != null)
                    {
                        yield return releaseTask;
                    }
                }
                _redundancyConnectors.Clear();
                _redundancyConnectors = null;
                _session = null;
            }
            yield break;
        }

        private void serverConnector_ConnectionStatusChanged(object sender, EventArgs e)
        {
            // Copying the delegate to a local keeps a subscriber removed after the null check from
            // causing a null invocation.
            EventHandler handler = this.ConnectionStatusChanged;
            if (handler != null)
            {
                var redundancyConnector = sender as RedundancyConnectorStatusProxy;
                var args = e as ServerConnectionStateChangedEventArgs;
                // Other sender or argument types are dropped silently; forwarded events keep the
                // connector as sender but carry the user name, cluster, server, state and main
                // flag.
                if (redundancyConnector != null
                    && args != null
                    && args.Sender is ServerConnectorProxy)
                {
                    var sender2 = args.Sender as ServerConnectorProxy;
                    var newArgs = new ConnectionStatusChangedEventArgs(_session.UserCredential.UserName, redundancyConnector.Name,
                        sender2.Name, args.State, args.IsMain);
                    handler(sender, newArgs);
                }
            }
        }

        #endregion
    }
}
