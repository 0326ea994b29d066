/*
 * A releasable view over a filter's alarm rows for a session. It has a state, rows reachable by
 * index or range, a refresh that completes with RefreshCompletedArgs, and a ViewReady callback
 * that carries ViewReadyEventArgs.
 */
using System.Collections;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    // Interface to be implemented by the views
    public interface IAlarmView : IReleasable
    {
        IUserConnectionSession Session {get; set;}

        AlarmViewState State { get; }

        IAlarmFilter Filter { get; set; }

        IList Rows { get; }

        AlarmViewType ViewType { get; }

        IAlarmRow this[int index] { get;  }

        ITask<RefreshCompletedArgs> Refresh();

        IAlarmRow GetAlarmFieldsFromRow(object row);

        int GetAvailableRecords(out bool ready);

        IEnumerable PickRows(int start, int count);

        IRegisterTaskCallback<ViewReadyEventArgs> ViewReady { get; }
    }
}
