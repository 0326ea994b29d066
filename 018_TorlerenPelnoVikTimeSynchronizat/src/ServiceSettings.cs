/*
 * Presents one settings object built from two stores: registry values and an XML file. Each
 * property reads or writes one of the two parts. The registry part holds ConfigFilePath, which
 * names the XML file, so LoadRegistrySettings must run before LoadFileSettings can be given that
 * path. Copies clone both parts and equality compares both, and each store is saved by its own
 * method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    public class ServiceSettings : IEquatable<ServiceSettings>, ICloneable
    {
        private ServiceRegistrySettings _registrySettings;
        private ServiceFileSettings _fileSettings;

        public ServiceSettings()
        {
            this._registrySettings = new ServiceRegistrySettings();
            this._fileSettings = new ServiceFileSettings();
        }

        /// <summary>
        /// Builds an independent copy by cloning each part through its own Clone, so later edits to
        /// one object do not reach the other.
        /// </summary>
        public ServiceSettings(ServiceSettings fromSettings)
        {
            this._registrySettings = (ServiceRegistrySettings)fromSettings._registrySettings.Clone();
            this._fileSettings = (ServiceFileSettings)fromSettings._fileSettings.Clone();
        }

        /// <summary>
        /// True only when both parts report loaded; the file part is marked loaded only by a
        /// successful LoadFileSettings.
        /// </summary>
        public bool Loaded
        {
            get { return this._registrySettings.Loaded && this._fileSettings.Loaded; }
        }

        public string ConfigFilePath
        {
            get { return this._registrySettings.ConfigFilePath; }
            set { this._registrySettings.ConfigFilePath = value; }
        }

        public int ServicePort
        {
            get { return this._registrySettings.ServicePort; }
            set { this._registrySettings.ServicePort = value; }
        }

        public DateTime LastSyncTime
        {
            get { return this._registrySettings.LastSyncTime; }
            set { this._registrySettings.LastSyncTime = value; }
        }

        public string LastSyncTimeString
        {
            get
            {
                // DateTime.MinValue stands for no synchronization yet and shows the localized
                // not-available text; other times use the current culture's default format.
                if (LastSyncTime == DateTime.MinValue)
                {
                    return ConfigProgram.GetLocalizedString("NotAvailable");
                }

                return LastSyncTime.ToString();
            }
        }

        public bool LogInformationEvents
        {
            get { return this._registrySettings.LogInformationEvents; }
            set { this._registrySettings.LogInformationEvents = value; }
        }

        public bool TimeClientEnabled
        {
            get { return this._registrySettings.TimeClientEnabled; }
            set { this._registrySettings.TimeClientEnabled = value; }
        }

        public int PollTimeMinutes
        {
            get { return this._fileSettings.PollTimeMinutes; }
            set { this._fileSettings.PollTimeMinutes = value; }
        }

        /// <summary>
        /// Returns the live list of the current file settings; LoadFileSettings replaces that
        /// object, so a list fetched before a load belongs to the old settings.
        /// </summary>
        public List<string> TimeSources
        {
            get { return this._fileSettings.TimeSources; }
        }

        #region IEquatable<ServiceSettings> Members

        /// <summary>
        /// Null gives false; the file part is compared first, then the registry part.
        /// </summary>
        public bool Equals(ServiceSettings other)
        {
            if (other == null)
            {
                return false;
            }

            return this._fileSettings.Equals(other._fileSettings) &&
                   this._registrySettings.Equals(other._registrySettings);
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            return new ServiceSettings(this);
        }

        #endregion

        public void LoadRegistrySettings()
        {
            this._registrySettings.Load();
        }

        public void SaveRegistrySettings()
        {
            this._registrySettings.Save();
        }

        /// <summary>
        /// A missing file throws LoadSettingsException with the localized message and leaves the
        /// current settings unchanged. XmlSerializer reports malformed content as
        /// InvalidOperationException; this resets the file settings and wraps the error in
        /// LoadSettingsException.
        /// </summary>
        public void LoadFileSettings(string filePath)
        {
            if (File.Exists(filePath))
            {
                var fileSettingsSerializer = new XmlSerializer(typeof (ServiceFileSettings));

                TextReader reader = new StreamReader(filePath);

                try
                {
                    // Replaces the whole file-settings object, so no value from the previous one
                    // survives a successful load.
                    this._fileSettings = (ServiceFileSettings)fileSettingsSerializer.Deserialize(reader);

                    // The path is recorded in the registry part only after deserialization
                    // succeeds.
                    this._registrySettings.ConfigFilePath = filePath;
                    this._fileSettings.Loaded = true;
                }
                catch (InvalidOperationException ex)
                {
                    this._fileSettings.Reset();
                    
                    throw new LoadSettingsException(ex.Message, ex);
                }
                finally
                {
                    fileSettingsSerializer = null;
                    // Runs on success and failure, so the file is closed either way.
                    reader.Close();
                }
            }
            else
            {
                throw new LoadSettingsException(string.Format(System.Globalization.CultureInfo.CurrentCulture, ConfigProgram.GetLocalizedString("FileNotExist"), filePath));
            }
        }

        /// <summary>
        /// StreamWriter creates the file or overwrites an existing one. Each listed failure to open
        /// it is rethrown from the finally block as SaveSettingsException, so callers catch one
        /// type. Errors during serialization are not wrapped.
        /// </summary>
        public void SaveFileSettings(string filePath)
        {
            var fileSettingsSerializer = new XmlSerializer(typeof (ServiceFileSettings));

            TextWriter writer = null;

            Exception streamCreationException = null;

            try
            {
                writer = new StreamWriter(filePath);
            }
            catch (UnauthorizedAccessException e)
            {
                streamCreationException = e;
            }
            catch (ArgumentException e)
            {
                streamCreationException = e;
            }
            catch (DirectoryNotFoundException e)
            {
                streamCreationException = e;
            }
            catch (PathTooLongException e)
            {
                streamCreationException = e;
            }
            catch (IOException e)
            {
                streamCreationException = e;
            }
            catch (System.Security.SecurityException e)
            {
                streamCreationException = e;
            }
            finally
            {
                // The finally block runs on success too, so it throws only when a stream error was
                // captured above.
                if (streamCreationException != null)
                {
                    fileSettingsSerializer = null;
                    throw new SaveSettingsException(streamCreationException.Message, streamCreationException);
                }
            }

            fileSettingsSerializer.Serialize(writer, this._fileSettings);
            writer.Close();
            writer.Dispose();
        }
    }
}
