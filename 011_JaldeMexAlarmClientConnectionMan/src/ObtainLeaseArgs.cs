/*
 * Holds a lease id and a retry flag, which default to -1 and true until a caller sets them.
 */
namespace JaldeMex.Alarm.Client.Connection.Manager
{
    public class ObtainLeaseArgs
    {
        public ObtainLeaseArgs()
        {
            LeaseId = -1;
            Retry = true;
        }

        public int LeaseId { get; set; }

        public bool Retry { get; set; }
    }
}
