namespace Torleren.Platform.Scheduling.Interfaces
{
    /// <summary>
    /// One record of the scheduler (a schedule entry, a category or a special day) as named fields.
    /// </summary>
    public interface IFields
    {
    }
}
