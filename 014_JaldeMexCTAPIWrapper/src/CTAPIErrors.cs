using System.Linq;

namespace JaldeMex.CTAPIWrapper
{
    /// <summary>
    /// Helpers for turning error numbers reported by the native client interface into named error
    /// codes.
    /// </summary>
    public static class CTAPIErrors
    {
        /// <summary>
        /// Base of the range reserved for application-defined Win32 error numbers (bit 29,
        /// 0x10000000); the native library reports its own codes offset by this value.
        /// </summary>
        private const int ERROR_USER_DEFINED_BASE = 268435456;

        /// <summary>
        /// Subtracts the user-defined base, so 268435456 + 294 maps to CT_ERROR_FILE_EOF. A number
        /// below the base gives a negative value that matches no named member, and the cast never
        /// throws for unnamed values.
        /// </summary>
        public static CT_ERROR Win32ToCtError(int errorCode)
        {
            // Plain int subtraction in an unchecked context cannot throw; a result with no
            // matching member is returned as an unnamed enum value rather than rejected.
            return (CT_ERROR)(errorCode - ERROR_USER_DEFINED_BASE);
        }

        /// <summary>
        /// Values must stay equal to the native numbers after the base is removed, because the
        /// table task compares converted errors against these members. Gaps in the numbering (270,
        /// 330 to 335, 397 to 399) are left as they stand.
        /// </summary>
        public enum CT_ERROR
        {
            // general errors
            CT_ERROR_NO_ERROR = 0,           /* no error is returned */
            /// <summary>
            /// General errors start at 256, so any converted value below that other than zero is
            /// not a named code.
            /// </summary>
            CT_ERROR_SOFTWARE = 256,          /* unknown software error */
            CT_ERROR_OUT_OF_RANGE = 257,          /* value is out of range from expected values */
            CT_ERROR_BUFFER_OVERRUN = 258,          /* buffer has overflowed */
            CT_ERROR_ARRAY_OVERRUN = 259,          /* array has overflowed */
            CT_ERROR_PATH_NO_EXIST = 260,          /* NT path name does not exist */
            CT_ERROR_FILE_NO_EXIST = 261,          /* file cannot be found on disk */
            CT_ERROR_FILE_OPEN_ERROR = 262,          /* error opening file */
            CT_ERROR_FILE_READ_ERROR = 263,          /* error reading file */
            CT_ERROR_FILE_WRITE_ERROR = 264,          /* error writing to file */
            CT_ERROR_FILE_TYPE_ERROR = 265,          /* invalid file certificate */
            CT_ERROR_FILE_FIELD_NOT_FOUND = 266,          /* field in a type file is not defined */
            CT_ERROR_FILE_MODE_ERROR = 267,          /* invalid file mode */
            CT_ERROR_FILE_KEY_NOT_FOUND = 268,          /* key or index in not found in file */
            CT_ERROR_BAD_HANDLE = 269,          /* invalid file handle */
            /// <summary>
            /// Number 270 is skipped, so a converted 270 has no name.
            /// </summary>
            CT_ERROR_OUT_OF_HANDLES = 271,          /* no free file handles */
            CT_ERROR_OUT_OF_MEMORY = 272,          /* out of memory. open another application */
            CT_ERROR_ZERO_DIVIDE = 273,          /* division by zero */
            CT_ERROR_INVALID_ARG = 274,          /* invalid function argument */
            CT_ERROR_OVERFLOW = 275,          /* arithmetic overflow or underflow */
            CT_ERROR_NO_PRIV = 276,          /* insufficent privilege */
            CT_ERROR_NO_AREA = 277,          /* alarm area not defined */
            CT_ERROR_BUSY = 278,          /* resource already in use */
            CT_ERROR_LATE = 279,          /* task is very late. slow down update rate */
            CT_ERROR_UNKNOWN_ID = 280,          /* entry does not exist in file */
            CT_ERROR_NO_SERVER = 281,          /* server is not running */
            CT_ERROR_CANNOT_BLOCK = 282,          /* cannot wait for an event as resource is busy */
            CT_ERROR_MISSED_SAMPLES = 283,          /* synchronous task cannot keep up with hardware */
            CT_ERROR_DISABLED = 284,          /* object is disabled */
            CT_ERROR_EXEC_TOO_LONG = 285,          /* cicode function has exceeded execution period */
            CT_ERROR_NO_CODE_THREADS = 286,          /* no more threads which support cicode */
            CT_ERROR_FLOAT_TRAP = 287,          /* trap which may signify plc/driver is not connected */
            CT_ERROR_OUT_OF_BUFFERS = 288,          /* whilst in async the function ran out of buffers and so didn't execute. */
            CT_ERROR_NAME_NO_EXIST = 289,          /* file or directory not found */
            CT_ERROR_CANNOT_CONVERT_NAME = CT_ERROR_NAME_NO_EXIST,  /* a table, object or property name that cannot be resolved */
            CT_ERROR_NOT_FINISHED = 290,          /* the thread blocked as a result of an async function call */
            CT_ERROR_FILE_NOT_TORLEREN = 291,          /* file was not created by torleren */
            CT_ERROR_INVALID_FUNCTION = 292,          /* function is invalid */
            CT_ERROR_FILE_ERROR = 293,          /* non-specific file error */
            CT_ERROR_FILE_EOF = 294,          /* an attempted read at end-of-file */
            CT_ERROR_STACK_OVERFLOW = 295,          /* exceeded stack bounds or not enough memory to allocate local storage */
            CT_ERROR_QUE_EMPTY = 296,          /* items requested for removal and the list was empty */
            CT_ERROR_SEM_OWNER_DIED = 297,          /* the owner of the mutex/semaphore died */
            CT_ERROR_SEM_TIMEOUT = 298,          /* exclusive access could not be granted within the time period (usually 1 minute) */
            /// <summary>
            /// The table task skips closing the find handle when the stored error equals this raw
            /// value, so the comparison there depends on this number staying 299.
            /// </summary>
            CT_ERROR_CANCELED = 299,          /* an i/o operation has been canceled
                                                                            * this can happen when a picture is changed with outstanding
                                                                            * async i/o or when a cicode/background task makes a call for which cancelation is allowed */
            CT_ERROR_NO_TREND = 300,          /* trend is not running */
            CT_ERROR_PEN_NOT_EXIST = 301,          /* pen does not exist */
            CT_ERROR_TREND_DATA_NOT_VALID = 302,          /* data is not valid probably because trend config has been changed */
            CT_ERROR_INVALID_AN = 303,          /* area/alarm name is not valid */
            CT_ERROR_FILE_SERVER_FAIL = 304,          /* failed to contact the file server to perform corrupt file repair */
            CT_ERROR_AN_CONFLICT = 305,          /* area/alarm name contains invalid characters */
            CT_ERROR_SQL_TRUNCATED = 306,          /* return string longer than buffer */
            CT_ERROR_SQL_ERROR = 307,          /* general SQL error */
            CT_ERROR_SQL_NULL_DATA = 308,          /* the field's value is NULL */
            CT_ERROR_TREND_DATA_GATED = 309,          /* data gated - for debug */
            CT_ERROR_BAD_VERSION = 310,          /* the version of an object was incorrect */
            CT_ERROR_ALARM_TAG_SYNC = 311,          /* alarm tag config is out of sync */
            CT_ERROR_MAPI_GENERIC_ERROR = 312,          /* generic mapi call error */
            CT_ERROR_MAPI_NO_MAPI = 313,          /* no messaging system is installed */
            CT_ERROR_MAPI_OFFLINE = 314,          /* no comms to mail server */
            CT_ERROR_MAPI_NO_MAIL = 315,          /* recp email address is NULL */
            CT_ERROR_LOCKED_OUT = 316,          /* an object is locked and so temporarily inaccessible */
            CT_ERROR_NOT_IN_THIS_VERSION = 317,          /* functionality not in this version of torleren */
            CT_ERROR_RECURSION_LIMIT = 318,          /* can not execute command as we are recursing too deep */
            CT_ERROR_LOW_PHY_MEMORY = 319,          /* not enough physical memory */
            CT_ERROR_FREE_WINDOW = 320,          /* attempt to alias a free window */
            CT_ERROR_FONT_NO_EXIST = 321,            /* font not installed */
            CT_ERROR_LAN_FAILURE = 322,            /* cannot access network resource possibly because not connected */
            CT_ERROR_GENIE_NOT_ASS = 323,            /* genie not associated */
            CT_ERROR_TRANSPARENT_NOT_ASS = 324,            /* transparent not associated */
            CT_ERROR_OLU_CHANGES = 325,          /* code needs rebuilding - changes */
            CT_ERROR_OLU_COMPILER = 326,          /* code needs rebuilding - compiler */
            CT_ERROR_OLU_NO_TYPE = 327,          /* unknown ole object */
            CT_ERROR_OLU_USER_EXISTS = 328,          /* user already in system - ignore */
            CT_ERROR_CANNOT_MIX_TREND_TYPES = 329,          /* cannot have single/multi-shot pens with normal pens in display */
            /// <summary>
            /// Numbering jumps from 329 to 336 here.
            /// </summary>
            CT_ERROR_TREND_EVENT_TYPE_EXPECTED = 336,           /* events must be associated with an event type pen */
            CT_ERROR_TREND_IN_FILE_NOT_EXIST = 337,           /* playback trend file does not exist */
            CT_ERROR_PLOT_PREREQ_MISSING = 338,           /* cannot print plot because prereq is missing (eg dll) */
            CT_ERROR_PLOT_MARKER_SYMBOL_NOT_DEFINED = 339,           /* should supply marker for plot output */
            CT_ERROR_SUBGROUP_SIZE_WRONG = 340,           /* Arrays being used in X-bar and R-charts must be the same size as the subgroup size pen */
            CT_ERROR_TREND_CURSOR_DISABLED = 341,           /* Cursor cannot be enabled in this mode*/
            CT_ERROR_DEBUG_BREAK = 342,           /* task hit a breakpoint */
            CT_ERROR_DEBUG_CANNOT_BREAK = 343,           /* this thread cannot break into operation */
            CT_ERROR_FORMAT_OVERFLOW = 344,           /* string read using %s format string had insufficient space */
            CT_ERROR_TREND_DATA_NOT_READY = 345,           /* trend data is not ready */
            CT_ERROR_DYNAMIC_LICENCE_OVERFLOW = 346,           /* dynamic licence overflow, window will be closed */
            /// <summary>
            /// The table task treats this code from a row advance as the normal end of the table
            /// rather than a failure.
            /// </summary>
            CT_ERROR_OBJECT_NOT_FOUND = 347,           /* object could not be found */
            CT_ERROR_PROPERTY_DOES_NOT_EXIST = 348,           /* property does not exist */
            CT_ERROR_COULD_NOT_CREATE_QUEUE = 349,           /* could not create queue for CTAPI */
            CT_ERROR_RDB_NOT_FOUND = 350,           /* could not find a database to connect to */
            CT_ERROR_COULD_NOT_CREATE_CURSOR = 351,           /* could not create cursor for CTAPI  */
            CT_ERROR_INVALID_META_DATA_BLOCK = 352,           /* metadata block data could be corrupt*/
            CT_ERROR_FTP_FAILURE = 353,           /* ftp file failure */
            CT_ERROR_OLE_BAD_OBJECT_CLASS = 354,           /* trying to create an object with a wrong class */
            CT_ERROR_OLE_NO_INTERFACE = 355,           /* object does not have the interface required */
            CT_ERROR_OLE_EXCEPTION = 356,           /* some software problem - this is a catchall return error */
            CT_ERROR_OLE_TOO_MANY_ARGS = 357,           /* argument list too big */
            CT_ERROR_OLE_TOO_FEW_ARGS = 358,           /* argument list too small */
            CT_ERROR_OLE_OBJECT_ALREADY_EXISTS = 359,           /* aaargh people are creating something twice */
            CT_ERROR_OLE_BAD_OBJECT_NAME = 360,           /* your object name is not valid */
            CT_ERROR_ANIMATION_CORRUPT = 361,           /* animation list for this object is corrupt */
            CT_ERROR_OLE_EVENT_QUEUE_FLOODED = 362,           /* too many in the queue */
            CT_ERROR_OLE_EVENT_NO_THIS_ARG = 363,           /* that arg is not there */
            CT_ERROR_OLE_EVENT_WRONG_ARG_COUNT = 364,           /* wrong arg count */
            CT_ERROR_DEVICE_MISSED_ROLLOVER = 365,           /* device missed updating trend */
            CT_ERROR_ALARM_DISABLED = 366,           /* an alarm is disabled */
            CT_ERROR_FILE_CANNOT_PRINT = 367,           /* file cannot be printed by windows */
            CT_ERROR_ANIMATION_INVALID = 368,           /* animation is invalid */
            CT_ERROR_ANIMATION_DSP_TEXT = 369,          /* obsolete */
            CT_ERROR_CANT_CLOSE_FILEFIND = 370,           /* problem closing file find */
            CT_ERROR_DIALBACK_FAIL = 371,           /* Cannot get device on the cluster for security control */
            CT_ERROR_OLE_PLACED_BAD_OBJECT_CLASS = 372,           /* Ole math problems */
            CT_ERROR_VB_ERROR = 373,           /* Visual Basic  custom error code used to create CT_ERROR at VB level */
            CT_ERROR_DATE_TIME_CONFLICT = 374,           /* returned by citctl when requesting a time which doesn't exist */
            CT_ERROR_PASSWORD_EXPIRED = 375,           /* account password has expired */
            CT_ERROR_TREND_WRITE_ERROR = 376,
            CT_ERROR_TREND_READ_ERROR = 377,
            CT_ERROR_TREND_SHUTDOWN_WRITE_ERROR = 378,
            CT_ERROR_CANNOT_MODIFY_FIELD = 379,           /* can't modify this field */
            CT_ERROR_NAME_EXISTS = 380,           /* can't create the file due conflict */
            CT_ERROR_FILE_FORMAT_ERROR = 381,           /* invalid file format */
            CT_ERROR_PAGE_TAGDB_MISMATCH = 382,           /* page and tagdb mismatch */
            CT_ERROR_PROJECT_MISMATCH = 383,           /* page and tagdb mismatch due to projects */
            CT_ERROR_CODE_CANCELLED_AS_DEAD = 384,           /* Web: cicode cancelled as client has disconnected */
            CT_ERROR_WEBSIGNATURE_DOWNLOAD = 385,           /* Web: cab needs downloading */
            CT_ERROR_CTAPI_OID_CHECK_DISABLED = 386,           /* CTAPI OID check has been disabled */
            CT_ERROR_PAGE_OID_CHECK_DISABLED = 387,           /* Page OID check has been disabled */
            CT_ERROR_VDB_OID_CHECK_DISABLED = 388,           /* Variable DB OID has been disabled */
            CT_ERROR_SCAN_OID_CHECK_DISABLED = 389,           /* Scan of OIDs on pages is disabled */
            CT_ERROR_CTAPI_OID_CHECK = 390,           /* variable referenced does not exist */
            CT_ERROR_WEBCLIENT_CICODELIMITATION = 391,           /*page failed to open because it contains page live code */
            CT_ERROR_TIMEOUT_RND_ALARM = 392,           /* Could not clear an RND alarm however it's OK to try again later */
            CT_ERROR_PAGERDB_MISMATCH = 393,          /* page and pagerdb mismatch - (build it please!)*/
            CT_ERROR_REMOTE_LICENCE_LOST = 394,       /* licence checking routine could not successfbully update the sever with proper count */
            CT_ERROR_POINT_COUNT_WARNING = 395,       /* point count is close to max allowed by license */
            CT_ERROR_LICENSE_NOTIFICATION = 396,      /* generic license issue notification */
            /// <summary>
            /// Numbering jumps from 396 to 400 here.
            /// </summary>
            CT_ERROR_PROJECT_IS_READONLY = 400,       /* the project is a shadow project */
            CT_ERROR_NO_REDUNDANT_SERVER = 401,  /* no redundant server configured for device */
            CT_ERROR_NO_CLUSTER_SPECIFIED = 402,  /* no cluster field supplied */
            CT_ERROR_CLUSTER_NOT_FOUND = 403,  /* cluster not foundon regmon list */
            CT_ERROR_CLUSTER_COLLISION = 404,  /* cluster is already open: source#1=source#2 */
            CT_ERROR_CLUSTER_NOT_CONNECTED = 405,  /* cluster is not connected */
            CT_ERROR_CLUSTER_ALREADY_CONNECTED = 406,  /* cluster is already connected */
            CT_ERROR_DATABROWSE_PENDING = 407,
            CT_ERROR_NOT_SUPPORTED = 408,  /* An operation encountered that is not supported */
            CT_ERROR_DATABROWSE_TYPE_NOT_FOUND = 409,
            CT_ERROR_DATABROWSE_SESSION_NOT_FOUND = 410,   /* the requested session(client session)  could not be located.  */
            CT_ERROR_DATABROWSE_SESSION_EXIST = 411,
            CT_ERROR_DATABROWSE_SESSION_EOF = 412,         /* EOF of requested session */
            CT_ERROR_DATABROWSE_FIELD_NOT_FOUND = 413,
            CT_ERROR_INVALID_FIELD = 414,
            CT_ERROR_DATABROWSE_NO_COMMAND = 415,
            CT_ERROR_DATABROWSE_NO_NEXT_CLUSTER = 416,  /* Ned to submit current results to the network */
            CT_ERROR_CLUSTER_IS_REQUIRED = 417,  /* A cluster name is required */
            CT_ERROR_CLUSTER_NO_SERVER = 418,
            CT_ERROR_ID_TYPE_MISMATCH = 419,   /*input value is mismatched with its definition - e.g.: assign a real value to a digital tag.*/
            CT_ERROR_INPROC_ONLY = 420,
            CT_ERROR_INVALID_TRAN_HANDLE = 421,
            CT_ERROR_DIAL_CALL_FAILED = 422,
            CT_ERROR_SUBSCRIPTION_PENDING = 423,              /* this particular subscription can't allow to be update */
            CT_ERROR_TAG_NOT_FOUND = 424,              /* this particular tag can't found in local database */
            CT_ERROR_NO_CONNECTOR = 425,              /* plctest has not been running*/
            CT_ERROR_NAMED_PIPE_WRITE_FAILED = 426,    /* Cicode Debug Support */
            CT_ERROR_NON_CICODE_REDIRECTION = 427,
            CT_ERROR_INVALID_RECORD = 428,
            CT_ERROR_CANNOT_PLOT_SYMBOL_TO_PRINTER = 429,  /* windows does not permit plot of symbol to a printer */
            CT_ERROR_ALM_SORT_INFO_MISMATCH = 430,  /* the tables and queued structure cannot yet be sorted */
            CT_ERROR_ALM_SUM_SORT_INFO_MISMATCH = 431,  /* the alarm summary table cannot yet be sorted */
            CT_ERROR_PROPERTY_NOT_READY = 432,  /* called client tag GetProperty/ SetProperty/ GetStringProperty and property is not loaded */
            CT_ERROR_CICODE_TYPE_MISMATCH = 433,
            CT_ERROR_INVALID_DATA_CONVERSION = 434,
            CT_ERROR_NO_TIME_SERVER_ADDRESS = 435,
            CT_ERROR_INVALID_PASSWORD = 436,   /* for CTOPEN_CREPT only, Invalid password for user to login system */
            CT_ERROR_AUTH_LOAD_SECURITY_LIB = 437,
            CT_ERROR_AUTH_PENDING = 438,
            CT_ERROR_AUTH_FAILED = 439,
            CT_ERROR_AUTH_SESSION_NO_EXIST = 440,
            CT_ERROR_AUTH_ROLE_CHECK = 441,    /*The passed in roles are not equal to the LinkedRoles for this point */
            CT_ERROR_AUTH_NO_LINKED_ROLE = 442,    /* there are no LinkedRoles defined for this point */
            CT_ERROR_AUTH_ACQ_CREDENTIAL = 443,
            CT_ERROR_AUTH_ACQ_TOKEN = 444,
            CT_ERROR_AUTH_ENCRYPT = 445,
            CT_ERROR_AUTH_DECRYPT = 446,
            CT_ERROR_TBL_NOT_EXIST = 447,
            CT_ERROR_RECORD_SIZE_MISMATCH = 448,
            CT_ERROR_LOGOUT_DEFAULT_USER = 449,
            CT_ERROR_INVALID_TAG_DATA = 450,
            CT_ERROR_RDB_RELOAD_BUSY = 451,
            CT_ERROR_RDB_INVALID_VERSION = 452,
            CT_ERROR_SUBSCRIPTION_PENDING_INITIAL = 453,   /*this particular subscription can't allow to be update - but can to be initial */
            CT_ERROR_CICODE_LIBRARY_MISMATCH = 454,
            CT_ERROR_DIAL_LINE_ERROR = 455,
            CT_ERROR_LOW_DISK_SPACE = 456,   /* Server is low on disk space */

            // communications errors
            CT_ERROR_TIME_OUT = 512,          /* request timed out */
            CT_ERROR_ACCESS_DENIED = 513,          /* tried to read an area we didn't have access to - not authorised */
            CT_ERROR_NOLOGIN_VIEWONLY = 514,          /* cannot connect to the cluster as view only if no user is logged in previously */
            CT_ERROR_ID_MISMATCH = 515,          /* field ids do not match between this and remote computer */
            CT_ERROR_ALARM_TIME_CONFLICT = 516,          /* change in dst clock setting at time given */
            CT_ERROR_PAGE_LOCKED = 517,          /* a picture failed to open because it's locked by someone else */

            CT_ERROR_CICODE_TOO_MANY_ARGS = 518,          /* the cicode function received too many arguments */
            CT_ERROR_CICODE_RPC_INTERRUPTED = 519,          /* all outstanding rpc's are interrupted by runtime library for various reasons */
            CT_ERROR_ALM_CATEGORY_INVALID = 520,          /* the category selected is either too long or does not exist */
            CT_ERROR_DATABROWSE_RECORD_DELETED = 521,
            CT_ERROR_TREND_ARCHIVE_INCOMPATIBLE = 522,  // trend archive is invalid
            CT_ERROR_ALM_CATEGORY_PRIORITY_INVALID = 523,  // the priority invalid, either too long or does not exist
            CT_ERROR_COMBREAK_WARNING = 524,      // communications are disabled on this computer
            CT_ERROR_UNCERTAIN_LAST_USABLE = 525,   /* a trend value returned has an uncertain quality but it's the last usable
                                                                              * other possible bad quality values include unask data,bad comms no data */
            CT_ERROR_TRAN_AUTHENTICATION_FAILED = 526,
            CT_ERROR_HIGH_WATER_MARK_REACHED = 527,      // an event has occurred that has crossed a water mark point
            CT_ERROR_REDUCED_RESIZED_PAGE_SIZE = 528,    // the page being loaded for a tiny client was to big so I shrunk it.
            CT_ERROR_CICODE_TOO_FEW_ARGS = 529,          // the cicode function received too few arguments
            CT_ERROR_NULL_POINTER_ARG = 530,          // the argument passed is a NULL pointer
            CT_ERROR_DEPRECATED_PARAMETER = 531,          // one of the parameters passed is deprecated
            CT_ERROR_TAG_RESOLVE_TIMEOUT = 532,          // the driver could not resolve the tag

            // winsock errors
            CT_ERROR_NETBIOS_OFFSET = 1024,          /* invalid netbios comms */
            CT_ERROR_NETBIOS_END_OFFSET = 1279,          /* invalid netbios comms */
            /// <summary>
            /// A winsock error number is added to this offset, so a converted value between 1280
            /// and 1535 minus 1280 gives the socket error.
            /// </summary>
            CT_ERROR_SOCKET_OFFSET = 1280,          /* offset added to winsock comms error */
            CT_ERROR_SOCKET_END_OFFSET = 1535,          /* last possible socket error number (1535) */
        }
    }
}
