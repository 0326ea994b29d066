using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    /// <summary>
    /// Exception that wraps any faults encountered when saving configuration file settings.
    /// </summary>
    [Serializable]
    public class SaveSettingsException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the SaveSettingsException class.
        /// </summary>
        public SaveSettingsException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the SaveSettingsException class with the failure reason.
        /// </summary>
        /// <param name="failMessage">The reason the save failed.</param>
        public SaveSettingsException(string failMessage)
            : base(String.Format(
                CultureInfo.CurrentCulture,
                ConfigProgram.GetLocalizedString("SaveSettingsFailed"),
                failMessage))
        {
        }

        /// <summary>
        /// Initializes a new instance of the SaveSettingsException class with the failure reason and
        /// the inner exception.
        /// </summary>
        /// <param name="failMessage">The reason the save failed.</param>
        /// <param name="innerException">The inner exception.</param>
        public SaveSettingsException(string failMessage, Exception innerException)
            : base(
            String.Format(
                CultureInfo.CurrentCulture,
                ConfigProgram.GetLocalizedString("SaveSettingsFailed"),
                failMessage),
            innerException)
        {
        }

        /// <summary>
        /// Initializes a new instance of the SaveSettingsException class with serialized data.
        /// </summary>
        /// <param name="info">The SerializationInfo that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The StreamingContext that contains contextual information about the source or destination.</param>
        protected SaveSettingsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
