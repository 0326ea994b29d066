using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace RalriFen.Client
{
	/// <summary>
	/// Represents the severity level associated with an alarm.
	/// </summary>
	[DebuggerDisplay("{Priority} ({Description})")]
	public struct Severity : IEquatable<Severity>, IComparable<Severity>, IComparable
	{
		/// <summary>
		/// Gets the priority.
		/// </summary>
		public short Priority { get; internal set; }

		/// <summary>
		/// Gets a short description of the priority.
		/// </summary>
		public string Description { get; internal set; }

		#region 'Operators' Overrides

		public static bool operator ==(Severity severity1, Severity severity2)
		{
			return severity1.Equals(severity2);
		}

		public static bool operator !=(Severity severity1, Severity severity2)
		{
			return !severity1.Equals(severity2);
		}

		public static bool operator <(Severity severity1, Severity severity2)
		{
			return severity1.CompareTo(severity2) < 0;
		}

		public static bool operator <=(Severity severity1, Severity severity2)
		{
			return severity1.CompareTo(severity2) <= 0;
		}

		public static bool operator >(Severity severity1, Severity severity2)
		{
			return severity1.CompareTo(severity2) > 0;
		}

		public static bool operator >=(Severity severity1, Severity severity2)
		{
			return severity1.CompareTo(severity2) >= 0;
		}

		#endregion
		#region 'IEquatable<Severity>' Implementation

		/// <summary>
		/// Equality and ordering use Priority alone. Two values with the same priority but
		/// different descriptions are equal.
		/// </summary>
		public bool Equals(Severity other)
		{
			return this.Priority == other.Priority;
		}

		#endregion
		#region 'object' Overrides

		public override bool Equals(Object obj)
		{
			return (obj is Severity) && this.Equals((Severity)obj);
		}

		#endregion
		#region 'IComparable<Severity>' Implementation

		public int CompareTo(Severity other)
		{
			// A higher priority compares greater, so priority 500 > priority 250.
			return this.Priority.CompareTo(other.Priority);
		}

		#endregion
		#region 'object' Overrides

		public override int GetHashCode()
		{
			// The hash uses only Priority, consistent with Equals.
			return (int)this.Priority;
		}

		public override string ToString()
		{
			// A default-constructed Severity has a null Description, so this can return null.
			return this.Description;
		}

		#endregion
		#region 'IComparable' Implementation

		int IComparable.CompareTo(object obj)
		{
			if (obj == null)
			{
				// By IComparable convention, any Severity sorts after null.
				return 1;
			}
			if (!(obj is Severity))
			{
				throw new ArgumentException(ExceptionMessages.Argument_ObjectNotSeverity, "obj");
			}
			return this.CompareTo((Severity)obj);
		}

		#endregion
	}

    /// <summary>
    /// Represents a collection of <see cref="Severity"/> instances.
    /// </summary>
    public sealed class SeverityCollection : System.Collections.ObjectModel.ReadOnlyCollection<Severity>
    {
        /// <summary>
        /// Initialises a new instance of the <see cref="SeverityCollection"/> class given a list to copy.
        /// </summary>
        /// <param name="list">The list to copy.</param>
        internal SeverityCollection(IList<Severity> list) 
            : base(list)
        {
        }
    }
}
