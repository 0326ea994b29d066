/*
 * Names and default values for settings read from the project's INI file: the main section, the
 * Debug section that configures logging, and the Kernel section with its DBug switches, plus one
 * version number constant.
 */
using System.Windows.Forms;

namespace Torleren.PelnoVik.RuntimeManager
{
    public class TorlerenIniConstants
    {
        /// <summary>
        /// The configuration reader looks up RUN, BIN and LASTDATABASE under the CTEDIT section,
        /// not under this section name.
        /// </summary>
        public const string TORLEREN_SECTION = "TORLEREN";
        public const string RUN = "RUN";
        public const string BIN = "BIN";
        public const string LASTDATABASE = "LASTDATABASE";
        public const string WINSHUTDOWN = "WINSHUTDOWN";
        public const string SECTION_DEBUG = "Debug";
    
        /// <summary>
        /// Each Debug key has a paired default kept as a string; logging setup reads these keys as
        /// integers.
        /// </summary>
        public const string DEBUG_ENABLE_LOGGING = "EnableLogging";
        public const string DEBUG_DEFAULT_LOGGING = "1";
        
        public const string DEBUG_MAX_FILE_SIZE = "MaximumFileSize";
        public const string DEBUG_DEFAULT_MAX_FILE_SIZE = "512"; // Default: 512K

        public const string DEBUG_FLUSH_PERIOD = "FlushPeriod";
        public const string DEBUG_DEFAULT_FLUSH_PERIOD = "500"; // Default: 500millisecs

        /// <summary>
        /// Only the values 0 and 1 are applied to the logger; any other value is ignored.
        /// </summary>
        public const string DEBUG_ARCHIVE_FILE = "ArchiveFiles";
        public const string DEBUG_DEFAULT_ARCHIVE_FILE = "0";

        /// <summary>
        /// A value above zero selects Include; zero or below selects Exclude.
        /// </summary>
        public const string DEBUG_SEVERITY_FILTER_MODE = "SeverityFilterMode";
        public const string DEBUG_DEFAULT_SEVERITY_FILTER_MODE = "0";

        /// <summary>
        /// A comma-separated list of TraceEventType names, ORed into one mask, so "Error,Warning"
        /// gives 2|4 = 6.
        /// </summary>
        public const string DEBUG_SEVERITY_FILTER = "SeverityFilter";
        public const string DEBUG_DEFAULT_SEVERITY_FILTER = "";

        public const string DEBUG_CATEGORY_FILTER_MODE = "CategoryFilterMode";
        public const string DEBUG_DEFAULT_CATEGORY_FILTER_MODE = "0";

        public const string DEBUG_CATEGORY_FILTER = "CategoryFilter";
        public const string DEBUG_DEFAULT_CATEGORY_FILTER = "";


        /// <summary>
        /// The WinShutdown flag is also read from this section and defaults to false.
        /// </summary>
        public const string KERNEL_PARAM_SECTION = "Kernel";
        
        public const string KERNEL_PARAM_DEBUG = "Debug";
        public const string KERNEL_DEFAULT_DEBUG_DISABLED = "0";

        public const string KERNEL_PARAM_DEBUG_MODE = "DBug";
        public const string KERNEL_DBUG_MODE_NO_LOG = "/dnolog";
        public const string KERNEL_DBUG_MODE_NO_HARDCODED_REQ_TIMEOUT = "/dnohardcodedreqtimeout";
        public const string KERNEL_DBUG_MODE_NO_TIME_UPDATE = "/dntmu";
        public const string KERNEL_DBUG_MODE_ENABLE_DEVICE_ALARM = "/dda";
        public const string KERNEL_DBUG_MODE_ALLOW_EMPTY_LOCATION_NAME = "/dmu";
        public const string KERNEL_DBUG_MODE_DISABLE_QUOTES_IN_VARIABLE_NAME = "/dqno";
        public const string KERNEL_DBUG_MODE_DONT_FLUSH_EVENTS = "/defn0";
        public const string KERNEL_DBUG_MODE_ENFORCE_KERNEL_FILE_SIZE_LIMIT = "/dkfz";
        public const string KERNEL_DBUG_MODE_NO_DDE_SERVER = "/ddeno";
    }

    public class VersionConstants
    {
        public const int VERSION_7_20_1_81 = 21788241;
    }
}
