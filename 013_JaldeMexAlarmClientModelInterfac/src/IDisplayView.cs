/*
 * An alarm view that also holds a settable row offset and row count.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IDisplayView : IAlarmView
    {
        int RowOffset { get; set; }

        int RowCount { get; set; }
    }
}
