/*
 * Carries the result of a filter commit as a settable AlarmError.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface ICommitFilterArgs
    {
        AlarmError Result { get; set; }
    }
}
