using System;
using System.Diagnostics;
using Torleren.Platform.Logging;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Helper class to encapsulate constraints for writing log messages.
    /// </summary>
    public class LoggingConstraint
    {
        /// <summary>
        /// The priority of a message of no particular detail category: the most important.
        /// </summary>
        public const int NoCategory = 0;

        public int Priority { get; internal set; }
        public TraceEventType Severity { get; internal set; }
        public string Category { get; internal set; }

        public LoggingConstraint(int priority, TraceEventType severity, string category)
        {
            Priority = priority;
            Severity = severity;
            // A null category is stored as empty, though Create checks the caller's original
            // value.
            Category = category ?? String.Empty;
        }

        /// <summary>
        /// The logger is asked again on every call, so a constraint can stop passing if the log
        /// settings change.
        /// </summary>
        public bool Accepted()
        {
            return Logger.ShouldLog(Priority, Severity, Category);
        }

        /// <summary>
        /// Returns null when the message would not be logged, and WriteLog treats null as "do not
        /// log".
        /// </summary>
        public static LoggingConstraint Create(int priority, TraceEventType severity, string category)
        {
            return Logger.ShouldLog(priority, severity, category) ?
                new LoggingConstraint(priority, severity, category) : null;
        }
    }
}
