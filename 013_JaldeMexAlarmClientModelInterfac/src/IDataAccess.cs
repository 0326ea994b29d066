/*
 * Reads a filter's rows as a DataTable, whole or by offset and row count, and reports results
 * through DataReady.
 */
using System.Data;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{   
    public interface IDataAccess : IReleasable
    {
        AlarmViewState State { get; }

        int QueryRowLimit { get; }

        ITask Refresh();

        ITask SetFilter(IAlarmFilter filter);

        /// <summary>
        /// The cookie is an int, the same type as IDataReadyEventArgs.Cookie.
        /// </summary>
        ITask SetFilter(IAlarmFilter filter, int filterCookie);

        ITask<DataTable> GetTable();

        ITask<DataTable> GetPartOfTable(int offset, int rowCount);

        ITask<int> GetAvailableRecords();

        IRegisterTaskCallback<IDataReadyEventArgs> DataReady { get; }
    }
}
