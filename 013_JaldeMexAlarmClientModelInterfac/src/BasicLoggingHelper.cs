namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// The priorities of the client's detailed log messages.
    /// </summary>
    public static class BasicLoggingHelper
    {
        public enum LoggingCategory
        {
            /// <summary>The alarm summary's record counts, as detailed as the model's verbose messages.</summary>
            ClientModelAlarmSummary = 30
        }
    }
}
