using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Adds a blocking connect wait.
    /// </summary>
    public interface IConnectionServicesEx : IConnectionServices
    {
        /// <summary>
        /// Will block <paramref name="queueToBlock"/> until an attempt to connect the core has either succeeded or failed.
        /// If successful the task result has the value true, false otherwise.
        /// </summary>
        /// <param name="numRetry">The number of times a connection should be attempted.</param>
        /// <param name="queueToBlock">The queue that is to be blocked.</param>
        /// <returns>A task that represents this operation.</returns>
        ITask WaitForConnection(int numRetry, ITaskQueue queueToBlock);
    }
}
