namespace RalriFen.Logging
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using NLog;
    using NLog.Config;
    using NLog.Targets;

    /// <summary>
    /// Provides helper methods related to logging.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// One megabyte = 1048576 bytes = (1024 * 1024).
        /// </summary>
        private const int MegaByte = 0x100000;

        /// <summary>
        /// Initializes a logging target based upon specific values.
        /// </summary>
        /// <param name="logFileBase">The file to log to.</param>
        /// <param name="maximumFileSize">The maximum size of a logfile.</param>
        /// <param name="maximumCurrentFiles">The maximum number of files.</param>
        /// <param name="maximumOldGenerations">The maximum number of generations.</param>
        /// <param name="levels">The minimum log level per logger name pattern, or null to log Info and above for all loggers.</param>
        public static void InitializeLogging(string logFileBase, int maximumFileSize, int maximumCurrentFiles, int maximumOldGenerations, IDictionary<string, LogLevel> levels)
        {
            if (logFileBase == null)
            {
                throw new ArgumentNullException("logFileBase");
            }

            if (logFileBase.Length == 0)
            {
                throw new ArgumentException(ExceptionMessages.Argument_ValueCannotBeEmpty, "logFileBase");
            }

            // Only path characters are checked; invalid file name characters surface later when
            // the target opens the file.
            if (logFileBase.IndexOfAny(Path.GetInvalidPathChars()) != -1)
            {
                throw new ArgumentException(ExceptionMessages.Argument_PathContainsInvalidCharacters, "logFileBase");
            }

            // MegaByte matches the 1048576-byte minimum enforced by LogFileTarget.MaximumFileSize,
            // so the same limit fails early here with the argument's own name.
            if (maximumFileSize < MegaByte)
            {
                throw new ArgumentException(ExceptionMessages.Argument_MaximumFileSizeTooSmall, "maximumFileSize");
            }

            if (maximumCurrentFiles < 0)
            {
                throw new ArgumentException(ExceptionMessages.Argument_ValueCannotBeNegative, "maximumCurrentFiles");
            }

            if (maximumOldGenerations < 0)
            {
                throw new ArgumentException(ExceptionMessages.Argument_ValueCannotBeNegative, "maximumOldGenerations");
            }

            // FileName must be set before the target is initialised, because the cached directory
            // and base name build every file name.
            var target = new LogFileTarget
            {
                FileName = logFileBase,
                Header = new HeaderLayout(),
                Footer = new FooterLayout(),
                Layout = new LogFileLayout(),
                MaximumFileSize = maximumFileSize,
                MaximumCurrentFiles = maximumCurrentFiles,
                MaximumOldGenerations = maximumOldGenerations,
            };

            var config = new LoggingConfiguration();
            config.AddTarget("f1", target);

            // With no levels, every logger logs at Info and above; with an empty dictionary no
            // rule is added and nothing is logged.
            if (levels == null)
            {
                config.LoggingRules.Add(new LoggingRule("*", LogLevel.Info, target));
            }
            else
            {
                // One rule per entry, each with the entry as its minimum level; a logger matching
                // several patterns is handled by each rule.
                foreach (var i in levels)
                {
                    config.LoggingRules.Add(new LoggingRule(i.Key, i.Value, target));
                }
            }

            // Assigning Configuration replaces any earlier one and makes NLog initialise the
            // target, which renames old generations and opens the first file.
            LogManager.Configuration = config;
        }

        /// <summary>
        /// Disables logging.
        /// </summary>
        public static void DisableLogging()
        {
            LogManager.DisableLogging();
        }

        /// <summary>
        /// Logs an informational message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="message">The message to log.</param>
        public static void LogInfo(ILoggingSource source, string message)
        {
            // Checking the level first avoids formatting a message that would be thrown away.
            if (CanLog(source, LogLevel.Info))
            {
                Log(source, LogLevel.Info, message, null);
            }
        }

        /// <summary>
        /// Logs a formatted message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="arg0">The first argument.</param>
        public static void LogInfo(ILoggingSource source, string format, object arg0)
        {
            if (CanLog(source, LogLevel.Info))
            {
                // Invariant culture is used so numbers and dates look the same in every log
                // regardless of the machine's regional settings.
                Log(source, LogLevel.Info, string.Format(CultureInfo.InvariantCulture, format, arg0), null);
            }
        }

        /// <summary>
        /// Logs a formatted message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="arg0">The first argument.</param>
        /// <param name="arg1">The second argument.</param>
        public static void LogInfo(ILoggingSource source, string format, object arg0, object arg1)
        {
            if (CanLog(source, LogLevel.Info))
            {
                Log(source, LogLevel.Info, string.Format(CultureInfo.InvariantCulture, format, arg0, arg1), null);
            }
        }

        /// <summary>
        /// Logs a formatted message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="args">The message arguments.</param>
        public static void LogInfo(ILoggingSource source, string format, params object[] args)
        {
            if (CanLog(source, LogLevel.Info))
            {
                Log(source, LogLevel.Info, string.Format(CultureInfo.InvariantCulture, format, args), null);
            }
        }

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="message">The message to log.</param>
        public static void LogWarn(ILoggingSource source, string message)
        {
            if (CanLog(source, LogLevel.Warn))
            {
                Log(source, LogLevel.Warn, message, null);
            }
        }

        /// <summary>
        /// Logs a formatted warning message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="arg0">The first argument.</param>
        public static void LogWarn(ILoggingSource source, string format, object arg0)
        {
            if (CanLog(source, LogLevel.Warn))
            {
                Log(source, LogLevel.Warn, string.Format(CultureInfo.InvariantCulture, format, arg0), null);
            }
        }

        /// <summary>
        /// Logs a formatted warning message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="arg0">The first argument.</param>
        /// <param name="arg1">The second argument.</param>
        public static void LogWarn(ILoggingSource source, string format, object arg0, object arg1)
        {
            if (CanLog(source, LogLevel.Warn))
            {
                Log(source, LogLevel.Warn, string.Format(CultureInfo.InvariantCulture, format, arg0, arg1), null);
            }
        }

        /// <summary>
        /// Logs a formatted warning message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="args">The message arguments.</param>
        public static void LogWarn(ILoggingSource source, string format, params object[] args)
        {
            if (CanLog(source, LogLevel.Warn))
            {
                Log(source, LogLevel.Warn, string.Format(CultureInfo.InvariantCulture, format, args), null);
            }
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="message">The message to log.</param>
        public static void LogError(ILoggingSource source, string message)
        {
            if (CanLog(source, LogLevel.Error))
            {
                Log(source, LogLevel.Error, message, null);
            }
        }

        /// <summary>
        /// Logs a formatted error message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="arg0">The first argument.</param>
        public static void LogError(ILoggingSource source, string format, object arg0)
        {
            if (CanLog(source, LogLevel.Error))
            {
                Log(source, LogLevel.Error, string.Format(CultureInfo.InvariantCulture, format, arg0), null);
            }
        }

        /// <summary>
        /// Logs a formatted error message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="arg0">The first argument.</param>
        /// <param name="arg1">The second argument.</param>
        public static void LogError(ILoggingSource source, string format, object arg0, object arg1)
        {
            if (CanLog(source, LogLevel.Error))
            {
                Log(source, LogLevel.Error, string.Format(CultureInfo.InvariantCulture, format, arg0, arg1), null);
            }
        }

        /// <summary>
        /// Logs a formatted error message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="args">The message arguments.</param>
        public static void LogError(ILoggingSource source, string format, params object[] args)
        {
            if (CanLog(source, LogLevel.Error))
            {
                Log(source, LogLevel.Error, string.Format(CultureInfo.InvariantCulture, format, args), null);
            }
        }

        /// <summary>
        /// Logs an error message and exception.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">The message to log.</param>
        public static void LogErrorException(ILoggingSource source, Exception exception, string message)
        {
            if (CanLog(source, LogLevel.Error))
            {
                Log(source, LogLevel.Error, message, exception);
            }
        }

        /// <summary>
        /// Logs a formatted error message and exception.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="arg0">The first argument.</param>
        public static void LogErrorException(ILoggingSource source, Exception exception, string format, object arg0)
        {
            if (CanLog(source, LogLevel.Error))
            {
                Log(source, LogLevel.Error, string.Format(CultureInfo.InvariantCulture, format, arg0), exception);
            }
        }

        /// <summary>
        /// Logs a formatted error message and exception.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="args">The message arguments.</param>
        public static void LogErrorException(ILoggingSource source, Exception exception, string format, params object[] args)
        {
            if (CanLog(source, LogLevel.Error))
            {
                Log(source, LogLevel.Error, string.Format(CultureInfo.InvariantCulture, format, args), exception);
            }
        }

        /// <summary>
        /// Logs a fatal error message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="message">The message to log.</param>
        public static void LogFatal(ILoggingSource source, string message)
        {
            if (CanLog(source, LogLevel.Fatal))
            {
                Log(source, LogLevel.Fatal, message, null);
            }
        }

        /// <summary>
        /// Logs a formatted fatal error message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="arg0">The first argument.</param>
        public static void LogFatal(ILoggingSource source, string format, object arg0)
        {
            if (CanLog(source, LogLevel.Fatal))
            {
                Log(source, LogLevel.Fatal, string.Format(CultureInfo.InvariantCulture, format, arg0), null);
            }
        }

        /// <summary>
        /// Logs a formatted fatal error message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="arg0">The first argument.</param>
        /// <param name="arg1">The second argument.</param>
        public static void LogFatal(ILoggingSource source, string format, object arg0, object arg1)
        {
            if (CanLog(source, LogLevel.Fatal))
            {
                Log(source, LogLevel.Fatal, string.Format(CultureInfo.InvariantCulture, format, arg0, arg1), null);
            }
        }

        /// <summary>
        /// Logs a formatted fatal error message.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="args">The message arguments.</param>
        public static void LogFatal(ILoggingSource source, string format, params object[] args)
        {
            if (CanLog(source, LogLevel.Fatal))
            {
                Log(source, LogLevel.Fatal, string.Format(CultureInfo.InvariantCulture, format, args), null);
            }
        }

        /// <summary>
        /// Logs a fatal error message and exception.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="message">The message to log.</param>
        public static void LogFatalException(ILoggingSource source, Exception exception, string message)
        {
            if (CanLog(source, LogLevel.Fatal))
            {
                Log(source, LogLevel.Fatal, message, exception);
            }
        }

        /// <summary>
        /// Logs a formatted fatal error message and exception.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="arg0">The first argument.</param>
        public static void LogFatalException(ILoggingSource source, Exception exception, string format, object arg0)
        {
            if (CanLog(source, LogLevel.Fatal))
            {
                Log(source, LogLevel.Fatal, string.Format(CultureInfo.InvariantCulture, format, arg0), exception);
            }
        }

        /// <summary>
        /// Logs a formatted fatal error message and exception.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="exception">The exception to log.</param>
        /// <param name="format">The message as a format string.</param>
        /// <param name="args">The message arguments.</param>
        public static void LogFatalException(ILoggingSource source, Exception exception, string format, params object[] args)
        {
            if (CanLog(source, LogLevel.Fatal))
            {
                Log(source, LogLevel.Fatal, string.Format(CultureInfo.InvariantCulture, format, args), exception);
            }
        }

        /// <summary>
        /// Determines if a log message of a specific level can be logged.
        /// </summary>
        /// <param name="source">The source of the log message.</param>
        /// <param name="level">The log message level to check.</param>
        /// <returns>True if the message can be logged, false otherwise.</returns>
        private static bool CanLog(ILoggingSource source, LogLevel level)
        {
            // A null source turns every helper into a no-op instead of throwing.
            if (source == null)
            {
                return false;
            }

            return source.Log.IsEnabled(level);
        }

        /// <summary>
        /// Logs a message and exception.
        /// </summary>
        /// <param name="source">The source of the message.</param>
        /// <param name="level">The log message level.</param>
        /// <param name="message">The message to log.</param>
        /// <param name="exception">The exception to log.</param>
        private static void Log(ILoggingSource source, LogLevel level, string message, Exception exception)
        {
            // The message is already formatted, so no parameters are passed and NLog keeps it as
            // it is.
            var e = new LogEventInfo(level, source.Log.Name, CultureInfo.InvariantCulture, message, null, exception);
            // The source's own properties are added first; a source that also adds ThreadId or
            // ThreadName makes the Add calls below throw on the duplicate key.
            source.AddLogProperties(e.Properties);
            // ThreadId is printed in the line prefix by LogFileLayout; both thread entries are
            // skipped in the property list.
            e.Properties.Add("ThreadId", Thread.CurrentThread.ManagedThreadId);
            e.Properties.Add("ThreadName", Thread.CurrentThread.Name);
            source.Log.Log(e);
        }
    }
}
