namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Field that commands use to group alarms.
    /// </summary>
    public enum AlarmCommandContext
    {
        Category,
        Priority
    }
}
