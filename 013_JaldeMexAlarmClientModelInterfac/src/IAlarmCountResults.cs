/*
 * Reports a record count, the highest unacknowledged priority and the count's state.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IAlarmCountResults
    {
        int RecordCount { get; }

        int UnackHighestPriority { get; }

        DataCountState CountState { get; }
    }
}
