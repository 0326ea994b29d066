using System.Collections.Generic;

namespace RalriFen.Logging
{
    /// <summary>
    /// Implemented by any class that contains a logger.
    /// </summary>
    public interface ILoggingSource
    {
        /// <summary>
        /// Return the logger for this class
        /// </summary>
        NLog.Logger Log
        {
            // Exposed so shared code can log through the implementing class's own logger.
            get;
        }
        /// <summary>
        /// Add all the captured properties to the NLog logging context object.
        /// </summary>
        void AddLogProperties(IDictionary<object, object> properties);

    }
}
