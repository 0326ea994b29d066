namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Initial means no count has been made yet; InvalidFilter means the filter was rejected.
    /// </summary>
    public enum DataCountState
    {
        Initial,
        Incomplete,
        Success,
        PartialSuccess,
        Failure,
        InvalidFilter,
        /// <summary>The count did not change.</summary>
        Unknown,

        // The other names the callers use for the same states.
        NA = Initial,
        ReceivingNotifications = Incomplete,
        Complete = Success,
        Normal = Success,
        Sync = Success,
        Failed = Failure,
        // A count that was stopped, or whose server is not reached, failed: it reports no records.
        Cancelled = Failure,
        Disconnected = Failure,
        Stopped = Cancelled,
        ServerUnavailable = Disconnected
    }
}
