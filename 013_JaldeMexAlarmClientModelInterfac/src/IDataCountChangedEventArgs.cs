/*
 * Reports a count change with the old and new counts, the highest unacknowledged priority and the
 * state.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IDataCountChangedEventArgs
    {
        IDataCount Sender { get; }
        int NewCount { get; }
        int OldCount { get; }
        int UnackHighestPriority { get; }
        DataCountState State { get; }
    }
}
