/*
 * Creates tag browse proxies that all share the one client and the one task queue given at
 * construction; each call returns a new proxy.
 */
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using Torleren.Platform.Tasks;
using Torleren.Platform.PSI.Client;

namespace MELSALIO.SCADA.OPC.DaServer
{
    class TagBrowseFactory : ITagBrowseFactory
    {
        IClient _client;
        ITaskQueue _tagBrowseTaskQueue;

        internal TagBrowseFactory(IClient client, ITaskQueue tagBrowseTaskQueue)
        {
            this._client = client;
            this._tagBrowseTaskQueue = tagBrowseTaskQueue;
        }

        #region ITagBrowseFactory Members

        public Torleren.Platform.PSI.Client.ITagBrowse CreateTagBrowse()
        {
            return new TagBrowseProxy(_tagBrowseTaskQueue, 0, _client);
        }

        #endregion
    }
}
