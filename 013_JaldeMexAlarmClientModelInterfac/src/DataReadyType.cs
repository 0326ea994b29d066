namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Failed is 0, so default(DataReadyType) reads as Failed.
    /// </summary>
    public enum DataReadyType
    {
        Failed,
        Partial,
        Complete,
        NoPrivilege,
    };
}
