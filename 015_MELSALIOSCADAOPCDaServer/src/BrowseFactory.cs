using System;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using Torleren.Platform.PSI.Client.Interfaces;
using Torleren.Platform.PSI.Client;

namespace MELSALIO.SCADA.OPC.DaServer
{
	/// <summary>
	/// Creates one independent browse session per call, each with its own task queue and its own
	/// protocol proxies.
	/// </summary>
	public class BrowseFactory : IBrowseFactory
	{
		private IClient _client;
		private ITaskManager _taskManager;
		private IServerConfiguration _serverConfiguration;
		private long _browseObjectIndex;

		internal BrowseFactory(IClient client, ITaskManager taskManager, IServerConfiguration serverConfiguration)
		{
			_client = client;
			_taskManager = taskManager;
			_serverConfiguration = serverConfiguration;
		}

		public IBrowse CreateOpcDaBrowse(UInt32 serverHandle)
		{
			// The counter makes queue names unique even when the same server handle creates
			// several browse objects; for handle 255 and the third call the name is
			// "OpcDaBrowse_0xFF_3". The increment is not synchronized.
			_browseObjectIndex++;
			string uniqueId = string.Format("OpcDaBrowse_0x{0:X}_{1}", serverHandle, _browseObjectIndex);
			var opcBrowseTaskQueue = _taskManager.CreateQueue(uniqueId);
			// The hierarchy is read once per session, so a later configuration change does not
			// affect a session already created.
			var browseHierarchy = _serverConfiguration.BrowseHierarchy;
			// The tag browse factory, client proxy and browse proxies all share the session's
			// queue, so their work is serialized on it.
			IBrowseFactoryInternal browseFactory = new BrowseFactoryInternal(opcBrowseTaskQueue, _serverConfiguration, new TagBrowseFactory(_client, opcBrowseTaskQueue), new ClientProxy(_client, opcBrowseTaskQueue));
			var browseManager = new BrowseManager(opcBrowseTaskQueue, browseHierarchy, browseFactory);
			return new BrowseAdapter(browseManager);
		}

		/// <summary>
		/// Creates the OPC DA browse factory
		/// </summary>
		/// <param name="client">the containing client object. This is required internally for connection management and browsing PSIP tags</param>
		/// <param name="taskManager">the task manager object to allow the creation of task queues to run methods through the server thread</param>
		/// <param name="browseConfiguration">the server configuration. This is required to determine the namespace configuration</param>
		/// <returns>an IBrowseFactory instance used to create browse objects for OPC DA</returns>
		public static IBrowseFactory CreateOpcDaBrowseFactory(IClient client, ITaskManager taskManager, IServerConfiguration browseConfiguration)
		{
			return new BrowseFactory(client, taskManager, browseConfiguration);
		}
	}
}
