namespace Torleren.PelnoVik.Alarm.Server
{
    public interface IAlarmInputPolled
    {
        /// <summary>
        /// Called by the engine for inputs registered through AddPolledInput.
        /// </summary>
        void Refresh();
    }
}
