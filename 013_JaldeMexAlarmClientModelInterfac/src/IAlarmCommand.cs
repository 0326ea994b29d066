/*
 * Describes one alarm command: its type, the filter it applies to and its arguments. Each method
 * returns a task that completes with a CommandStatus.
 */
using System;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IAlarmCommand
    {
        AlarmCommandType TypeofCommand { get; }

        IAlarmFilter Filter { get; }

        string RecordId { get; }

        long SummaryId { get; }

        string Comment { get; }

        DateTimeOffset Time { get; }

        string Message { get; }

        string Tag { get; }

        ITask<CommandStatus> Acknowledge(IAlarmFilter filter);

        ITask<CommandStatus> Disable(IAlarmFilter filter);

        ITask<CommandStatus> Enable(IAlarmFilter filter);

        ITask<CommandStatus> AddComment(IAlarmFilter filter, string recordId, string comment);

        /// <summary>
        /// The summary ID is a long here, while IAlarmRow.SummaryId is an int.
        /// </summary>
        ITask<CommandStatus> Delete(IAlarmFilter filter, long summaryId);

        ITask<CommandStatus> AddEvent(IAlarmFilter filter, DateTimeOffset time, string message, string tag);
    }
}
