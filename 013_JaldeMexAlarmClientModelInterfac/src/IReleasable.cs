using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// A signal interface used to clean up allocated memory.
    /// </summary>
    public interface IReleasable
    {
        /// <summary>
        /// Release/clean up all allocated memories.
        /// </summary>
        /// <returns>An awaitable ITask.</returns>
        ITask Release();
    }
}
