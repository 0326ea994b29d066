namespace RalriFen.Client
{
    /// <summary>
    /// Indicates the current state of an alarm condition.
    /// </summary>
    public enum AlarmState
    {
        /// <summary>
        /// Indicates the alarm state is inactive.
        /// </summary>
        Inactive,

        /// <summary>
        /// Indicates the alarm state is disabled.
        /// </summary>
        Disabled,

        /// <summary>
        /// Indicates the alarm state is acknowledged and uncleared.
        /// </summary>
        AcceptedUncleared,

        /// <summary>
        /// Indicates the alarm state is unacknowledged and cleared.
        /// </summary>
        UnacceptedCleared,

        /// <summary>
        /// Indicates the alarm state is unacknowledged and uncleared.
        /// </summary>
        UnacceptedUncleared,
    }
}
