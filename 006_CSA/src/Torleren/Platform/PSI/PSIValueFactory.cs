namespace Torleren.Platform.PSI
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Makes values of a given element type from values of another: the value cache stores what the
    /// host sets in the type the cached value already has. Conversions are the invariant culture's
    /// and checked, so text that does not parse throws FormatException and a number out of the
    /// type's range OverflowException.
    /// </summary>
    internal static class PSIValueFactory
    {
        /// <summary>
        /// A single value of the element type converted from <paramref name="value"/>. A digital
        /// (Boolean) value also takes the text "1" or "0", the form the value cache writes it in.
        /// </summary>
        public static IPSIValue CreatePSIValue(TypeCode typeCode, object value)
        {
            Type type = ElementType(typeCode);
            return (IPSIValue)Activator.CreateInstance(typeof(PSIValue<>).MakeGenericType(type), ConvertElement(value, type));
        }

        /// <summary>
        /// A copy of the array value with the element at the first of <paramref name="indices"/>
        /// replaced by <paramref name="element"/>; an index outside the array throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static IPSIValue CreatePSIValueArray(IPSIValue array, int[] indices, IPSIValue element)
        {
            Type type = ElementType(array.TypeInformation);
            object[] elements = array.GetAsArray();
            elements[indices[0]] = element;
            Array values = Array.CreateInstance(type, elements.Length);
            for (int i = 0; i < elements.Length; i++)
                values.SetValue(ConvertElement(elements[i], type), i);
            return (IPSIValue)Activator.CreateInstance(typeof(PSIValueArray<>).MakeGenericType(type), values);
        }

        private static object ConvertElement(object value, Type type)
        {
            string text = value as string;
            if (type == typeof(bool) && (text == "1" || text == "0"))
                return text == "1";
            return ((IConvertible)value).ToType(type, CultureInfo.InvariantCulture);
        }

        private static Type ElementType(TypeCode typeCode)
        {
            switch (typeCode)
            {
                case TypeCode.Boolean: return typeof(bool);
                case TypeCode.Char: return typeof(char);
                case TypeCode.SByte: return typeof(sbyte);
                case TypeCode.Byte: return typeof(byte);
                case TypeCode.Int16: return typeof(short);
                case TypeCode.UInt16: return typeof(ushort);
                case TypeCode.Int32: return typeof(int);
                case TypeCode.UInt32: return typeof(uint);
                case TypeCode.Int64: return typeof(long);
                case TypeCode.UInt64: return typeof(ulong);
                case TypeCode.Single: return typeof(float);
                case TypeCode.Double: return typeof(double);
                case TypeCode.Decimal: return typeof(decimal);
                case TypeCode.DateTime: return typeof(DateTime);
                case TypeCode.String: return typeof(string);
                default: throw new NotSupportedException("A value has no element type " + typeCode + ".");
            }
        }
    }

    /// <summary>
    /// Element reads of a value that the value cache makes beside the platform's own.
    /// </summary>
    internal static class PSIValueExtensions
    {
        /// <summary>The element at the index as a Boolean (a number is true when it is not 0).</summary>
        public static bool GetAsBoolean(this IPSIValue value, int index)
        {
            return value.GetAsIPSIValue(index).ToBoolean(CultureInfo.InvariantCulture);
        }

        /// <summary>The element at the index as text in the given culture's format.</summary>
        public static string GetAsString(this IPSIValue value, int index, IFormatProvider provider)
        {
            return value.GetAsIPSIValue(index).ToString(provider);
        }
    }

    /// <summary>The data type of a tag: whether it is an array, and of how many elements.</summary>
    internal class TypeDescriptor
    {
        public TypeDescriptor(bool isArray, int arraySize)
        {
            IsArray = isArray;
            ArraySize = arraySize;
        }

        public bool IsArray { get; private set; }

        public int ArraySize { get; private set; }
    }
}
