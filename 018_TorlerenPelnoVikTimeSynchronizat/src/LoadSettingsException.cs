using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// Exception that wraps any faults encountered when trying to load configuration file settings.
    /// </summary>
    [Serializable]
    public class LoadSettingsException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the LoadSettingsException class.
        /// </summary>
        public LoadSettingsException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the LoadSettingsException class with the failure reason.
        /// </summary>
        /// <param name="failMessage">The reason the load failed.</param>
        public LoadSettingsException(string failMessage)
            : base(String.Format(
                CultureInfo.CurrentCulture,
                ConfigProgram.GetLocalizedString("LoadSettingsFailed"),
                failMessage))
        {
        }

        /// <summary>
        /// Initializes a new instance of the LoadSettingsException class with the failure reason and
        /// the inner exception.
        /// </summary>
        /// <param name="failMessage">The reason the load failed.</param>
        /// <param name="innerException">The inner exception.</param>
        public LoadSettingsException(string failMessage, Exception innerException)
            : base(
            String.Format(
                CultureInfo.CurrentCulture,
                ConfigProgram.GetLocalizedString("LoadSettingsFailed"),
                failMessage),
            innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the LoadSettingsException class with serialized data.
        /// </summary>
        /// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
        protected LoadSettingsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
