/*
 * Client-side proxy that starts with handle -1 until SetTranHandle stores a real one. It starts or
 * stops its session when the Enabled flag changes, and it tracks which remote sub-sessions are
 * connected. When the session is a redundant session host, each sub-session connect or disconnect
 * becomes a task on the proxy's queue. UpdateConnectionStatus then records true or false under the
 * session's name. ServiceIsConnected reads that map using a key built from the server name
 * followed by the cluster name.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torleren.Platform.Net.Message;
using Torleren.Platform.Transport;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;


namespace Torleren.PelnoVik.PlatformTran
{
    public partial class PlatformSessionProxyClient : PlatformSessionProxy
    {
        #region Construction and Destruction
       /// <summary>
        /// Normal constructor.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="taskQueue"></param>
        public unsafe PlatformSessionProxyClient(ISession session, ITaskQueue taskQueue)
            :
                base(session, taskQueue, -1)
        {
            // The status map starts empty, so ServiceIsConnected reports false for every service
            // until a sub-session event has been processed.
            _connectedFunc      = null;
            _connectFailedFunc  = null;
            _disconnectedFunc   = null;
            _connectionStatus   = new Dictionary<string, bool>();
        }
        #endregion

        #region Delegates
        public override void Attach()
        {
            Connected += HandleConnectedEvent;
            ConnectFailed += HandleConnectFailedEvent;
            Disconnected += HandleDisconnectedEvent;

            // Sub-session events exist only on a redundant session host; for any other session the
            // status map is never filled.
            if (Session != null && Session is RedundantSessionHost)
            {
                ((RedundantSessionHost)Session).SubSessionConnected += RemoteSessionConnected;
                ((RedundantSessionHost)Session).SubSessionDisconnected += RemoteSessionDisconnected;
            }


            base.Attach();
        }

        public override void Detach()
        {
            Connected -= HandleConnectedEvent;
            ConnectFailed -= HandleConnectFailedEvent;
            Disconnected -= HandleDisconnectedEvent;

            if (Session != null && Session is RedundantSessionHost)
            {
                ((RedundantSessionHost)Session).SubSessionConnected -= RemoteSessionConnected;
                ((RedundantSessionHost)Session).SubSessionDisconnected -= RemoteSessionDisconnected;
            }

            base.Detach();
        }
        /// <summary>
        /// PSX TranHandle receive from KCore  sending to CnsClient
        /// </summary>
        /// <param name="hTran"></param>
        public void SetTranHandle(short hTran)
        {
            // Replaces the -1 handle that the constructor passed to the base class.
            _hTran = hTran;
        }
        #endregion

        #region Enable
        private bool _enabled;

        /// <summary>
        /// Gets and sets the client connection Enabled flag.
        /// </summary>
        /// <returns>1 if the client session will 
        /// connect automatically; otherwise 0.</returns>
        public bool Enabled
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get { return _enabled; }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Setting the same value again does nothing, so Start or Stop is enqueued only on
                // a real change; setting true twice enqueues one Start.
                if (value != _enabled)
                {
                    _enabled = value;

                    if (_enabled)
                    {
                        // Start and Stop are only enqueued here, so the session changes state
                        // later, when its task queue runs them.
                        Session.Start().Enqueue();
                    }
                    else
                        Session.Stop().Enqueue();
                }
            }
        }

        #endregion

        #region status
        private readonly Dictionary<string, bool> _connectionStatus;

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ServiceIsConnected(sbyte* cluster, sbyte* server)
        {

            bool retVal;
            string key = null;

            // Both pointers must be null-terminated strings. The key is the server name followed
            // by the cluster name with no separator, so server "A" with cluster "B" looks up "AB",
            // which must match a sub-session name exactly.
            key = new string(server) + new string(cluster);

            bool outVal;

            // An unknown key reports false, the same as a disconnected sub-session.
            if (_connectionStatus.TryGetValue(key, out outVal))
            {
                retVal = outVal;
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }

        void RemoteSessionConnected(ISession session)
        {
            Task<bool, string> task;

            // The map is written only from tasks on this proxy's queue, which carry the new state
            // and the session name.
            task = new Task<bool,string>(true, session.Name, TaskQueue, UpdateConnectionStatus);
            task.Enqueue();
        }

        void RemoteSessionDisconnected(ISession session)
        {
            Task<bool, string> task;

            task = new Task<bool, string>(false, session.Name, TaskQueue, UpdateConnectionStatus);
            task.Enqueue();
        }

        void UpdateConnectionStatus(Task<bool, string> updateStatusTask)
        {
            // The indexer adds or overwrites, so repeated events for one name leave only the
            // latest state.
            _connectionStatus[updateStatusTask.Prop2] = updateStatusTask.Prop1;
        }

        #endregion
    }
}
