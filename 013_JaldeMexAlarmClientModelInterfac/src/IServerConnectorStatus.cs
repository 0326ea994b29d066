using System.Data;


namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Status of one node; IRedundancyConnectorStatus gathers these per cluster.
    /// </summary>
    public interface IServerConnectorStatus
    {
        /// <summary>
        /// Returns the Alarm database cluster instance node name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Returns the connection state of the Alarm database cluster instance node.
        /// </summary>
        ConnectionState State { get; }

        /// <summary>
        /// Determines whether node is the active node
        /// </summary>
        bool IsReady { get; }
    }
}
