using System;
using System.Globalization;
using System.IO;
using System.Text;
using RalriFen.Util;

namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// The writing twin of <see cref="ScxComReader"/>: serializes a request in the same wire format
    /// that the reader takes replies in.
    /// </summary>
    class ScxComWriter : BinaryWriter
    {
        public ScxComWriter(Stream stream)
            : base(stream, Encoding.Unicode)
        {
            PeerVersion = VersionNumber.CurrentVersion;
        }

        /// <summary>
        /// Version of the peer being written to.
        /// </summary>
        public VersionNumber PeerVersion { get; set; }

        /// <summary>A string: its length including the terminator, its characters and the terminator (0 alone when empty).</summary>
        public override void Write(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                Write(0);
                return;
            }
            Write(value.Length + 1);
            Write(value.ToCharArray());
            Write('\0');
        }

        public void WriteBOOL(bool value) { Write(value ? 1 : 0); }

        /// <summary>The length of the stream's next bytes, then the bytes themselves.</summary>
        public void Write(Stream stream, int length)
        {
            Write(length);
            byte[] buffer = new byte[8 * 1024];
            while (length != 0)
            {
                int bytesRead = stream.Read(buffer, 0, Math.Min(length, buffer.Length));
                if (bytesRead <= 0)
                    throw new EndOfStreamException();
                Write(buffer, 0, bytesRead);
                length -= bytesRead;
            }
        }

        public void Write(AccessControlList acl)
        {
            Write(acl.Count);
            foreach (AccessControlEntry entry in acl.Values)
            {
                Write(entry.UserName);
                Write((int)entry.Permissions.Permissions);
            }
            WriteBOOL(acl.InheritedFromParent);
        }

        /// <summary>The time zone in its native layout.</summary>
        public void Write(NativeMethods.TIME_ZONE_INFORMATION timeZone)
        {
            Write(timeZone.Bias);
            WriteFixedLengthString(timeZone.StandardName, 32);
            Write(timeZone.StandardDate);
            Write(timeZone.StandardBias);
            WriteFixedLengthString(timeZone.DaylightName, 32);
            Write(timeZone.DaylightDate);
            Write(timeZone.DaylightBias);
        }

        public void WriteVariant(object value)
        {
            var array = value as Array;
            if (array != null)
            {
                VarType elementVt = ClrTypeToVarType(array.GetType().GetElementType());
                Write((short)(VarType.Array | elementVt));
                Write(1);
                Write(0);
                Write(array.Length - 1);
                Write((short)elementVt);
                foreach (object element in array)
                {
                    if (elementVt == VarType.Variant)
                        WriteVariant(element);
                    else
                        WriteVariantContent(elementVt, element);
                }
                return;
            }

            VarType vt = value == null ? VarType.Empty : ClrTypeToVarType(value.GetType());
            Write((short)vt);
            WriteVariantContent(vt, value);
        }

        void Write(NativeMethods.SYSTEMTIME time)
        {
            Write(time.wYear);
            Write(time.wMonth);
            Write(time.wDayOfWeek);
            Write(time.wDay);
            Write(time.wHour);
            Write(time.wMinute);
            Write(time.wSecond);
            Write(time.wMilliseconds);
        }

        void WriteFixedLengthString(string value, int length)
        {
            var chars = new char[length];
            (value ?? string.Empty).CopyTo(0, chars, 0, Math.Min(length - 1, (value ?? string.Empty).Length));
            Write(chars);
        }

        static VarType ClrTypeToVarType(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return VarType.Boolean;
                case TypeCode.SByte: return VarType.SByte;
                case TypeCode.Int16: return VarType.Short;
                case TypeCode.Int32: return VarType.Int;
                case TypeCode.Int64: return VarType.Long;
                case TypeCode.Byte: return VarType.Byte;
                case TypeCode.UInt16: return VarType.UShort;
                case TypeCode.UInt32: return VarType.UInt;
                case TypeCode.UInt64: return VarType.ULong;
                case TypeCode.Single: return VarType.Float;
                case TypeCode.Double: return VarType.Double;
                case TypeCode.DateTime: return VarType.DateTime;
                case TypeCode.String: return VarType.String;
            }
            if (type == typeof(DateTimeOffset))
                return VarType.DateTime;
            if (type == typeof(object))
                return VarType.Variant;
            throw new NotSupportedException(string.Format(CultureInfo.CurrentUICulture, ExceptionMessages.NotSupported_UnsupportedVarType, type));
        }

        void WriteVariantContent(VarType vt, object value)
        {
            switch (vt)
            {
                case VarType.Empty: break;
                case VarType.Boolean: Write((short)((bool)value ? -1 : 0)); break;
                case VarType.SByte: Write((sbyte)value); break;
                case VarType.Short: Write((short)value); break;
                case VarType.Int: Write((int)value); break;
                case VarType.Long: Write((long)value); break;
                case VarType.Byte: Write((byte)value); break;
                case VarType.UShort: Write((ushort)value); break;
                case VarType.UInt: Write((uint)value); break;
                case VarType.ULong: Write((ulong)value); break;
                case VarType.Float: Write((float)value); break;
                case VarType.Double: Write((double)value); break;
                case VarType.DateTime:
                    Write((value is DateTimeOffset ? ((DateTimeOffset)value).UtcDateTime : (DateTime)value).ToOADate());
                    break;
                case VarType.String:
                    var text = (string)value;
                    if (text.Length == 0)
                    {
                        Write(-1);
                        break;
                    }
                    Write(text.Length);
                    Write(text.ToCharArray());
                    break;
            }
        }
    }
}
