/*
 * Read-only settings of one server in a cluster, with the same values that
 * IAlarmClusterConfiguration.AddServer takes.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public interface IAlarmServerConfiguration
    {
        string ServerName { get; }

        int Priority { get; }

        int ListenerInterval { get; }

        int BackoffTime { get; }

        long MaxBackoffTime { get; }

        bool SubscribeOnOpcConnect { get; }
    }
}
