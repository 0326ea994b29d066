/*
 * Serializes request data for the link protocol as a BinaryWriter over UTF-16 text, with its own
 * overloads for strings, length-prefixed stream copies, access control lists, time zones and
 * variants. A variant is a 16-bit type code followed by content; an array adds a header and writes
 * each element either as a full variant or as bare content, depending on the element type. Strings
 * have two layouts: Write(string) counts a terminator in its length, while variant strings send
 * the bare length and no terminator.
 */
using System;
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
        /// <summary>
        /// Encoding.Unicode makes each char two bytes, little-endian.
        /// </summary>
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
            // Null and empty both become a lone Int32 0, so they look the same on the wire.
            if (string.IsNullOrEmpty(value))
            {
                Write(0);
                return;
            }
            // For "ab" this writes Int32 3, then 'a', 'b' and '\0' as six bytes, ten bytes in all.
            Write(value.Length + 1);
            Write(value.ToCharArray());
            Write('\0');
        }

        /// <summary>
        /// Unlike BinaryWriter.Write(bool), which writes one byte, this writes a four-byte Int32.
        /// </summary>
        public void WriteBOOL(bool value) { Write(value ? 1 : 0); }

        /// <summary>The length of the stream's next bytes, then the bytes themselves.</summary>
        public void Write(Stream stream, int length)
        {
            Write(length);
            // Copies in chunks of at most 8 KB; a length of 0 writes only the prefix, and a stream
            // that ends before length bytes throws EndOfStreamException.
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
            // Each entry is its user name in the string layout and its permissions as an Int32;
            // the inherit flag follows as a four-byte BOOL.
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
            // Each name takes exactly 32 chars (64 bytes): at most 31 are copied, so the last
            // stays '\0', and null counts as empty.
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
                // When the element type maps to Variant, each element is written as a full variant
                // with its own type code; otherwise only its content follows.
                VarType elementVt = VarTypeOf(array.GetType().GetElementType());
                Write((short)(VarType.Array | elementVt));
                // After the combined code come the Int32 values 1, 0 and Length-1, e.g. 1, 0, 2
                // for three elements or 1, 0, -1 for an empty array, then the element code alone.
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

            // Null maps to Empty, which writes the type code and no content.
            VarType vt = value == null ? VarType.Empty : VarTypeOf(value.GetType());
            Write((short)vt);
            WriteVariantContent(vt, value);
        }

        /// <summary>
        /// The VARTYPE of a CLR type; a type that has none is not supported, which the callers of
        /// SetProperty and InvokeMethod report as an argument of an unsupported type.
        /// </summary>
        static VarType VarTypeOf(Type type)
        {
            try
            {
                return VariantHelpers.ClrTypeToVarType(type);
            }
            catch (NotImplementedException e)
            {
                throw new NotSupportedException(ExceptionMessages.NotSupported_UnsupportedTypeForVariant, e);
            }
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
            // Text shorter than the field leaves the rest of the array as '\0' padding.
            var chars = new char[length];
            (value ?? string.Empty).CopyTo(0, chars, 0, Math.Min(length - 1, (value ?? string.Empty).Length));
            Write(chars);
        }

        void WriteVariantContent(VarType vt, object value)
        {
            switch (vt)
            {
                case VarType.Empty: break;
                // True is written as -1 and false as 0, the 16-bit VARIANT_BOOL convention.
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
                // The value must be a DateTimeOffset; it is converted to UTC and written as an OLE
                // Automation date double.
                case VarType.DateTime: Write(((DateTimeOffset)value).UtcDateTime.ToOADate()); break;
                case VarType.String:
                    var text = (string)value;
                    // An empty string is marked by -1, unlike Write(string), which writes 0; a
                    // non-empty one is its length and its chars with no terminator, e.g. "ab"
                    // gives 2, then four bytes.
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
