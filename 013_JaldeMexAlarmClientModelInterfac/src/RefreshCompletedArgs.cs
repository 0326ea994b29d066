/*
 * Reports the result of a view refresh; the sender and the bool result are set once in the
 * constructor.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public class RefreshCompletedArgs
    {
        public RefreshCompletedArgs(object sender, bool result)
        {
            Sender = sender;
            Result = result;
        }

        public object Sender { get; private set; }

        public bool Result { get; private set; }
    }
}
