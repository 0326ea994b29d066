using System;
using Torleren.Platform.Logging;

namespace Torleren.Platform.Data
{
    /// <summary>
    /// Holds one database error (area, context, handle, code, detail text) and writes it to the
    /// log. Most setters return 0; a logging constructor or SetAndLogError writes a log entry as a
    /// side effect.
    /// </summary>
    public class DataErrorLogAndInfo
    {
        /// <summary>
        /// Badly formed or empty handle
        /// </summary>
        public const int _badHandle = -1;

        /// <summary>
        /// Status codes returned by the methods here; ERR doubles as the fallback index into the
        /// description table.
        /// </summary>
        private const int OK = 0;
        private const int ERR = 1;

        #region Constructor

        /// <summary>
        /// Instance constructor
        /// </summary>
        public DataErrorLogAndInfo()
        {
        }

        /// <summary>
        /// Instance constructor
        /// </summary>
        public DataErrorLogAndInfo(DataErrorLogAndInfo info)
        {
            // A null source leaves the defaults in place and logs nothing, so the handle stays at
            // _badHandle.
            if (info != null)
            {
                SetAndLogError(info);
            }
        }

        /// <summary>
        /// Instance constructor
        /// </summary>
        public DataErrorLogAndInfo(string errorArea, string errorContext, int errorContextHandle, string errorDescription, int errorError)
        {
            // Building with this constructor always writes a log entry, even when errorError is 0.
            SetAndLogError(errorArea, errorContext, errorContextHandle, errorDescription, errorError);
        }

        #endregion

        /// <summary>
        /// Set the error information
        /// </summary>
        public int SetError(
            string errorArea,
            string errorContext,
            int errorContextHandle,
            string errorDescription,
            int errorError)
        {
            Area = errorArea;
            Context = errorContext;
            ContextHandle = errorContextHandle;
            Description = errorDescription;
            Error = errorError;

            return OK;
        }

        /// <summary>
        /// Set the error information and log the error
        /// </summary>
        public int SetAndLogError(
            string errorArea,
            string errorContext,
            int errorContextHandle,
            string errorDescription,
            int errorError)
        {
            // The result of SetError is overwritten; the returned value is whatever WriteError
            // returns.
            int nRc = SetError(errorArea, errorContext, errorContextHandle, errorDescription, errorError);
            nRc = WriteError();

            return nRc;
        }

        /// <summary>
        /// Set the error information and log the error
        /// </summary>
        public int SetAndLogError(DataErrorLogAndInfo errorInfo)
        {
            // errorInfo must not be null, since its properties are read directly.
            return SetAndLogError(errorInfo.Area, errorInfo.Context, errorInfo.ContextHandle, errorInfo.Description,
                errorInfo.Error);
        }

        /// <summary>
        /// Set the error information
        /// </summary>
        public int SetError(DataErrorLogAndInfo errorInfo)
        {
            return SetError(errorInfo.Area, errorInfo.Context, errorInfo.ContextHandle, errorInfo.Description,
                errorInfo.Error);
        }

        /// <summary>
        /// Where does the error occur? For example in a function name.
        /// </summary>
        public string Area
        {
            get { return _area; }
            set { _area = value; }
        }

        /// <summary>
        /// What did the code try to do when the error occured? 
        /// For example invoking an SQL function.
        /// </summary>
        public string Context
        {
            get { return _context; }
            set { _context = value; }
        }

        /// <summary>
        /// More details about the error
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// Carries the error information
        /// </summary>
        public int Error
        {
            get { return _error; }
            set { _error = value; }
        }

        /// <summary>
        /// Used for sql functions so that the error can be traced back to a sql handle
        /// </summary>
        public int ContextHandle
        {
            get { return _contextHandle; }
            set { _contextHandle = value; }
        }

        /// <summary>
        /// Forms an meaningful error message
        /// </summary>
        /// <returns>Error message</returns>
        public string FormErrorMessage()
        {
            // Code 0 means no error, so callers get an empty message rather than a "No error"
            // text.
            if (Error == OK)
            {
                return "";
            }

            // For example, Error 4 on handle 12 with Description "timeout" gives "SQL Error (4 -
            // Database error) on Handle (12). timeout.".
            string strMsg = String.Format(
                "SQL Error ({0} - {1}) on Handle ({2}). {3}.",
                Error.ToString(),
                GetErrorDescription(Error),
                _contextHandle.ToString(),
                Description);

            return strMsg;
        }

        /// <summary>
        /// Retrieves a error description of the given error code
        /// </summary>
        /// <param name="nError">Error code</param>
        /// <returns>Error description</returns>
        public static string GetErrorDescription(int nError)
        {
            // Any code outside the table, negative or too large, falls back to the "General
            // software error" text instead of throwing.
            if (nError < 0 || nError >= _strErrorDescription.Length)
            {
                nError = ERR;
            }
            return _strErrorDescription[nError];
        }

        /// <summary>
        /// Retrieves a error description of the current error code
        /// </summary>
        /// <returns>Error description</returns>
        public string GetErrorDescription()
        {
            return GetErrorDescription(Error);
        }

        /// <summary>
        /// Turn on tracing
        /// </summary>
        public bool TraceOn
        {
            get { return _traceOn; }
            set { _traceOn = value; }
        }

        /// <summary>
        /// What level should tracing be at
        /// </summary>
        public DataTraceLevel TraceLevel
        {
            get { return _traceLevel; }
            set { _traceLevel = value; }
        }

        /// <summary>
        /// Log the error 
        /// </summary>
        /// <returns>Always 0</returns>
        public int WriteError()
        {
            // Unlike FormErrorMessage, this logs even when Error is 0.
            string strLogEntry = String.Format(
                "SQL Error: Area={0}, Context={1}, ContextHandle={2}, Description={3}, Error={4}, ErrorDescription={5}",
                Area,
                Context,
                ContextHandle,
                Description,
                Error,
                GetErrorDescription(Error));

            // Entries go to the DataManager logging category at Error severity.
            Logger.Write(strLogEntry, 0, System.Diagnostics.TraceEventType.Error, DataManager.LoggingCategory);

            return OK;
        }

        /// <summary>
        /// Writes data info to the log file
        /// </summary>
        public int LogInfo(string line)
        {
            Logger.Write(line, 0, System.Diagnostics.TraceEventType.Information, DataManager.LoggingCategory);

            return OK;
        }

        /************
         * Variables
         */

        public string _area = "";
        public string _context = "";
        public string _description = "";
        public int _error;
        /// <summary>
        /// Starts at -1 so that an error with no handle set can be told apart from handle 0.
        /// </summary>
        public int _contextHandle = _badHandle;
        protected bool _traceOn;
        protected DataTraceLevel _traceLevel;
        /// <summary>
        /// Number of DataErrorCode values, counted once when the type loads.
        /// </summary>
        private static int _errorCount = Enum.GetValues(typeof(DataErrorCode)).Length;

        /// <summary>
        /// Indexed directly by error code, so entries must stay in the same order as DataErrorCode;
        /// inserting a text shifts every later code's description.
        /// </summary>
        private static string[] _strErrorDescription =
                                    {
                                        "No error", // Order must match DataErrorCode
                                        "General software error",
                                        "Wrong argument",
                                        "No memory",
                                        "Database error",
                                        "Connection is still active",
                                        "Connection doesn't exist",
                                        "Recordset doesn't exist",
                                        "Statement doesn't exist",
                                        "Recordset is feeded",
                                        "Operation canceled by user",
                                        "Transaction is already pending",
                                        "No active transaction",
                                        "Too many connections created",
                                        "End of data for recordset",
                                        "Size of recordsets exceedes the limit",
                                        "The recordset is closed",
                                        "Recordset field not found",
                                        "Internal DB data inconsistency",
                                        "The specified field does not exist in the device",
                                        "The new and old style SQL functions are mixed"
                                    };
    }
}
