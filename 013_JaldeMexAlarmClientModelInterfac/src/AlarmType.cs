namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Stored as a short; values 4, 5 and 7 are not defined.
    /// </summary>
    public enum AlarmType : short
    {
        None = -1,
        Digital = 0,
        Analog = 1,
        Advanced = 2,
        MultiStateDigital = 3,
        Timestamped = 6,
        TimestampedDigital = 8,
        TimestampedAnalog = 9,

        // The analog alarms, whose states are the limit and deviation states.
        Limit = Analog,
        Deviation = Analog,
    }
}
