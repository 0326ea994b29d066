namespace CrtImplementationDetails
{
    /// <summary>
    /// The CRT's initialization progress of one part of the module (native, per-domain, per-process).
    /// </summary>
    internal class Progress
    {
        internal enum State
        {
            NotStarted,
            Started,
            Completed
        }
    }
}
