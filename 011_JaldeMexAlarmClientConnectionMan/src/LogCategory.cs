namespace JaldeMex.Alarm.Client.Connection.Manager
{
    /// <summary>
    /// The priority of the event cache's progress messages, written with every other business message.
    /// </summary>
    internal static class LogCategory
    {
        public const int Business = 0;
    }
}
