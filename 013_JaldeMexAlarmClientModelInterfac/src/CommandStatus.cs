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
        NotSupported,
        /// <summary>The same command is already running.</summary>
        RedundantCommand,

        // The other names the callers use for the same statuses.
        Success = Succeeded,
        Completed = Succeeded,
        Fail = Failed,
        Error = Failed,
        ErrFailed = Failed,
        // A command that did not run: the server could not be reached, the command's objects were
        // gone, or the adaptor could not queue it.
        ConnectionError = Failed,
        Unknown = Failed,
        InternalError = Failed,
        Abort = Failed,
        PartialSuccess = PartiallySucceeded,
        Begin = Began
    }
}
