/*
 * Carries one change of an alarm count: the source, the new and previous counts, the highest
 * unacknowledged priority and a state. Its properties are set only in the constructor, so a
 * handler cannot alter them.
 */
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    class DataCountChangedEventArgs : IDataCountChangedEventArgs
    {
        public IDataCount Sender { get; private set; }

        public int NewCount { get; private set; }

        public int OldCount { get; private set; }

        public int UnackHighestPriority { get; private set; }

        public DataCountState State { get; private set; }

        public DataCountChangedEventArgs(IDataCount sender, int newCount, int oldCount, int unackHighestPriority, 
            DataCountState state)
        {
            Sender = sender;
            NewCount = newCount;
            OldCount = oldCount;
            UnackHighestPriority = unackHighestPriority;
            State = state;
        }
    }
}
