using Torleren.Platform.Transport;

namespace Torleren.PelnoVik.PlatformTran
{
    public unsafe partial class PlatformSessionProxyClient
    {
        /// <summary>
        /// The native functions told, with the tran handle, that the client session has connected,
        /// has failed to connect, or has disconnected; each may be unset.
        /// </summary>
        private delegate* unmanaged[Cdecl]<short, void> _connectedFunc;
        private delegate* unmanaged[Cdecl]<short, void> _connectFailedFunc;
        private delegate* unmanaged[Cdecl]<short, void> _disconnectedFunc;

        private void HandleConnectedEvent(SessionProxy sessionProxy)
        {
            if (_connectedFunc != null)
                _connectedFunc(_hTran);
        }

        private void HandleConnectFailedEvent(SessionProxy sessionProxy)
        {
            if (_connectFailedFunc != null)
                _connectFailedFunc(_hTran);
        }

        private void HandleDisconnectedEvent(SessionProxy sessionProxy)
        {
            if (_disconnectedFunc != null)
                _disconnectedFunc(_hTran);
        }
    }
}
