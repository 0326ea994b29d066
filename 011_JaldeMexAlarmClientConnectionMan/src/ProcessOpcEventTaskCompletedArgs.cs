using System.Data;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Event argument used by OnProcessTaskCompletedReceived
    /// </summary>
    public class ProcessOpcEventTaskCompletedArgs
    {
        /// <summary>
        /// Changed rows represent alarm being added, updated or removed.
        /// </summary>
        public DataTable ChangedRows { get; private set; }
        /// <summary>
        /// Removed rows represent alarm being cleared or deleted.
        /// </summary>
        public DataTable RemovedRows { get; private set; }
        /// <summary>
        /// Constructor used to initialize event argument
        /// </summary>
        public ProcessOpcEventTaskCompletedArgs(DataTable changedRows, DataTable removedRows)
        {
            // Either table may hold no rows when only one kind of change occurred.
            ChangedRows = changedRows;
            RemovedRows = removedRows;
        }
    }
}
