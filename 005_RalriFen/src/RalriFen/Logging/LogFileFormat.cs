namespace RalriFen.Logging
{
    using System;
    using System.Globalization;
    using System.Reflection;
    using System.Text;
    using NLog;
    using NLog.Layouts;

    /// <summary>
    /// Specifies the custom format for  RalriFen log files.
    /// </summary>
    /// <remarks>
    /// A log file will consist of 3 elements:
    /// <list type="ordered">
    ///     <item><term>Header</term><description>Time, and environment information</description></item>
    ///     <item><term>Formatted lines of events</term><description></description></item>
    ///     <item><term>Footer</term><description>Time</description></item>
    /// </list>
    /// </remarks>
    public class LogFileLayout : Layout
    {
        /// <summary>
        /// Define the date-time format
        /// </summary>
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Line form: UTC timestamp, [thread id], [logger name], the other properties, the message,
        /// then the exception and its stack on later lines.
        /// </summary>
        protected override string GetFormattedMessage(NLog.LogEventInfo logEvent)
        {
            if (logEvent == null)
            {
                throw new ArgumentNullException("logEvent");
            }

            var builder = new StringBuilder();

            // timestamp [threadId] [logger name]
            builder.AppendFormat("{0} [{1}] [{2}] ", logEvent.TimeStamp.ToUniversalTime().ToString(DateTimeFormat, CultureInfo.InvariantCulture), logEvent.Properties["ThreadId"], logEvent.LoggerName);

            // Other properties
            foreach (var pair in logEvent.Properties)
            {
                // Properties whose names start with "Thread" are left out because the thread id is
                // already printed and the thread name is not wanted; a key that is not a string
                // throws on this cast.
                if (((string)pair.Key).StartsWith("Thread", StringComparison.Ordinal))
                {
                    continue;
                }

                builder.AppendFormat("[{0}: {1}] ", pair.Key, pair.Value);
            }

            // log message
            builder.Append(logEvent.FormattedMessage);

            // log exception info.
            if (logEvent.Exception != null)
            {
                builder.AppendLine();
                builder.AppendFormat("*** {0}: {1} ***", logEvent.Exception.GetType().FullName, logEvent.Exception.Message);

                if (!string.IsNullOrEmpty(logEvent.Exception.StackTrace))
                {
                    builder.AppendLine();
                    // The stack trace is appended as plain text.
                    builder.Append(logEvent.Exception.StackTrace);
                }
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Provides the layout of the Header section of a RalriFen-style log file.
    /// </summary>
    public class HeaderLayout : Layout
    {
        private const string Configuration = "Release";

        /// <summary>
        /// Gets the formatted Header section of a RalriFen log file.
        /// </summary>
        /// <param name="logEvent">A null log event (ignored).</param>
        /// <returns>The formatted Header section.</returns>
        /// <remarks>This is invoked only once at application startup and the result recorded as the file header.</remarks>
        protected override string GetFormattedMessage(LogEventInfo logEvent)
        {
            var builder = new StringBuilder();

            // Time info
            builder.AppendFormat(CultureInfo.InvariantCulture, "Logging started at {0} (UTC)\n", logEvent.TimeStamp.ToUniversalTime().ToString(LogFileLayout.DateTimeFormat, CultureInfo.InvariantCulture));

            // Local time is only shown when it differs from UTC
            var timeOffset = TimeZoneInfo.Local.GetUtcOffset(logEvent.TimeStamp);

            // A zero offset means local time equals UTC, so the extra line is left out.
            if (timeOffset.Ticks != 0)
            {
                builder.AppendFormat(CultureInfo.InvariantCulture, "\tLocal Time   : {0} ({1} offset from UTC)\n", logEvent.TimeStamp.ToString(LogFileLayout.DateTimeFormat, CultureInfo.InvariantCulture), timeOffset);
            }

            // Platform info
            builder.AppendFormat("\tSystem       : {0}\n", Environment.OSVersion.VersionString);
            builder.AppendFormat("\tCPU          : {0}x [TODO: Work out CPU details in .NET]\n", Environment.ProcessorCount);
            builder.AppendFormat("\tComputer     : {0}\n", Environment.MachineName);

            // Product name and version
            var assembly = Assembly.GetExecutingAssembly();
            // Falls back to a fixed product name when the assembly has no
            // AssemblyProductAttribute.
            var productAttribute = assembly.GetCustomAttribute<AssemblyProductAttribute>(false);
            builder.AppendFormat(
                "\tProduct      : {0} Build {1} ({2} {3})\n",
                productAttribute != null ? productAttribute.Product : "Unknown RalriFen Product",
                assembly.GetName().Version,
                assembly.GetName().ProcessorArchitecture,
                Configuration);

            // Trailing border
            builder.Append("-------------------------------------------------------------------------------");

            return builder.ToString();
        }
    }

    /// <summary>
    /// Provides the form of the Footer section of a RalriFen log file.
    /// </summary>
    public class FooterLayout : Layout
    {
        /// <summary>
        /// The time is taken from the clock when the footer is rendered, because the null event
        /// passed in carries no useful time.
        /// </summary>
        protected override string GetFormattedMessage(LogEventInfo logEvent)
        {
            var builder = new StringBuilder();

            // Leading border
            builder.AppendLine("-------------------------------------------------------------------------------");

            // Time info
            builder.AppendFormat(CultureInfo.InvariantCulture, "Logging stopped at {0} (UTC)\n", DateTimeOffset.UtcNow.ToString(LogFileLayout.DateTimeFormat, CultureInfo.InvariantCulture));

            return builder.ToString();
        }
    }
}
