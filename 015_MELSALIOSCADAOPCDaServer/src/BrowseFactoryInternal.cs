/*
 * Builds the DA 2.05 and DA 3.0 browse proxies, handing each new proxy the same task queue, tag
 * browse factory, server configuration and client proxy given to the constructor.
 */
using Torleren.Platform.PSI.Client.Interfaces;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

namespace MELSALIO.SCADA.OPC.DaServer
{
	internal class BrowseFactoryInternal : IBrowseFactoryInternal
	{
		private ITaskQueue _opcBrowseTaskQueue;
		private ITagBrowseFactory _tagBrowseFactory;
		private IServerConfiguration _serverConfiguration;
		private IClientProxy _clientProxy;

		public BrowseFactoryInternal(ITaskQueue opcBrowseTaskQueue, IServerConfiguration serverConfiguration, ITagBrowseFactory tagBrowseFactory, IClientProxy clientProxy)
		{
			_opcBrowseTaskQueue = opcBrowseTaskQueue;
			_serverConfiguration = serverConfiguration;
			_tagBrowseFactory = tagBrowseFactory;
			_clientProxy = clientProxy;
		}

		/// <summary>
		/// Returns a new proxy on every call; BrowseManager calls this once and keeps the result.
		/// </summary>
		public IDa205Browse CreateDa205Browse()
		{
			return new Da205BrowseProxy(_opcBrowseTaskQueue, _tagBrowseFactory, _serverConfiguration, _clientProxy);
		}

		public IDa300Browse CreateDa300Browse()
		{
			return new Da300BrowseProxy(_opcBrowseTaskQueue, _tagBrowseFactory, _serverConfiguration, _clientProxy);
		}
	}
}
