using System;
using Torleren.Platform.Logging;

namespace Torleren.Platform.Data
{
    /// <summary>
    /// Exception class for errors with the database
    /// In addition to standard exception info, this class can log the
    /// error.
    /// </summary>
    public class DataException : Exception
    {
        /// <summary>
        /// Same value as DataErrorLogAndInfo's ERR, used for the "General software error" text.
        /// </summary>
        private const int ERR = 1;

        /// <summary>
        /// Created per exception so each exception owns its own error detail, separate from any
        /// info passed in.
        /// </summary>
        private DataErrorLogAndInfo _errorInfo = new DataErrorLogAndInfo();
        private Exception _originalException;

        /// <summary>
        /// Default constructor
        /// </summary>
        public DataException()
            : base(DataErrorLogAndInfo.GetErrorDescription(ERR))
        {
        }

        /// <summary>
        /// Constructor using all important info
        /// </summary>
        public DataException(string errorArea, string errorContext,
            int errorContextHandle, string errorDescription, int errorError) :
            base(errorDescription)
        {
            // Building this exception logs the error at once, whether or not it is ever thrown or
            // caught.
            _errorInfo.SetAndLogError(
                errorArea,
                errorContext,
                errorContextHandle,
                errorDescription,
                errorError);
        }

        /// <summary>
        /// Constructor from existing error information
        /// </summary>
        public DataException(DataErrorLogAndInfo errorInfo)
            : base(errorInfo.Description)
        {
            // The values are copied into this exception's own info object, and the copy is logged;
            // later changes to errorInfo do not affect it.
            _errorInfo.SetAndLogError(errorInfo);
        }

        /// <summary>
        /// The numeric error code from the wrapped info; 0 only if no error detail was supplied.
        /// </summary>
        public int Error
        {
            get { return _errorInfo._error; }
        }

        /// <summary>
        /// Property wrapping the exception's error details
        /// </summary>
        public DataErrorLogAndInfo ErrorInfo
        {
            get { return _errorInfo; }
        }

        /// <summary>
        /// Not set by any constructor; callers assign it to keep the underlying exception.
        /// </summary>
        public Exception OriginalException
        {
            get { return _originalException; }
            set { _originalException = value; }
        }
    }

}
