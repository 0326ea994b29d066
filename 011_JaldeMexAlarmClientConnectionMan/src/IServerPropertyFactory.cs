/*
 * Builds a server property of the given type from a data subscription, with callbacks delivered on
 * the given task queue.
 */
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal interface IServerPropertyFactory
    {
        IServerProperty CreateServerProperty(ServerPropertyType type, ITaskQueue callbackTaskQueue, IDaSubscription subscription);
    }
}
