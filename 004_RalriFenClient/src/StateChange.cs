namespace RalriFen.Client
{
    using System;

    /// <summary>
    /// Represents the event arguments passed with a <see cref="Connection.StateChanged"/> event.
    /// </summary>
    public sealed class StateChangeEventArgs : EventArgs
    {
        /// <summary>
        /// Immutable: the details are fixed when the arguments are created and are only exposed,
        /// never replaced.
        /// </summary>
        private readonly ServerStateDetails details;

        /// <summary>
        /// Only this assembly can create these arguments, so handlers always receive the details
        /// exactly as they were passed in here.
        /// </summary>
        internal StateChangeEventArgs(ServerStateDetails details)
        {
            this.details = details;
        }

        /// <summary>
        /// Gets the <see cref="ServerStateDetails"/> for the event.
        /// </summary>
        public ServerStateDetails StateDetails
        {
            get
            {
                return this.details;
            }
        }
    }

    /// <summary>
    /// Indicates the server state.
    /// </summary>
    public enum ServerState
    {
        /// <summary>
        /// No server/message state. Identifies that the message is a result of a
        /// request for current data.
        /// </summary>
        None = 0,

        /// <summary>
        /// The server is starting.
        /// </summary>
        Starting = 1,

        /// <summary>
        /// The server’s state machine is set to the ConfigurationError state. Database access is available but
        /// alarms and control are disabled. This allows correction of the configuration error that caused the
        /// server to start in this mode.
        /// </summary>
        ConfigurationError = 2,

        /// <summary>
        /// The server is operating in its normal state and all server functions are available.
        /// </summary>
        Main = 3,

        /// <summary>
        /// The server is in the Synchronizing state, which only applies to standby servers. The server will enter
        /// this state after it is started. In this state the server modifies its runtime databases to be consistent
        /// with those of the main server, and displays notes about the changes made. The server remains in this
        /// state until it is instructed by a main server to become a standby.
        /// </summary>
        Synchronizing = 4,

        /// <summary>
        /// The server is in standby mode. It maintains a copy of the main server’s runtime databases but does not
        /// participate in any alarm processing or control operations.
        /// </summary>
        Standby = 5,

        /// <summary>
        /// The server is stopping.
        /// </summary>
        Shutdown = 6,

        /// <summary>
        /// The server is initializing. This state occurs after the server has initialized and prepares to load
        /// configuration files.
        /// </summary>
        Initializing = 7,

        /// <summary>
        /// The server is loading the configuration.
        /// </summary>
        Loading = 8,

        /// <summary>
        /// The server is synchronizing historic configuration.
        /// </summary>
        SynchronizingHistoric = 9,
    }
}
