/*
 * Reports the server's current OPC state.
 */
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    interface IServerState
    {
        OpcServerState GetState();
    }
}
