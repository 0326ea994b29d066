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
        AddEvent
    }
}
