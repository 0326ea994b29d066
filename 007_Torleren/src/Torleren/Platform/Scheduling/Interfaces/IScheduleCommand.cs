namespace Torleren.Platform.Scheduling.Interfaces
{
    /// <summary>
    /// A command the scheduler runs for a state or on cancelling.
    /// </summary>
    public interface IScheduleCommand
    {
    }
}
