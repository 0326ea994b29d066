namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Pending means the result is not yet known.
    /// </summary>
    public enum CommandStatus
    {
        Succeeded,
        Failed,
        Pending,
        PartiallySucceeded,
        RecordNotFound
    }
}
