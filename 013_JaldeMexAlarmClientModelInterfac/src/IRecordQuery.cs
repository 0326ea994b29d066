using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Record lookups are keyed by cluster, so the same record number or tag can resolve
    /// differently per cluster.
    /// </summary>
    public interface IRecordQuery
    {
        /// <summary>
        /// Gets the "Nth" record in the history
        /// </summary>
        /// <param name="cluster">The user defined cluster on the client side machine. 
        /// It ensures the identification of this request is unique for the client.</param>
        /// <param name="queryID"> If query of operation failed in client side machine, this cluster and queryID 
        /// values will be used by server to reset the session to the clean state before start of this failed query operation.</param>
        ITask<GetNextRecordNumberArgs> GetNextRecordNumber(int currentRecord, string filterStr, string cluster, int queryID);

        /// <param name="cluster">The user defined cluster on the client side machine. 
        /// It ensures the identification of this request is unique for the client.</param>
        ITask<IAlarmRow> GetTagByRecordNumber(int rec, string cluster);

        /// <param name="cluster">The user defined cluster on the client side machine. 
        /// It ensures the identification of this request is unique for the client.</param>
        ITask<int> GetRecordNumberByTag(string tag, string cluster);
    }
}
