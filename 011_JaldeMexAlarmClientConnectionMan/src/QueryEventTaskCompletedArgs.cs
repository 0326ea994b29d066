using System.Data;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// Event Argument used by OnProcessQueryTaskCompleted event
    /// </summary>
    public class QueryEventTaskCompletedArgs
    {
        /// <summary>
        /// Datatable result from the query
        /// </summary>
        public DataTable QueryResult { get; private set; }
        /// <summary>
        /// DA query id used to specify which query is completed
        /// </summary>
        public ulong QueryId { get; private set; }
        /// <summary>
        /// Constructor used to initialize event argument
        /// </summary>
        public QueryEventTaskCompletedArgs(DataTable queryResult, ulong queryId)
        {
            // QueryId lets the receiver match a result to the query that produced it when several
            // are outstanding.
            QueryResult = queryResult;
            QueryId = queryId;
        }
    }
}
