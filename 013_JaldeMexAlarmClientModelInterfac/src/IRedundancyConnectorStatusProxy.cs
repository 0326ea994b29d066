using System;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// A status view that also owns resources; call Release when done.
    /// </summary>
    public interface IRedundancyConnectorStatusProxy : IRedundancyConnectorStatus, IReleasable
    {
        /// <summary>
        /// Raised when connection status changes; handlers should read State and ActiveServer
        /// again.
        /// </summary>
        event EventHandler ConnectionStatusChanged;

        /// <summary>
        /// Attempts to establish connection to the server cluster.  A call to this method will block until
        /// the call responds with connection status.
        /// </summary>
        /// <returns>An awaitable ITask .</returns>
        ITask Initialize();

        /// <summary>
        /// Looks up one node of this cluster by its server name.
        /// </summary>
        IServerConnectorStatus FindServerConnectorStatus(string serverName);
    }
}
