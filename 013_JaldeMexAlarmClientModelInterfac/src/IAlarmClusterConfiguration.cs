/*
 * Describes one named cluster: its server list, an active flag, and ways to add and find servers
 * by name.
 */
using System.Collections.ObjectModel;
using Torleren.Platform.Tasks;


namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IAlarmClusterConfiguration
    {
        string ClusterName { get; }

        ReadOnlyCollection<IAlarmServerConfiguration> Servers { get; }

        bool IsActive { get; set; }

        /// <summary>
        /// Takes the same timing values that IAlarmServerConfiguration exposes, and returns a bool.
        /// </summary>
        bool AddServer(string serverName, int priority,
                int listenerInterval, int backoffTime, long maxBackoffTime, bool subscribeOnOpcConnect);

        IAlarmServerConfiguration FindServer(string serverName);
    }
}
