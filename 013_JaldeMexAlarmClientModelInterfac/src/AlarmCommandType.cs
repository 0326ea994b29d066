namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Kinds of alarm command, one for each IAlarmCommand method.
    /// </summary>
    public enum AlarmCommandType
    {
        Ack,
        Disable,
        Enable,
        AddComment,
        Delete,
        AddEvent,

        // The other names the callers use for the same commands.
        Acknowledge = Ack,
        Comment = AddComment,
        DeleteSummaryRecord = Delete,
        Event = AddEvent
    }
}
