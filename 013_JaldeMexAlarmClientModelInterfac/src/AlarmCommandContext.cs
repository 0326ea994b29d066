namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Field that commands use to group alarms.
    /// </summary>
    public enum AlarmCommandContext
    {
        Category,
        Priority,

        // The names the adaptor uses for the same fields.
        ByCategory = Category,
        ByPriority = Priority
    }
}
