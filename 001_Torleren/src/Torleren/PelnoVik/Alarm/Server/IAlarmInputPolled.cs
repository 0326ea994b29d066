/*
 * Inputs registered through IAlarmEngine.AddPolledInput expose a single Refresh call.
 */
namespace Torleren.PelnoVik.Alarm.Server
{
    public interface IAlarmInputPolled
    {
        void Refresh();
    }
}
