/*
 * Holds tag values of one IConvertible element type, either as a single element or as an array,
 * behind one interface. The abstract base builds every read, conversion, equality and string form
 * on the three members each subclass supplies: IsArray, ArraySize and GetElement. The two
 * subclasses therefore only store their data. Conversions go through Convert with the invariant
 * culture and read index 0 unless told otherwise, and the IConvertible members forward to the
 * single element so a value can be handed straight to Convert methods.
 */
namespace Torleren.Platform.PSI
{
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// A tag value: one element or an array of elements of one type. Conversions read one
    /// element (index 0 by default); as an <see cref="IConvertible"/> the value converts its
    /// single element, so <c>Convert.ChangeType(value, value.TypeInformation)</c> unwraps it.
    /// </summary>
    public interface IPSIValue : IConvertible
    {
        /// <summary>
        /// Separates a one-element array from a single value: both have ArraySize 1, but only the
        /// array reports true, and Equals and ToString depend on that.
        /// </summary>
        bool IsArray { get; }

        /// <summary>The number of elements; 1 for a single value.</summary>
        int ArraySize { get; }

        /// <summary>The type of the element(s).</summary>
        TypeCode TypeInformation { get; }

        /// <summary>The elements, boxed; a single value gives one element.</summary>
        object[] GetAsArray();

        /// <summary>One element as a single value of the same type.</summary>
        IPSIValue GetAsIPSIValue(int index);

        string GetAsString(int index = 0);

        short GetAsInt16(int index = 0);

        int GetAsInt32(int index = 0);

        uint GetAsUInt32(int index = 0);

        double GetAsDouble(int index = 0);
    }

    /// <summary>
    /// The element access and conversions shared by single values and arrays.
    /// </summary>
    public abstract class PSIValueBase<T> : IPSIValue where T : IConvertible, IComparable<T>
    {
        public abstract bool IsArray { get; }

        public abstract int ArraySize { get; }

        public TypeCode TypeInformation
        {
            // Comes from T alone, so PSIValue<int> and PSIValueArray<int> both report
            // TypeCode.Int32.
            get { return Type.GetTypeCode(typeof(T)); }
        }

        /// <summary>The element at the index; throws IndexOutOfRangeException outside the value.</summary>
        public abstract T GetElement(int index);

        public object[] GetAsArray()
        {
            // Boxes each element in index order; an empty array gives an empty object array.
            return Enumerable.Range(0, ArraySize).Select(i => (object)GetElement(i)).ToArray();
        }

        public IPSIValue GetAsIPSIValue(int index)
        {
            // The result is always a single value, even when the element comes from an array.
            return new PSIValue<T>(GetElement(index));
        }

        public string GetAsString(int index = 0)
        {
            // The invariant culture makes a double 1.5 read as "1.5" whatever the thread's culture
            // is.
            return Convert.ToString(GetElement(index), CultureInfo.InvariantCulture);
        }

        public short GetAsInt16(int index = 0)
        {
            // Convert throws OverflowException when the element does not fit, e.g. a double
            // 40000.0; a double in range is rounded to the nearest whole number.
            return Convert.ToInt16(GetElement(index), CultureInfo.InvariantCulture);
        }

        public int GetAsInt32(int index = 0)
        {
            return Convert.ToInt32(GetElement(index), CultureInfo.InvariantCulture);
        }

        public uint GetAsUInt32(int index = 0)
        {
            return Convert.ToUInt32(GetElement(index), CultureInfo.InvariantCulture);
        }

        public double GetAsDouble(int index = 0)
        {
            return Convert.ToDouble(GetElement(index), CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            var other = obj as PSIValueBase<T>;
            // The cast fails for another element type, so PSIValue<int>(1) never equals
            // PSIValue<long>(1); a single value and a one-element array differ through IsArray.
            if (other == null || other.IsArray != IsArray || other.ArraySize != ArraySize)
                return false;
            for (int i = 0; i < ArraySize; i++)
            {
                // Elements are compared with CompareTo rather than Equals, so equality follows T's
                // ordering.
                if (GetElement(i).CompareTo(other.GetElement(i)) != 0)
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Only the first element is hashed, which keeps equal values hashing alike; the size
            // check stops an empty array from calling GetElement(0), which would throw.
            return ArraySize == 0 ? 0 : GetElement(0).GetHashCode();
        }

        public override string ToString()
        {
            // An array prints as braces around comma-separated elements, e.g. {1,2,3}; a single
            // value prints as GetAsString(0).
            return IsArray ? "{" + string.Join(",", GetAsArray().Select(e => Convert.ToString(e, CultureInfo.InvariantCulture))) + "}" : GetAsString();
        }

        #region IConvertible (the single element)

        private IConvertible Single
        {
            get
            {
                // A single value always passes, and so does an array of exactly one element; an
                // empty or longer array throws.
                if (ArraySize != 1 && IsArray)
                    throw new InvalidCastException("An array value has no single element to convert.");
                return GetElement(0);
            }
        }

        /// <summary>
        /// Convert.ChangeType(new PSIValue&lt;int&gt;(5), typeof(double)) gives 5.0 through these
        /// members, by way of the element.
        /// </summary>
        public TypeCode GetTypeCode() { return TypeInformation; }
        public bool ToBoolean(IFormatProvider provider) { return Single.ToBoolean(provider); }
        public byte ToByte(IFormatProvider provider) { return Single.ToByte(provider); }
        public char ToChar(IFormatProvider provider) { return Single.ToChar(provider); }
        public DateTime ToDateTime(IFormatProvider provider) { return Single.ToDateTime(provider); }
        public decimal ToDecimal(IFormatProvider provider) { return Single.ToDecimal(provider); }
        public double ToDouble(IFormatProvider provider) { return Single.ToDouble(provider); }
        public short ToInt16(IFormatProvider provider) { return Single.ToInt16(provider); }
        public int ToInt32(IFormatProvider provider) { return Single.ToInt32(provider); }
        public long ToInt64(IFormatProvider provider) { return Single.ToInt64(provider); }
        public sbyte ToSByte(IFormatProvider provider) { return Single.ToSByte(provider); }
        public float ToSingle(IFormatProvider provider) { return Single.ToSingle(provider); }
        public string ToString(IFormatProvider provider) { return Single.ToString(provider); }
        public object ToType(Type conversionType, IFormatProvider provider) { return Single.ToType(conversionType, provider); }
        public ushort ToUInt16(IFormatProvider provider) { return Single.ToUInt16(provider); }
        public uint ToUInt32(IFormatProvider provider) { return Single.ToUInt32(provider); }
        public ulong ToUInt64(IFormatProvider provider) { return Single.ToUInt64(provider); }

        #endregion
    }

    /// <summary>A single value.</summary>
    public class PSIValue<T> : PSIValueBase<T> where T : IConvertible, IComparable<T>
    {
        private readonly T _value;

        public PSIValue(T value)
        {
            _value = value;
        }

        public T Value
        {
            get { return _value; }
        }

        public override bool IsArray
        {
            get { return false; }
        }

        public override int ArraySize
        {
            get { return 1; }
        }

        public override T GetElement(int index)
        {
            // Only index 0 exists, and any other index throws the same exception an array gives
            // outside its bounds.
            if (index != 0)
                throw new IndexOutOfRangeException();
            return _value;
        }
    }

    /// <summary>An array value; it keeps its own copy of the elements.</summary>
    public class PSIValueArray<T> : PSIValueBase<T> where T : IConvertible, IComparable<T>
    {
        private readonly T[] _values;

        public PSIValueArray(T[] values)
        {
            if (values == null)
                throw new ArgumentNullException("values");
            // Equals and GetHashCode stay stable even after the caller changes its own array.
            _values = (T[])values.Clone();
        }

        public override bool IsArray
        {
            get { return true; }
        }

        public override int ArraySize
        {
            get { return _values.Length; }
        }

        public override T GetElement(int index)
        {
            // The array's own bounds check supplies the IndexOutOfRangeException, including for
            // negative indices.
            return _values[index];
        }
    }
}
