namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// NoError is 0; failures are the other values, with UnspecifiedError at -1.
    /// </summary>
    public enum AlarmError
    {
        UnspecifiedError = -1,
        NoError,
        InvalidField,
        InvalidFilter,
        InvalidSortOrder,
        SystemNotInitialised
    }
}
