/*
 * Reports a view's readiness with the sender and a DataReadyType status, both set once in the
 * constructor.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public class ViewReadyEventArgs
    {
        public ViewReadyEventArgs(object sender, DataReadyType status)
        {
            Sender = sender;
            Status = status;
        }

        public object Sender { get; private set; }

        public DataReadyType Status { get; private set; }
    }
}
