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

    /// <summary>The C++ module failed to load.</summary>
    [System.Serializable]
    internal class ModuleLoadException : System.Exception
    {
        public ModuleLoadException(string message) : base(message)
        {
        }

        public ModuleLoadException(string message, System.Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A second exception was raised while the module's load failure was being handled.</summary>
    [System.Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, System.Exception innerException, System.Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public System.Exception NestedException { get; private set; }
    }
}
