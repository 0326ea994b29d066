/*
 * A releasable queue that reads alarm rows one at a time for a filter and a session.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IEventQueue : IReleasable
    {
        IAlarmFilter Filter { get; set; }

        IUserConnectionSession Session { get; set; }

        IAlarmRow Read();
    }
}
