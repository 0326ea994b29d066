namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Values start at 1, so 0 is not a valid credential type.
    /// </summary>
    public enum DBCredentialType
    {
        PlainText = 1,
        DynamicHashed = 2
    }
}
