/*
 * Adds a change event, an Initialize task and a per-cluster redundancy status lookup to a
 * releasable connection status.
 */
using System;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IConnectionStatusProxy : IConnectionStatus, IReleasable
    {
        event EventHandler ConnectionStatusChanged;		

        ITask Initialize();

        IRedundancyConnectorStatus FindRedundancyConnectorStatus(string clusterName);
    }
}
