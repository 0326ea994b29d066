/*
 * Runs alarm and archive commands, connects and disconnects, and creates data accesses and
 * subscriptions for a filter.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IConnectionServices
    {
        ITask<CommandStatus> ExecuteCommand(IAlarmCommand command);

        ITask<CommandStatus> ExecuteCommand(IArchiveCommand command);

        /// <summary>
        /// Leaving out the cluster name passes null.
        /// </summary>
        ITask Connect(string clusterName = null);

        ITask Disconnect(string clusterName = null);

        ITask<IDataAccess> CreateDataAccess(IAlarmFilter alarmFilter);

        ITask<ISubscription> CreateSubscription(IAlarmFilter alarmFilter);
    }
}
