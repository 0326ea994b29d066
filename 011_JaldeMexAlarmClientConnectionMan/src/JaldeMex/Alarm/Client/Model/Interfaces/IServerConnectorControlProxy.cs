using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Connection.Manager;
using System.Data.Odbc;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Represents an interface to an object used to control a server connector
    /// This object should provide connection services which operate on the server connector and which are guaranteed to be thread-safe
    /// </summary>
    public interface IServerConnectorControlProxy : IServerConnectorProxy, IReleasable, ISecurityServices
    {
        IConnectionServicesEx Connection { get; }
        IDaSubscriptionProvider DaSubscriptionProvider { get; }
        ILocalizable LocalizationServices { get; }
      
        /// <summary>
        /// Binds the control proxy to the configuration, the user session and the cluster's shared
        /// tag cache.
        /// </summary>
        ITask Initialize(IAlarmModelConfiguration configuration, IUserConnectionSession session,
            IAlarmTagCache alarmTagCache);

        ITask UpdateConfiguration(IAlarmModelConfiguration configuration);       

        /// <summary>
        /// Creates another proxy on a different task queue for the same server; the flag asks for
        /// connection fault notification.
        /// </summary>
        IServerConnectorControlProxy GetProxy(ITaskQueue newProxyTaskQueue, bool reqireConnectionFaultNotify);
    }

    internal interface IServerConnectorFactory
    {
        /// <summary>
        /// Creates the connector for a named server in a cluster, together with the name of its own
        /// task queue.
        /// </summary>
        ServerConnector Create(string serverName, string clusterName, string taskQueueName);
        IServerConnectorControlProxy CreateControlProxy(ITaskQueue proxyTaskQueue, ServerConnector connector);
    }
}
