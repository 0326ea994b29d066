using System;
using Microsoft.Win32;


namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
	/// <summary>
	/// Settings for the service that are saved in the registry.
	/// </summary>
	public class ServiceRegistrySettings : IEquatable<ServiceRegistrySettings>, ICloneable
	{
		/// <summary>
		/// Name of the 'Config' key that holds the service's settings.
		/// </summary>
		public const String RegServiceConfigKey = "Config";

		/// <summary>
		/// Time service registry path.
		/// </summary>
		public const String RegServicePath = @"System\CurrentControlSet\Services\TimeSyncService";

		/// <summary>
		/// Time service setting path.
		/// </summary>
		public const String RegServiceConfigPath = @"System\CurrentControlSet\Services\TimeSyncService\Config";
		
		/// <summary>
		/// Registry key value for the name of the configuration file.
		/// </summary>
		public const String RegValueConfigFilePath = "ConfigFilePath";

		/// <summary>
		/// Registry key value for the last synchronize time.
		/// </summary>
		public const String RegValueLastSyncTime = "LastSyncTime";

		/// <summary>
		/// Registry key value for synchronize the time of this pc.
		/// </summary>
		public const String RegValueTimeClientEnabled = "TimeClientEnabled";

		/// <summary>
		/// Registry key value for whether we log Information events in Event Log.
		/// </summary>
		public const String RegValueLogInformation = "LogInformationEvents";
		/// <summary>
		/// Registry key value for the time service port.
		/// </summary>
		public const String RegValueServicePort = "ServicePort";

		Boolean _timeClientEnabled = false;
		Boolean _logInformationEvents = false;
		Int32 _servicePort = 0;
		Boolean _loaded = false;
		String _configFilePath = "";

		readonly static Object _registryAccessLock = new Object();

		/// <summary>
		/// Settings has been loaded.
		/// </summary>
		public Boolean Loaded
		{
			get
			{
				return _loaded;
			}
		}

		/// <summary>
		/// Whether or not this machine's time is synchronized.
		/// </summary>
		public Boolean TimeClientEnabled
		{
			get
			{
				return _timeClientEnabled;
			}
			set
			{
				_timeClientEnabled = value;
			}
		}

		/// <summary>
		/// Port used by the service.
		/// </summary>
		public Int32 ServicePort
		{
			get
			{
				return _servicePort;
			}
			set
			{
				_servicePort = value;
			}
		}

		/// <summary>
		/// Path of the configuration file to load.
		/// </summary>
		public String ConfigFilePath
		{
			get
			{
				return _configFilePath;
			}
			set
			{
				_configFilePath = value;
			}
		}

		/// <summary>
		/// Whether or not to log all Information events to Event Log.
		/// </summary>
		public Boolean LogInformationEvents
		{
			get
			{
				return _logInformationEvents;
			}
			set
			{
				_logInformationEvents = value;
			}
		}

		/// <summary>
		/// The last time this PC synchronized time.
		/// </summary>
		public DateTime LastSyncTime
		{
			get
			{
				// DateTime.MinValue means no sync time is stored or the key could not be read.
				DateTime retval = DateTime.MinValue;
				String value = GetServiceRegistrySetting(RegValueLastSyncTime);
				if (value.Length > 0)
				{
					// The value is stored as a QWord from DateTime.ToBinary, so the kind and ticks
					// survive a round trip through the registry.
					retval = DateTime.FromBinary(Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture));
				}
				return retval;
			}
			set
			{
				// Written straight to the registry at once, not kept in a field, so Save, Equals
				// and Clone do not cover it.
				SetServiceRegistrySetting(RegValueLastSyncTime, value.ToBinary(), RegistryValueKind.QWord);
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ServiceRegistrySettings"/> class.
		/// </summary>
		public ServiceRegistrySettings()
		{
		}

		/// <summary>
		/// Duplicates the specified configuration.
		/// </summary>
		/// <param name="fromSettings">The settings to duplicate.</param>
		public ServiceRegistrySettings(ServiceRegistrySettings fromSettings)
		{
			if (fromSettings == null)
			{
				throw new ArgumentNullException("fromSettings");
			}

			ConfigFilePath = fromSettings.ConfigFilePath;
			LogInformationEvents = fromSettings.LogInformationEvents;
			TimeClientEnabled = fromSettings.TimeClientEnabled;
			ServicePort = fromSettings.ServicePort;
			// LastSyncTime is not copied because it lives only in the registry.
			_loaded = fromSettings._loaded;
		}
		

		#region Public Methods
		/// <summary>
		/// Returns true if the settings are identical to the specified settings.
		/// </summary>
		public Boolean Equals(ServiceRegistrySettings other)
		{
			bool retval = false;
			if (other != null)
			{
				// ConfigFilePath may be null if set so, which would throw here; Load always sets
				// it to a string.
				retval = ConfigFilePath.Equals(other.ConfigFilePath) &&
						 (LogInformationEvents == other.LogInformationEvents) &&
						 (TimeClientEnabled == other.TimeClientEnabled) &&
						 (ServicePort == other.ServicePort);
			}
			return retval;
		}

		/// <summary>
		/// Creates a deep copy of the settings.
		/// </summary>
		/// <returns>A reference to a new instance of the cloned settings.</returns>
		public Object Clone()
		{
			return new ServiceRegistrySettings(this);
		}

		/// <summary>
		/// Loads settings from the registry.
		/// </summary>
		public void Load()
		{
			ConfigFilePath = GetServiceRegistrySetting(RegValueConfigFilePath);
			// A missing value reads as an empty string, so these flags default to false.
			LogInformationEvents = (GetServiceRegistrySetting(RegValueLogInformation) == "1");
			TimeClientEnabled = (GetServiceRegistrySetting(RegValueTimeClientEnabled) == "1");
			// If the value is missing or not a number, TryParse leaves the port at 0.
			int.TryParse(GetServiceRegistrySetting(RegValueServicePort), out _servicePort);
			_loaded = true;
		}

		/// <summary>
		/// Saves all but the client-controlled settings.
		/// </summary>
		public void Save()
		{
			SetServiceRegistrySetting(RegValueConfigFilePath, ConfigFilePath, RegistryValueKind.String);
			// A "1" or "0" string is passed with the DWord kind; RegistryKey.SetValue converts it
			// to a number, which Load then reads back through ToString.
			SetServiceRegistrySetting(RegValueLogInformation, (LogInformationEvents ? "1" : "0"), RegistryValueKind.DWord);
			SetServiceRegistrySetting(RegValueTimeClientEnabled, (TimeClientEnabled ? "1" : "0"), RegistryValueKind.DWord);
			SetServiceRegistrySetting(RegValueServicePort, ServicePort, RegistryValueKind.DWord);
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Retrieves the specified setting from the service's registry key.
		/// </summary>
		/// <param name="settingKeyName">The key to read from.</param>
		private static String GetServiceRegistrySetting(String settingKeyName)
		{
			// Static lock, so reads and writes from all instances are serialized.
			lock (_registryAccessLock)
			{
				String value = "";

				try
				{
					// Every failure listed below yields an empty string, so a missing key and a
					// missing value look the same to callers.
					RegistryKey key = Registry.LocalMachine.OpenSubKey(RegServiceConfigPath);
					if (key != null)
					{
						object ovalue;
						ovalue = key.GetValue(settingKeyName);
						key.Close();
						if (ovalue != null)
						{
							value = ovalue.ToString();
						}
					}
				}
				catch (ArgumentNullException)
				{
				}
				catch (ArgumentException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
				catch (System.IO.IOException)
				{
				}
				return value;
			}
		}

		/// <summary>
		/// Saves the specified setting to the service's registry key.
		/// </summary>
		/// <param name="settingKeyName">The key to save to.</param>
		/// <param name="value">The value to set.</param>
		private static void SetServiceRegistrySetting(String settingKeyName, Object value, RegistryValueKind kind)
		{
			lock (_registryAccessLock)
			{
				Exception ex = null;

				try
				{
					// If the Config key does not exist the write is skipped without error; this
					// method never creates the key.
					RegistryKey key = Registry.LocalMachine.OpenSubKey(RegServiceConfigPath, true);
					if (key != null)
					{
						key.SetValue(settingKeyName, value, kind);
						key.Close();
					}
				}
				catch (ObjectDisposedException e)
				{
					ex = e;
				}
				catch (System.Security.SecurityException e)
				{
					ex = e;
				}
				if (ex != null)
				{
					// Only disposal and security failures are wrapped; other exceptions, such as
					// UnauthorizedAccessException, reach the caller unchanged.
					throw new SaveSettingsException(ex.Message, ex);
				}
			}
		}
		#endregion
	}
}
