using System;
using Torleren.Platform.Tasks;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    class RedundancyConnectorFactory : IRedundancyConnectorFactory
   {
       /// <summary>
       /// The task manager.
       /// </summary>
       private ITaskManager _taskManager;
       
       /// <summary>
       /// The connector factory.
       /// </summary>
       private IServerConnectorFactory _connectorFactory;

       /// <summary>
       /// The _session.
       /// </summary> 
       private IUserConnectionSession _session;

       /// <summary>
       /// The _delayed enqueue manager.
       /// </summary>
       private DelayedEnqueueManager _delayedEnqueueManager;

       /// <summary>
       /// Initializes a new instance of the <see cref="RedundancyConnectorFactory"/> class.
       /// </summary>
       /// <param name="taskManager">The task manager.</param>
       /// <param name="session">The session.</param>
       /// <param name="delayedEnqueueManager">The delayed enqueue manager.</param>
       /// <exception cref="System.ArgumentNullException"></exception>
       public RedundancyConnectorFactory(
           ITaskManager taskManager, 
           IUserConnectionSession session ,
           DelayedEnqueueManager delayedEnqueueManager)
       {
           // Only the task manager is checked; a null session or delayed enqueue manager is stored
           // and handed on to every connector unchecked.
           if (taskManager == null)
               throw new ArgumentNullException();

           _taskManager = taskManager;
           // One server connector factory is built per instance and shared by all redundancy
           // connectors this factory creates.
           _connectorFactory = new ServerConnectorFactory(_taskManager);
           _session = session;
           _delayedEnqueueManager = delayedEnqueueManager;
       }
       
       /// <summary>
       /// Creates the specified cluster name.
       /// </summary>
       /// <param name="clusterName">Name of the cluster.</param>
       /// <returns>IRedundancyConnector.</returns>
       public virtual IRedundancyConnector Create(string clusterName)
       {
           // Every call returns a new connector; nothing is cached per cluster name, so callers
           // must keep and release the instances they get.
           return new RedundancyConnector(clusterName, _taskManager, _session, _connectorFactory, _delayedEnqueueManager);
       }

       /// <summary>
       /// Create the IRedundancyConnectorStatusProxy object.
       /// </summary>
       /// <param name="taskQueue"></param>
       /// <param name="redundancyConnector"></param>
       /// <returns></returns>
       public virtual IRedundancyConnectorStatusProxy CreateRedundancyConnectorStatusProxy(ITaskQueue taskQueue, IRedundancyConnector redundancyConnector)
       {
           // The status proxy works on the caller's queue, not on a queue owned by this factory.
           return new RedundancyConnectorStatusProxy(taskQueue, redundancyConnector);
       }
    }
}
