/*
 * Defines an exception that carries an AlarmError code beside the usual message and inner
 * exception. The code stays UnspecifiedError unless a constructor sets it.
 */
using System;
using System.Runtime.Serialization;

namespace JaldeMex.Alarm.Client.Model.Interfaces {
    [Serializable]
    public class AlarmModelException : Exception {
        /// <summary>
        /// The parameterless, message-only and message-with-inner constructors leave this at
        /// UnspecifiedError.
        /// </summary>
        private AlarmError _error = AlarmError.UnspecifiedError;

        public AlarmModelException(AlarmError error)
        {
            this.AlarmError = error;
        }

        public AlarmModelException(string message, AlarmError error) : base(message)
        {
            this.AlarmError = error;
        }

        public AlarmModelException(string message, Exception inner, AlarmError error) : base(message, inner)
        {
            this.AlarmError = error;
        }

        public AlarmError AlarmError {
            get { return _error; }
            // The setter is private, so the code can only be given through the three constructors
            // that take an AlarmError.
            private set { _error = value; }
        }

        #region Serializable interface implementation

        public AlarmModelException()
        { }

        public AlarmModelException(string message) : base(message)
        { }

        public AlarmModelException(string message, Exception inner) : base(message, inner)
        { }

        protected AlarmModelException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        #endregion // Serializable interface implementation
    }
}
