using System;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// This exception indicates that an operation failed because the proxy was invalid or disconnected.
    /// </summary>
    public class ProxyDettachedException : Exception
    {
        /// <summary>
        /// Thrown when a call cannot complete because its proxy is invalid or disconnected; the
        /// constructors only pass message and inner exception on to Exception.
        /// </summary>
        public ProxyDettachedException()
        {
        }

        public ProxyDettachedException(string message) : base(message)
        {
        }

        public ProxyDettachedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }   
}
