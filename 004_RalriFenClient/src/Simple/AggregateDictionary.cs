/*
 * Builds a read-only, name-keyed map of aggregates on top of a private Dictionary and exposes it
 * as an IDictionary. The constructor fills the map once. Each lookup forwards to the inner
 * dictionary. Each member that would add, replace, remove or clear entries is an explicit
 * interface member that throws NotSupportedException, so the contents never change after
 * construction.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace RalriFen.Client.Simple
{
	/// <summary>
	/// Represents a collection of <see cref="Aggregate"/> instances keyed on the name of the aggregate.
	/// </summary>
	public sealed class AggregateDictionary : IDictionary<string, Aggregate>
	{
		/// <summary>
		/// The standard dictionary implementation that is being forwarded to.
		/// </summary>
		private readonly Dictionary<string, Aggregate> dict = new Dictionary<string, Aggregate>();

		/// <summary>
		/// Initialises a new instance of the <see cref="AggregateDictionary"/> class.
		/// </summary>
		/// <param name="aggregates">The aggregates to populate the dictionary with.</param>
		internal AggregateDictionary(IEnumerable<Aggregate> aggregates)
		{
			// The input sequence is enumerated once, in order, and an empty sequence gives an
			// empty dictionary.
			foreach (Aggregate aggregate in aggregates)
			{
				// Dictionary.Add throws ArgumentException if two aggregates share a name, and
				// ArgumentNullException if a name is null, so construction fails rather than
				// keeping one of them. Keys use the default ordinal string comparer, so lookups
				// are case-sensitive.
				dict.Add(aggregate.Name, aggregate);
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
	
		public ICollection<Aggregate> Values
		{
			get
			{
				return dict.Values;
			}
		}
	
		#endregion
		#region 'IDictionary<string,Aggregate>' Forwards

		/// <summary>
		/// Reports read-only to generic collection callers, which matches the throwing mutators
		/// below.
		/// </summary>
		bool ICollection<KeyValuePair<string, Aggregate>>.IsReadOnly
		{
			get
			{
				return true;
			}
		}
		
		/// <summary>
		/// Get-only on the public surface. An unknown key makes the inner dictionary throw
		/// KeyNotFoundException, whereas TryGetValue returns false.
		/// </summary>
		public Aggregate this[string key]
		{
			get
			{
				return dict[key];
			}
		}
		
		/// <summary>
		/// The interface requires a setter, and this one exists only to reject writes.
		/// </summary>
		Aggregate IDictionary<string, Aggregate>.this[string key]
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
		
		public bool TryGetValue(string key, out Aggregate value)
		{
			return dict.TryGetValue(key, out value);
		}
		
		void IDictionary<string, Aggregate>.Add(string key, Aggregate value)
		{
			throw new NotSupportedException();
		}
		
		bool IDictionary<string, Aggregate>.Remove(string key)
		{
			throw new NotSupportedException();
		}
		
		void ICollection<KeyValuePair<string, Aggregate>>.Add(KeyValuePair<string, Aggregate> item)
		{
			throw new NotSupportedException();
		}
		
		void ICollection<KeyValuePair<string, Aggregate>>.Clear()
		{
			throw new NotSupportedException();
		}
		
		bool ICollection<KeyValuePair<string, Aggregate>>.Remove(KeyValuePair<string, Aggregate> item)
		{
			throw new NotSupportedException();
		}
		
		bool ICollection<KeyValuePair<string, Aggregate>>.Contains(KeyValuePair<string, Aggregate> item)
		{
			return ((ICollection<KeyValuePair<string, Aggregate>>)dict).Contains(item);
		}
		
		void ICollection<KeyValuePair<string, Aggregate>>.CopyTo(KeyValuePair<string, Aggregate>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<string, Aggregate>>)dict).CopyTo(array, arrayIndex);
		}
		
		IEnumerator<KeyValuePair<string, Aggregate>> IEnumerable<KeyValuePair<string, Aggregate>>.GetEnumerator()
		{
			// The cast boxes the dictionary's struct enumerator. Pairs come back in whatever order
			// the inner dictionary yields them.
			return (IEnumerator<KeyValuePair<string, Aggregate>>)dict.GetEnumerator();
		}
	
		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable)dict).GetEnumerator();
		}

		#endregion
	}
}
