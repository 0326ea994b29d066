using System;

namespace Torleren.PelnoVik.RuntimeConfiguration
{
    /// <summary>
    /// Reads the parameters of the node's INI file (see DiskAid); a missing or unreadable value
    /// gives the default.
    /// </summary>
    public static class TorlerenParameterWrapper
    {
        public static string GetEnvStr(string section, string name, string defaultValue)
        {
            return DiskAid.ReadIniValue(section, name, defaultValue);
        }

        /// <summary>1, true and yes read as true; 0, false and no as false.</summary>
        public static bool GetEnvBoolean(string section, string name, bool defaultValue)
        {
            switch (GetEnvStr(section, name, string.Empty).ToUpperInvariant())
            {
                case "1":
                case "TRUE":
                case "YES":
                    return true;
                case "0":
                case "FALSE":
                case "NO":
                    return false;
                default:
                    return defaultValue;
            }
        }

        public static int GetEnvLong(string section, string name, int defaultValue)
        {
            int value;
            return int.TryParse(GetEnvStr(section, name, string.Empty), out value) ? value : defaultValue;
        }
    }

    /// <summary>
    /// Thrown when the configuration is used before it was loaded.
    /// </summary>
    public class NotInitialisedException : Exception
    {
        public NotInitialisedException(string message) : base(message)
        {
        }
    }
}
