/*
 * Receives a committed row filter and reports the outcome asynchronously as an AlarmError.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IRowFilterBuilderTarget
    {
        ITask<AlarmError> CommitRowFilter(IRowFilterCommitArgs args);
    }
}
