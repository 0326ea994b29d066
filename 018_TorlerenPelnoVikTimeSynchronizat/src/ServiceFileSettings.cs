using System;
using System.Collections.Generic;


namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
	/// <summary>
	/// Settings for the service that are saved in a configuration file.
	/// To be serialized by the XmlSerializer, all public properties must be read/write.
	/// </summary>
	public class ServiceFileSettings : IEquatable<ServiceFileSettings>, ICloneable
	{
		/// <summary>
		/// Default poll time (1 day).
		/// </summary>
		const Int32 _defaultPollTimeMinutes = 1440;

		/// <summary>
		/// Always replaced in both constructors, so it is never null once an instance exists.
		/// </summary>
		List<String> _timeSources = default(List<String>);
		bool _loaded = false;
		Int32 _pollTimeMinutes = _defaultPollTimeMinutes;
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ServiceFileSettings"/> class.
		/// </summary>
		public ServiceFileSettings()
		{
			_timeSources = new List<String>();
		}

		/// <summary>
		/// Duplicates the specified configuration.
		/// </summary>
		/// <param name="fromSettings">The settings to duplicate.</param>
		public ServiceFileSettings(ServiceFileSettings fromSettings)
		{
			_pollTimeMinutes = fromSettings._pollTimeMinutes;
			// Copies the list so that changes to the clone's time sources do not show up in the
			// original.
			_timeSources = new List<String>(fromSettings._timeSources);
			_loaded = fromSettings._loaded;
		}

		/// <summary>
		/// If the settings have been loaded.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public bool Loaded
		{
			get
			{
				return _loaded;
			}
			set
			{
				_loaded = value;
			}
		}
		
		/// <summary>
		/// Poll time in minutes.
		/// </summary>
		public Int32 PollTimeMinutes
		{
			get
			{
				return _pollTimeMinutes;
			}
			set
			{
				_pollTimeMinutes = value;
			}
		}

		/// <summary>
		/// Time sources to use.
		/// </summary>
		public List<String> TimeSources
		{
			// No setter, so XmlSerializer fills this list by adding to the instance from the
			// constructor; callers change the contents, never the reference.
			get
			{
				return _timeSources;
			}
		}
		
		/// <summary>
		/// Returns true if the settings are identical to the specified settings.
		/// </summary>
		public Boolean Equals(ServiceFileSettings other)
		{
			bool retval = false;
			if (other != null)
			{
				// Loaded is left out, so loaded and unloaded settings with the same values compare
				// equal.
				retval = _pollTimeMinutes.Equals(other._pollTimeMinutes) &&
						  CompareList<String>(_timeSources, other._timeSources);
			}
			return retval;
		}

		/// <summary>
		/// Creates a deep copy of the settings.
		/// </summary>
		/// <returns>A reference to a new instance of the cloned settings.</returns>
		public object Clone()
		{
			return new ServiceFileSettings(this);
		}
		
		/// <summary>
		/// Resets the settings to defaults.
		/// </summary>
		public void Reset()
		{
			_pollTimeMinutes = _defaultPollTimeMinutes;
			// Clears the list in place, so anyone holding the TimeSources reference sees it empty.
			_timeSources.Clear();
			_loaded = false;
		}

		#region Private Methods

		/// <summary>
		/// Returns true if the lists are equal.
		/// </summary>
		private static bool CompareList<T>(IList<T> listA, IList<T> listB) where T : IEquatable<T>
		{
			if ((listA == null) || (listB == null))
			{
				return false;
			}
			if (listA.Count != listB.Count)
			{
				return false;
			}

			bool equal = true;
			for (int i = 0; i < listA.Count; i++)
			{
				// Compares in order and with String.Equals, so the same sources in a different
				// order or case count as a change.
				if (!listA[ i ].Equals(listB[ i ]))
				{
					equal = false;
					break;
				}
			}
			return equal;
		}
		#endregion
	}
}
