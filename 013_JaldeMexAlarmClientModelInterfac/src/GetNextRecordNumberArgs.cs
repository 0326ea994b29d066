/*
 * Pairs a record number with a query ID; both are set once in the constructor and are read-only
 * afterwards.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public class GetNextRecordNumberArgs
    {
        public GetNextRecordNumberArgs(int record, int queryID)
        {
            Record = record;
            QueryID = queryID;
        }

        public int Record { get; private set; }
        public int QueryID { get; private set; }
    }
}
