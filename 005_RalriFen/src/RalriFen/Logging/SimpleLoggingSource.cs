namespace RalriFen.Logging
{
    using System.Collections.Generic;
    using NLog;

    /// <summary>
    /// A simple log source implementation that adds no custom log properties to events.
    /// </summary>
    /// <remarks>
    /// The instance will create an NLog logger with the specified name on construction.
    /// This allows sources with anonymous log methods to create loggers.
    /// </remarks>
    public class SimpleLoggingSource : ILoggingSource
    {
        /// <summary>
        /// The underlying NLog logger object for this source.
        /// </summary>
        private readonly Logger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleLoggingSource"/> class with the specified logger name.
        /// </summary>
        /// <param name="loggerName">The name for the NLog logger used by this log source.</param>
        public SimpleLoggingSource(string loggerName)
        {
            // The logger is fetched once and kept, so every log call through this source uses the
            // same named logger.
            this.logger = LogManager.GetLogger(loggerName);
        }

        /// <summary>
        /// Gets the NLog logger object for this log source.
        /// </summary>
        public Logger Log
        {
            get
            {
                return this.logger;
            }
        }

        /// <summary>
        /// Adds log properties to be logged with a specific log event.
        /// </summary>
        /// <remarks>This implementation adds no log properties..</remarks>
        /// <param name="properties">The properties bag for the event.</param>
        public void AddLogProperties(IDictionary<object, object> properties)
        {
        }
    }
}
