/*
 * Gives object identifiers their own int-backed value type, with equality, hashing and formatting
 * all forwarded to the wrapped int. Ints convert to and from it implicitly, and Null (-1) and Root
 * (0) are fixed sentinels.
 */
using System;
using System.Globalization;

namespace RalriFen.Client
{
	[Serializable]
	[System.ComponentModel.TypeConverter(typeof(ObjectIdTypeConverter))]
	public struct ObjectId: IEquatable<ObjectId>, IEquatable<int>, IFormattable
	{
		/// <summary>
		/// A zero-initialized ObjectId, such as a fresh array element or default(ObjectId), holds 0
		/// and so compares equal to Root, not Null.
		/// </summary>
		private readonly int id;

		public ObjectId(int id)
		{
			this.id = id;
		}

		public static bool operator ==(ObjectId id1, ObjectId id2)
		{
			return id1.Equals(id2);
		}

		public static bool operator !=(ObjectId id1, ObjectId id2)
		{
			return !id1.Equals(id2);
		}

		/// <summary>
		/// Compares against a raw int through the implicit conversion; for example, ObjectId.Null
		/// == -1 is true.
		/// </summary>
		public static bool operator ==(ObjectId id1, int id2)
		{
			return (int)id1 == id2;
		}

		public static bool operator !=(ObjectId id1, int id2)
		{
			return (int)id1 != id2;
		}

		public static implicit operator int(ObjectId id)
		{
			return id.id;
		}

		public static implicit operator ObjectId(int id)
		{
			return new ObjectId(id);
		}

		public bool Equals(ObjectId other)
		{
			return id == other.id;
		}

		public bool Equals(int other)
		{
			return id == other;
		}

		public override bool Equals(object obj)
		{
			if (obj is ObjectId)
				return Equals((ObjectId)obj);

			if (obj is int)
				return Equals((int)obj);

			return false;
		}

		public override int GetHashCode()
		{
			return id.GetHashCode();
		}

		public override string ToString()
		{
			return this.id.ToString(CultureInfo.CurrentCulture);
		}

		public string ToString(IFormatProvider provider)
		{
			return this.id.ToString(provider);
		}

		/// <summary>
		/// Format strings are the standard int ones; for example, "D4" on an id of 7 gives "0007".
		/// </summary>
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

		public static readonly ObjectId Null = new ObjectId(-1);
		public static readonly ObjectId Root = new ObjectId(0);
	}
}
