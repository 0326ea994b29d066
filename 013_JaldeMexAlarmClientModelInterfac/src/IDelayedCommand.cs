/*
 * Acknowledges, disables or enables the alarms a filter picks, given a command; each returns a
 * task that completes with a CommandStatus.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IDelayedCommand
    {
        ITask<CommandStatus> Acknowledge(IAlarmFilter filter, IAlarmCommand command);
        ITask<CommandStatus> Disable(IAlarmFilter filter, IAlarmCommand command);
        ITask<CommandStatus> Enable(IAlarmFilter filter, IAlarmCommand command);
   }
}
