namespace Torleren.PelnoVik
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// The node's INI file (set with -i, else Torleren.ini beside the program) and the folders it
    /// names. The path functions copy at most capacity - 1 characters into the buffer and return
    /// the length copied, 0 when there is nothing to copy.
    /// </summary>
    public static class DiskAid
    {
        public const string DefaultIniFileName = "Torleren.ini";

        private static readonly object _lock = new object();
        private static string _iniFilePath;

        public static void SetTorlerenIniFilePath(string path)
        {
            lock (_lock)
                _iniFilePath = string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path.Trim('"'));
        }

        /// <summary>
        /// Returns 1 when the INI file exists and can be read, else 0.
        /// </summary>
        public static int ValidateTorlerenIniFile()
        {
            try
            {
                using (File.OpenRead(IniFilePath))
                    return 1;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                return 0;
            }
        }

        public static int GetTorlerenIniFilePath(StringBuilder buffer, int capacity)
        {
            return Copy(IniFilePath, buffer, capacity);
        }

        /// <summary>
        /// The folder of the node's configuration files: [CTEDIT] CONFIG, else the INI's folder.
        /// </summary>
        public static int GetConfigFolder(StringBuilder buffer, int capacity)
        {
            return Copy(GetFolder("CONFIG"), buffer, capacity);
        }

        /// <summary>
        /// The folder of the node's log files: [CTEDIT] LOGS, else the INI's folder.
        /// </summary>
        public static int GetTorlerenLogFolder(StringBuilder buffer, int capacity)
        {
            return Copy(GetFolder("LOGS"), buffer, capacity);
        }

        /// <summary>
        /// Reads a value of the INI file; a missing file, section or key gives the default.
        /// Section and key names are not case-sensitive, and a ';' starts a comment line.
        /// </summary>
        public static string ReadIniValue(string section, string key, string defaultValue)
        {
            string path = IniFilePath;
            if (!File.Exists(path))
                return defaultValue;

            bool inSection = false;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';')
                    continue;
                if (line[0] == '[')
                {
                    inSection = string.Equals(line.TrimStart('[').TrimEnd(']').Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                int equals = line.IndexOf('=');
                if (inSection && equals > 0 && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(equals + 1).Trim();
            }

            return defaultValue;
        }

        private static string IniFilePath
        {
            get
            {
                lock (_lock)
                    return _iniFilePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultIniFileName);
            }
        }

        private static string GetFolder(string key)
        {
            string folder = ReadIniValue("CTEDIT", key, string.Empty);
            string iniFolder = Path.GetDirectoryName(IniFilePath);
            return folder.Length == 0 ? iniFolder : Path.Combine(iniFolder, folder);
        }

        private static int Copy(string value, StringBuilder buffer, int capacity)
        {
            buffer.Length = 0;
            if (string.IsNullOrEmpty(value) || capacity <= 0)
                return 0;
            if (value.Length > capacity - 1)
                value = value.Substring(0, capacity - 1);
            buffer.Append(value);
            return value.Length;
        }
    }
}
