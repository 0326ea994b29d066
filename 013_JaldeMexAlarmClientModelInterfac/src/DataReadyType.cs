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
        None,
        Add,
        Reset,
        Init,
        Ready,
        NotReady,
        Disabled,
        PageValid,
        KeysAndValues,
        CacheReadConnectionLost,

        // The names the data accesses, the status accumulator and the views use for the same states.
        Error = Failed,
        SOME_DATA = Partial,
        Update = Partial,
        AllData = Complete,
        Success = Complete,
        UpdatedData = Complete,
        Nothing = None,
        NO_DATA = None,
        ADD_MOVE = Add,
        Append = Add,
    };
}
