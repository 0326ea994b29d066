using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// An instance that indicates the total count (alarms and events) in a single cluster specified in the request.
    /// Counting the repository will begin when the subscrition is registered and will be counting continuously until the subscription is released.
    /// </summary>
    public interface ISingleClusterDataCount : IDataCount, IReleasable
    {
        /// <summary>
        /// Cluster name is the internal instance name used by the Alarm Server and Client.
        /// <see cref="SubscriptionEventNotifyType">DataOffline</see>
        /// </summary>
        string ClusterName { get; }
    }
}
