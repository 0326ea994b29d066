/*
 * Holds default connection timing values; the maximum backoff is a long, matching
 * IAlarmServerConfiguration.MaxBackoffTime.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public class ConnectionConstants
    {
        public const int DefaultListenerInterval = 1000;
        public const int DefaultBackoffTime = 1000;
        public const long DefaultMaxBackoffTime = 5000;

        public ConnectionConstants() { }
    }
}
