/*
 * Wraps an int identifier in a value type that compares, hashes and formats exactly as the
 * underlying int does. Implicit conversions in both directions let plain ints be passed, assigned
 * and compared wherever an identifier is expected. Two sentinel values mark the empty identifier
 * and the root identifier.
 */
using System;
using System.Globalization;

namespace RalriFen.Client
{
	[Serializable]
	[System.ComponentModel.TypeConverter(typeof(AreaOfInterestIdTypeConverter))]
	public struct AreaOfInterestId: IEquatable<AreaOfInterestId>, IEquatable<int>, IFormattable
	{
		/// <summary>
		/// The default value of the struct leaves this at 0, so an uninitialized identifier equals
		/// Root rather than Null.
		/// </summary>
		private readonly int id;

		public AreaOfInterestId(int id)
		{
			this.id = id;
		}

		public static bool operator ==(AreaOfInterestId id1, AreaOfInterestId id2)
		{
			return id1.Equals(id2);
		}

		public static bool operator !=(AreaOfInterestId id1, AreaOfInterestId id2)
		{
			return !id1.Equals(id2);
		}

		public static bool operator ==(AreaOfInterestId id1, int id2)
		{
			return (int)id1 == id2;
		}

		public static bool operator !=(AreaOfInterestId id1, int id2)
		{
			return (int)id1 != id2;
		}

		public static implicit operator int(AreaOfInterestId id)
		{
			return id.id;
		}

		public static implicit operator AreaOfInterestId(int id)
		{
			return new AreaOfInterestId(id);
		}

		public bool Equals(AreaOfInterestId other)
		{
			return id == other.id;
		}

		public bool Equals(int other)
		{
			return id == other;
		}

		/// <summary>
		/// A boxed int with the same value also counts as equal, which matches GetHashCode
		/// returning the int's own hash.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj is AreaOfInterestId)
				return Equals((AreaOfInterestId)obj);

			if (obj is int)
				return Equals((int)obj);

			return false;
		}

		public override int GetHashCode()
		{
			return id.GetHashCode();
		}

		/// <summary>
		/// Uses the current culture, so the text can differ between machines; pass
		/// CultureInfo.InvariantCulture to the provider overload for stable output.
		/// </summary>
		public override string ToString()
		{
			return this.id.ToString(CultureInfo.CurrentCulture);
		}

		public string ToString(IFormatProvider provider)
		{
			return this.id.ToString(provider);
		}

		public string ToString(string format)
		{
			return this.id.ToString(format, CultureInfo.CurrentCulture);
		}

		public string ToString(string format, IFormatProvider formatProvider)
		{
			return this.id.ToString(format, formatProvider);
		}

		public int ToInt32()
		{
			return this.id;
		}

		public static readonly AreaOfInterestId Null = new AreaOfInterestId(-1);
		public static readonly AreaOfInterestId Root = new AreaOfInterestId(0);
	}
}
