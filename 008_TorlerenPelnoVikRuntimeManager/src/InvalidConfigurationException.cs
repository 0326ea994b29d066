using System;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Thrown when the node's configuration cannot be run, for example when no project is
    /// selected.
    /// </summary>
    public class InvalidConfigurationException : Exception
    {
        public InvalidConfigurationException(string message) : base(message)
        {
        }
    }
}
