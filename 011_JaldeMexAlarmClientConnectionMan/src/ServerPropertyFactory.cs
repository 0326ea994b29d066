using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// This Creator takes a Da-Subscription or any other base properties required to build a Server Property
    /// Finally creates a server property class object according to the Server Property Type 
    /// passed to it.
    /// </summary>
    internal class ServerPropertyFactory : IServerPropertyFactory
    {
        /// <summary>
        /// Implementation of 
        /// <see cref="IServerPropertyFactory.CreateServerProperty">
        /// 'CreateServerProperty'</see>.
        /// </summary>
        /// <param name="type">
        /// Type of the Server Property class to create.
        /// </param>
        /// <param name="callbackTaskQueue">
        /// Task Queue to attach with the Callback Events of the server property.
        /// </param>
        /// <param name="subscription">subscription</param>
        /// <returns>
        /// Interface representation of the Server property.
        /// <see cref="IServerProperty">IServerProerty</see>
        /// </returns>
        public IServerProperty CreateServerProperty(ServerPropertyType type,
            ITaskQueue callbackTaskQueue, IDaSubscription subscription)
        {
            switch (type)
            {
                case ServerPropertyType.SyncStatus:
                    // The callback queue passed in becomes the queue on which the property handles
                    // data changes.
                    return new SyncStatusProperty(callbackTaskQueue, subscription);
                case ServerPropertyType.SyncProgress:
                    return new SyncProgressProperty(callbackTaskQueue, subscription);
                default:
                    // Unsupported types yield null instead of throwing; callers must check, or use
                    // a DefaultServerProperty.
                    return null;
            }
        }
    }
}
