using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Exposes a category filter string and sets it asynchronously, completing with an AlarmError.
    /// </summary>
    public interface ICategoryFilterable
    {
        string CategoryFilterAsString { get; }

        ITask<AlarmError> SetCategoryFilterAsString(string filter);
    }
}
