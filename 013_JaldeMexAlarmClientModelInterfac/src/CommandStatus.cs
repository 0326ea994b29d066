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
        RecordNotFound,
        /// <summary>Some parts of the command still pend while others have run.</summary>
        Began,
        /// <summary>Nothing was there to run the command on.</summary>
        Ignored,
        /// <summary>The server could not be reached.</summary>
        ConnectionError,
        NotSupported,
        /// <summary>The same command is already running.</summary>
        RedundantCommand,
        Unknown,
        InternalError,
        Abort,

        // The other names the callers use for the same statuses.
        Success = Succeeded,
        Completed = Succeeded,
        Fail = Failed,
        Error = Failed,
        ErrFailed = Failed,
        PartialSuccess = PartiallySucceeded,
        Begin = Began
    }
}
