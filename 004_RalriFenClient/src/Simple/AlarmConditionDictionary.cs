/*
 * Holds alarm conditions in a private Dictionary keyed on each condition's name and presents them
 * through the IDictionary interface as a fixed set. Entries are added only by the internal
 * constructor. Reads forward directly to the inner dictionary. Members that would change the
 * contents are hidden behind explicit interface implementations that throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace RalriFen.Client.Simple
{
	/// <summary>
	/// Represents a collection of <see cref="AlarmCondition"/> instances keyed on the name of the alarm condition.
	/// </summary>
	public sealed class AlarmConditionDictionary : IDictionary<string, AlarmCondition>
	{
		/// <summary>
		/// The standard dictionary implementation that is being forwarded to.
		/// </summary>
		private readonly Dictionary<string, AlarmCondition> dict = new Dictionary<string, AlarmCondition>();

		/// <summary>
		/// Initialises a new instance of the <see cref="AlarmConditionDictionary"/> class.
		/// </summary>
		/// <param name="alarmConditions">The alarm conditions to populate the dictionary with.</param>
		internal AlarmConditionDictionary(IEnumerable<AlarmCondition> alarmConditions)
		{
			// The sequence is walked once, and an empty one leaves the dictionary empty.
			foreach (AlarmCondition ac in alarmConditions)
			{
				// A repeated name makes Dictionary.Add throw ArgumentException, and a null name
				// makes it throw ArgumentNullException, so the constructor fails on either.
				// Lookups later compare names with the default case-sensitive comparer.
				dict.Add(ac.Name, ac);
			}
		}

		#region 'ICollection' Forwards
	
		public int Count
		{
			get
			{
				return dict.Count;
			}
		}
	
		#endregion		
		#region 'IDictionary' Forwards
	
		public ICollection<string> Keys
		{
			get
			{
				return dict.Keys;
			}
		}
	
		public ICollection<AlarmCondition> Values
		{
			get
			{
				return dict.Values;
			}
		}
	
		#endregion
		#region 'IDictionary<string,AlarmCondition>' Forwards

		/// <summary>
		/// Returns true to match the throwing Add, Remove and Clear members below.
		/// </summary>
		bool ICollection<KeyValuePair<string, AlarmCondition>>.IsReadOnly
		{
			get
			{
				return true;
			}
		}
		
		/// <summary>
		/// The public indexer has no setter. A missing name surfaces as KeyNotFoundException from
		/// the inner dictionary, while TryGetValue reports it by returning false.
		/// </summary>
		public AlarmCondition this[string key]
		{
			get
			{
				return dict[key];
			}
		}
		
		/// <summary>
		/// Explicit implementation so that interface callers still get an indexer, but assignment
		/// always throws.
		/// </summary>
		AlarmCondition IDictionary<string, AlarmCondition>.this[string key]
		{
			get
			{
				return dict[key];
			}
			set
			{
				throw new NotSupportedException();
			}
		}
		
		public bool ContainsKey(string key)
		{
			return dict.ContainsKey(key);
		}
		
		public bool TryGetValue(string key, out AlarmCondition value)
		{
			return dict.TryGetValue(key, out value);
		}
		
		void IDictionary<string, AlarmCondition>.Add(string key, AlarmCondition value)
		{
			throw new NotSupportedException();
		}
		
		bool IDictionary<string, AlarmCondition>.Remove(string key)
		{
			throw new NotSupportedException();
		}
		
		void ICollection<KeyValuePair<string, AlarmCondition>>.Add(KeyValuePair<string, AlarmCondition> item)
		{
			throw new NotSupportedException();
		}
		
		void ICollection<KeyValuePair<string, AlarmCondition>>.Clear()
		{
			throw new NotSupportedException();
		}
		
		bool ICollection<KeyValuePair<string, AlarmCondition>>.Remove(KeyValuePair<string, AlarmCondition> item)
		{
			throw new NotSupportedException();
		}
		
		bool ICollection<KeyValuePair<string, AlarmCondition>>.Contains(KeyValuePair<string, AlarmCondition> item)
		{
			// Matches on both key and value, comparing the value with the default equality
			// comparer for AlarmCondition, so a correct name paired with a different condition
			// object can return false.
			return ((ICollection<KeyValuePair<string, AlarmCondition>>)dict).Contains(item);
		}
		
		void ICollection<KeyValuePair<string, AlarmCondition>>.CopyTo(KeyValuePair<string, AlarmCondition>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<string, AlarmCondition>>)dict).CopyTo(array, arrayIndex);
		}
		
		IEnumerator<KeyValuePair<string, AlarmCondition>> IEnumerable<KeyValuePair<string, AlarmCondition>>.GetEnumerator()
		{
			// The struct enumerator is boxed by this cast, and the order follows the inner
			// dictionary.
			return (IEnumerator<KeyValuePair<string, AlarmCondition>>)dict.GetEnumerator();
		}
	
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable)dict).GetEnumerator();
		}

		#endregion
	}
}
