/*
 * Builds server connectors and the control proxies that wrap them. Each connector gets its own
 * task queue, created by the task manager under the given queue name. The proxy runs on a queue
 * the caller supplies.
 */
using System;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
	internal class ServerConnectorFactory : IServerConnectorFactory
	{
		ITaskManager _taskManager;

		public ServerConnectorFactory(ITaskManager taskManager)
		{
			// A null task manager fails at construction rather than on the first Create call.
			if (taskManager == null)
			{
				throw new ArgumentNullException();
			}
			_taskManager = taskManager;
		}

		public virtual ServerConnector Create(string serverName, string clusterName, string taskQueueName)
		{
			return new ServerConnector(serverName, clusterName, _taskManager.CreateQueue(taskQueueName));
		}

		public virtual IServerConnectorControlProxy CreateControlProxy(ITaskQueue proxyTaskQueue, ServerConnector connector)
		{
			if (connector == null)
			{
				// Only the connector is checked; proxyTaskQueue is passed on as given.
				throw new ArgumentNullException();
			}
			return new ServerConnectorControlProxy(proxyTaskQueue, connector);
		}

	}
}
