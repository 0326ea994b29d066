namespace Torleren.Platform.Logging
{
    using System.Collections.Generic;

    public enum FilterMode
    {
        /// <summary>Only what the filter names is logged.</summary>
        Include,

        /// <summary>What the filter names is not logged.</summary>
        Exclude
    }

    /// <summary>
    /// What the logger writes: messages up to a priority number, filtered by severity and category.
    /// </summary>
    public class LogOptions
    {
        public LogOptions()
        {
            Enabled = true;
            Priority = LoggingLevel.Info;
            SeverityFilterMode = FilterMode.Exclude;
            CategoryFilterMode = FilterMode.Exclude;
            CategoryFilters = new List<string>();
        }

        public bool Enabled { get; set; }

        /// <summary>The highest message priority number logged; 0 is the most important.</summary>
        public int Priority { get; set; }

        public FilterMode SeverityFilterMode { get; set; }

        /// <summary>A mask of <see cref="System.Diagnostics.TraceEventType"/> values.</summary>
        public int SeverityFilter { get; set; }

        public FilterMode CategoryFilterMode { get; set; }

        public List<string> CategoryFilters { get; set; }
    }

    /// <summary>
    /// The log file's settings.
    /// </summary>
    public class LoggerSettings
    {
        private static readonly LoggerSettings _default = new LoggerSettings();

        public static LoggerSettings Default
        {
            get { return _default; }
        }

        /// <summary>The size in bytes at which the log file is archived.</summary>
        public int MaxFileSize { get; set; } = 10 * 1024 * 1024;

        /// <summary>1 keeps a full file as an archive, 0 starts it anew.</summary>
        public int ArchiveFiles { get; set; } = 1;

        /// <summary>Milliseconds between flushes of the log file.</summary>
        public int FlushPeriod { get; set; } = 1000;
    }

    /// <summary>
    /// Message priorities: the lower the number, the more important the message.
    /// </summary>
    public static class LoggingLevel
    {
        public const int Public = 0;
        public const int Info = 20;
    }

    public static class TraceCategories
    {
        public const int Status = 10;
    }
}
