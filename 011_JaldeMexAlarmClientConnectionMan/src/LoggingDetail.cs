namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// The priority of the connection manager's method trace, as detailed as the other method-name messages.
    /// </summary>
    internal static class LoggingDetail
    {
        public const int Method = 30;
    }
}
