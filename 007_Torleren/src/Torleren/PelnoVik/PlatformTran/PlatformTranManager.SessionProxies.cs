using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

namespace Torleren.PelnoVik.PlatformTran
{
    public unsafe partial class PlatformTranManager
    {
        /// <summary>
        /// The native functions each session proxy tells, with its tran handle, that its
        /// session's outgoing messages have reached the high water mark or fallen back to the low.
        /// </summary>
        private readonly delegate* unmanaged[Cdecl]<short, void> _highWaterMarkFn;
        private readonly delegate* unmanaged[Cdecl]<short, void> _lowWaterMarkFn;

        /// <summary>
        /// Makes the manager of the sessions the server accepts: each gets a session proxy on
        /// <paramref name="taskQueue"/>, kept open while its session is connected.
        /// </summary>
        public PlatformTranManager(IServer server, ITaskQueue taskQueue, Type userType, short hCluster, void* serviceInst, delegate* unmanaged[Cdecl]<short, void> highWaterMarkFn, delegate* unmanaged[Cdecl]<short, void> lowWaterMarkFn)
        {
            _sessionProxies = new List<PlatformSessionProxyServer>();
            _server = server;
            _taskQueue = taskQueue;
            _userType = userType;
            _hCluster = hCluster;
            _serviceInst = serviceInst;
            _highWaterMarkFn = highWaterMarkFn;
            _lowWaterMarkFn = lowWaterMarkFn;
            _server.SessionAdded += HandleSessionAddedEvent;
        }

        /// <summary>
        /// Adds a connected proxy to the open set and gives it the handle by which native code
        /// reaches it.
        /// </summary>
        private void OpenSessionProxy(PlatformSessionProxyServer psx)
        {
            psx.SessionInst = GCHandle.Alloc(psx);
            _sessionProxies.Add(psx);
        }

        /// <summary>
        /// Takes the proxy out of the open set, detaches it from its session, frees its handle and
        /// stops its session. A proxy that was never opened is closed the same way.
        /// </summary>
        private void CloseSessionProxy(PlatformSessionProxyServer psx)
        {
            RemoveSessionProxy(psx);
            psx.Detach();

            GCHandle sessionInst = psx.SessionInst;
            if (sessionInst.IsAllocated)
            {
                sessionInst.Free();
                psx.SessionInst = default(GCHandle);
            }

            psx.Session.Stop().Enqueue();
        }

        internal void RemoveSessionProxy(PlatformSessionProxyServer psx)
        {
            _sessionProxies.Remove(psx);
        }
    }
}
