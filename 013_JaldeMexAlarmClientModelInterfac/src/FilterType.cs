namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Unknown is -1 and SOE is 0.
    /// </summary>
    public enum FilterType
    {
        Unknown = -1,
        SOE,
        ActiveAlarm,
        ConfigAlarm,
        CAE,
        DisabledAlarm,
        Unacknowledged,
        Acknowledged,
        On,
        Off,
        Configuration
    }
}
