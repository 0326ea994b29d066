using System.Linq;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Class to request for data from the AlarmServer.
    /// </summary>
    public interface ISubscription : IReleasable
    {
        /// <summary>
        /// Callbacks get DataReady, Refreshing, RefreshCompleted and DataOffline notifications.
        /// </summary>
        IRegisterTaskCallback<SubscriptionEventArgs> SubscriptionChanged { get; }

        /// <summary>
        /// Replaces the filter of the subscription; a non-success AlarmError means the filter was
        /// not applied.
        /// </summary>
        ITask<AlarmError> SetFilter(IAlarmFilter filter);

        /// <summary>
        /// Each registered subscription tasks are actually queued at the AlarmConnectionService object.  Upon receiving Refresh()
        /// calls, client may craft systematic lookups to database which may require multiple transcations.  However,
        /// the Subscription's TaskQueue must first relay that server is busy calculating, and wait until all pending registered task are completed before
        /// return Task isComplete value.
        /// </summary>
        ITask Refresh();
    }
}
