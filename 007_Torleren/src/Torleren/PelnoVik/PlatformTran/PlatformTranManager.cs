/*
 * Runs the server side. Startup returns a task that, once enqueued, starts the server listening.
 * Each session the server adds gets a new server proxy: the proxy is attached, opened when it
 * connects, and unhooked and closed when it disconnects. Shutdown returns a task that stops
 * accepting new sessions and stops listening. Once listening has stopped, it closes every
 * remaining proxy and then completes manually. _shutdownTask holds the pending shutdown task
 * between these steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security;
using Torleren.Platform.Net.Message;
using Torleren.Platform.Transport;
using Torleren.Platform.Tasks;
using Torleren.Platform.Data;
using Torleren.Platform.Instrumentation.PerformanceCounters;
using Torleren.Platform.PluginFramework;
using Torleren.Platform.Logging;

namespace Torleren.PelnoVik.PlatformTran
{
    public partial class PlatformTranManager
    {
        #region Construction and Destruction
        #region PlatformTranManager Start-Up
        private void Startup(Task task)
        {
            // StartListening must return a BaseTask, because the as-cast gives null for anything
            // else.
            BaseTask startListeningTask = _server.StartListening() as BaseTask;
            startListeningTask.Enqueue();
        }

        public ITask Startup()
        {
            // Nothing runs until the caller enqueues the returned task.
            ITask result = new Task(_taskQueue, Startup);
            return result;
        }
        #endregion
        #region PlatformTranManager shutdown
        private void Shutdown(Task task)
        {
            BaseTask stopListeningTask = null;

            // Unsubscribing first stops new proxies from being created while shutdown is in
            // progress.
            _server.SessionAdded -= HandleSessionAddedEvent;

            // We need to wait until all session proxies have been stopped. Once they are 
            // stopped, we can complete the shutdown task.
            ((BaseManualCompletionTask)task).CompleteManually = true;
            _shutdownTask = task;

            stopListeningTask = _server.StopListening() as BaseTask;
            // Proxies are closed only after listening has stopped, through this completion
            // callback on the manager's queue.
            stopListeningTask.Completed.Register(_taskQueue, ShutdownSessionProxies);

            stopListeningTask.Enqueue();
        }

        public ITask Shutdown()
        {
            ITask result = new Task(_taskQueue, Shutdown);
            return result;
        }

        private void ShutdownSessionProxies(ITask task)
        {
            // Runs from the end so the indices stay valid as closing removes proxies; the assert
            // below expects the list to be empty afterwards.
            for (int index = _sessionProxies.Count - 1; index >= 0; index--)
            {
                CloseSessionProxy( _sessionProxies[index] );
            }

            // Ends the manually completed shutdown task, then clears the field so a later shutdown
            // can store its own task.
            _shutdownTask.Complete();
            _shutdownTask = null;
            Debug.Assert(_sessionProxies.Count == 0, _sessionProxies.Count + " session proxies have not been released.");
        }
        #endregion
        #endregion

        #region Session Proxy Management
        private IList<PlatformSessionProxyServer> _sessionProxies;
        internal readonly short _hCluster;
        internal readonly unsafe void* _serviceInst;
        private Task _shutdownTask;
        internal readonly IServer _server;
        internal readonly ITaskQueue _taskQueue;
        internal readonly Type _userType;
        
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private unsafe void HandleSessionAddedEvent(ISession sender)
        {
            PlatformSessionProxyServer psx = null;

            // Each new session gets its own proxy, which shares the manager's user type and
            // water-mark callbacks.
            psx = new PlatformSessionProxyServer(sender, this, _userType, _highWaterMarkFn, _lowWaterMarkFn);
            psx.Connected += HandleSessionProxyConnectedEvent;
            psx.Disconnected += HandleSessionProxyDisconnectedEvent;
            // Attach comes after Connected and Disconnected are hooked, so the manager sees the
            // proxy's connection events.
            psx.Attach();
        }

        private void HandleSessionProxyConnectedEvent(SessionProxy sessionProxy)
        {
            PlatformSessionProxyServer psx = null;

            psx = (PlatformSessionProxyServer)sessionProxy;
            OpenSessionProxy( psx );
        }

        private void HandleSessionProxyDisconnectedEvent(SessionProxy sessionProxy)
        {
            PlatformSessionProxyServer psx = null;

            psx = (PlatformSessionProxyServer)sessionProxy;
            // The handlers are removed before closing, so the manager reacts no further to a proxy
            // that has disconnected.
            psx.Connected -= HandleSessionProxyConnectedEvent;
            psx.Disconnected -= HandleSessionProxyDisconnectedEvent;
            CloseSessionProxy( psx );
        }
        #endregion

    }
}
