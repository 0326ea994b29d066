/*
 * Public entry point that creates a browse object bound to a server handle.
 */
namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public interface IBrowseFactory
    {
        IBrowse CreateOpcDaBrowse(uint serverHandle);
    }
}
