/*
 * Exposes an area filter string and sets it asynchronously, completing with an AlarmError.
 */
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IAreaFilterable
    {
        string AreaFilterAsString { get; }

        ITask<AlarmError> SetAreaFilterAsString(string filter);
    }
}
