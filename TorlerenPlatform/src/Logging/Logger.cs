namespace Torleren.Platform.Logging
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using NLog;
    using NLog.Config;
    using NLog.Targets;
    using NLog.Targets.Wrappers;

    /// <summary>
    /// The runtime's log: filters messages by priority, severity and category and writes them
    /// through NLog, one NLog logger per category.
    /// </summary>
    public static class Logger
    {
        private static readonly object _lock = new object();
        private static LogOptions _options;

        public static bool Started
        {
            get { return _options != null; }
        }

        /// <summary>
        /// Starts logging. Where NLog has no configuration of its own, a file beside the program
        /// (Logs/&lt;program&gt;.log) is set up from <see cref="LoggerSettings.Default"/>.
        /// </summary>
        public static void Start(LogOptions options)
        {
            lock (_lock)
            {
                if (LogManager.Configuration == null)
                {
                    var settings = LoggerSettings.Default;
                    var file = new FileTarget("file")
                    {
                        FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", Process.GetCurrentProcess().ProcessName + ".log"),
                        Layout = "${longdate} ${level:uppercase=true} [${logger}] ${message}${onexception:${newline}${exception:format=tostring}}",
                        ArchiveAboveSize = settings.MaxFileSize,
                        MaxArchiveFiles = settings.ArchiveFiles > 0 ? 1 : 0,
                    };
                    var config = new LoggingConfiguration();
                    var target = new BufferingTargetWrapper(file, 100, settings.FlushPeriod);
                    config.AddTarget("file", target);
                    config.LoggingRules.Add(new LoggingRule("*", LogLevel.Trace, target));
                    LogManager.Configuration = config;
                }

                _options = options ?? new LogOptions();
            }
        }

        public static void SetLogOptions(LogOptions options)
        {
            _options = options ?? new LogOptions();
        }

        public static void Stop()
        {
            lock (_lock)
            {
                _options = null;
                LogManager.Flush();
            }
        }

        /// <summary>
        /// Tells whether a message of this priority, severity and category would be written.
        /// </summary>
        public static bool ShouldLog(int priority, TraceEventType severity, string category)
        {
            var options = _options;
            if (options == null || !options.Enabled || priority > options.Priority)
                return false;

            bool severityListed = (options.SeverityFilter & (int)severity) != 0;
            if (severityListed != (options.SeverityFilterMode == FilterMode.Include))
                return false;

            bool categoryListed = options.CategoryFilters != null && options.CategoryFilters.Contains(category ?? string.Empty);
            return categoryListed == (options.CategoryFilterMode == FilterMode.Include);
        }

        public static void Write(string message, int priority, TraceEventType severity, string category, params object[] args)
        {
            if (!ShouldLog(priority, severity, category))
                return;
            if (args != null && args.Length > 0)
                message = string.Format(CultureInfo.InvariantCulture, message, args);
            LogManager.GetLogger(category ?? string.Empty).Log(ToLevel(severity), message);
        }

        /// <summary>
        /// Writes a message under a title, the class or method it comes from.
        /// </summary>
        public static void Write(string title, string message, int priority, TraceEventType severity, string category, params object[] args)
        {
            Write(title + ": " + message, priority, severity, category, args);
        }

        public static void Write(Exception exception, int priority, TraceEventType severity, string category)
        {
            if (!ShouldLog(priority, severity, category))
                return;
            LogManager.GetLogger(category ?? string.Empty).Log(ToLevel(severity), exception, exception.Message);
        }

        private static LogLevel ToLevel(TraceEventType severity)
        {
            switch (severity)
            {
                case TraceEventType.Critical: return LogLevel.Fatal;
                case TraceEventType.Error: return LogLevel.Error;
                case TraceEventType.Warning: return LogLevel.Warn;
                case TraceEventType.Information: return LogLevel.Info;
                case TraceEventType.Verbose: return LogLevel.Debug;
                default: return LogLevel.Trace;
            }
        }
    }
}
