/*
 * Counts the records a filter picks and reports changes through CountChanged; it takes its filter
 * through Initialize or SetFilter.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IDataCount : IReleasable
    {
        ITask Initialize(IAlarmFilter filter);

        ITask SetFilter(IAlarmFilter filter);

        ITask Refresh();

        IRegisterTaskCallback<IDataCountChangedEventArgs> CountChanged { get; }
    }
}
