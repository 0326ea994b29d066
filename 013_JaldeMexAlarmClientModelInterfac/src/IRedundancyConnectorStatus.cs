using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    //Redundancy Connector is mapped to cluster
    public interface IRedundancyConnectorStatus
    {
        /// <summary>
        /// Returns the connector/cluster name.
        /// </summary>
        string Name { get; }

        /// <summary>
        ///  Gets the state of the connector/cluster instance.
        /// </summary>
        RedundancyConnectorState State { get; }

        /// <summary>
        /// True when there is at least one connection established in any of the registered nodes  to the Alarm database.
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// Returns the active node associated with the cluster instance. 
        /// Null if nothing is connected.  Call <see cref="IsActive">IsActive</see> to determine whether there is an active node.
        /// </summary>
        IServerConnectorStatus ActiveServer { get; }
    }
}
