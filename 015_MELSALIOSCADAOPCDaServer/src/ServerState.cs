namespace MELSALIO.SCADA.OPC.DaServer
{
    using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
    using MELSALIO.SCADA.OPC.DaServer.Interfaces;

    /// <summary>
    /// Used to store and retrieve the server state.
    /// </summary>
    internal class ServerState : IServerState
    {
        /// <summary>
        /// Set once in the constructor; this class offers no way to change it, so GetState always
        /// returns the initial state.
        /// </summary>
        private OpcServerState _state;

        public ServerState(OpcServerState initialState)
        {
            _state = initialState;
        }

        public OpcServerState GetState()
        {
            return _state;
        }
    }
}
