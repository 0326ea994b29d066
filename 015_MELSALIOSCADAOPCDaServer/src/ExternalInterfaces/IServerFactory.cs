/*
 * Public factory that creates servers per handle and exposes the shared diagnostics.
 */
namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public interface IServerFactory
    {
        IServerDiagnostics ServerDiagnostics { get; }
        IServer CreateOpcDaServer(uint serverHandle);
    }
}
