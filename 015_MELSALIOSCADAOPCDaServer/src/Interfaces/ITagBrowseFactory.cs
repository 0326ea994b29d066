/*
 * Supplies new PSI tag browse objects on request.
 */
using Torleren.Platform.PSI.Client;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface ITagBrowseFactory
    {
        ITagBrowse CreateTagBrowse();
    }
}
