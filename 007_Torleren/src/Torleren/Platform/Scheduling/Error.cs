namespace Torleren.Platform.Scheduling
{
    /// <summary>
    /// The outcome of a scheduler operation.
    /// </summary>
    public enum Error
    {
        Success = 0,
        Failed,
        DuplicateResource,
        FileWrite,
        StateEntryCommand,
        ResourceNotFound,
        ReferencedResource,
        StateContCommand,
        DuplicateState,
        PreStateNotFound,
        PreStateRef,
        StateNotFound,
        ReferencedState,
        IllegalState,
        IllegalPreState,
        Async,
        ResourceDefaultStateNotFound
    }

    /// <summary>
    /// A line the scheduler wants written to the log.
    /// </summary>
    public delegate void LogMessageEventHandler(string message);
}
