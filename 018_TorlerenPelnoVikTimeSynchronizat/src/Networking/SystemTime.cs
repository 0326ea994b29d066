/*
 * Holds a time as eight 16-bit fields and converts it to and from a 16-byte little-endian buffer.
 * ToBytes and FromBytes use the same field order, so each reverses the other.
 */
using System;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik.TimeSynchronization.Networking
{
    /// <summary>
    /// A time as the time service sends it: the SYSTEMTIME layout, eight 16-bit fields, in UTC.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
    {
        public const int Size = 16;

        public ushort Year;
        public ushort Month;
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Milliseconds;

        /// <summary>The 16 bytes of the time on the wire, little-endian.</summary>
        public byte[] ToBytes()
        {
            var bytes = new byte[Size];
            // This order fixes the layout: field i takes bytes 2i and 2i+1, so Hour takes bytes 8
            // and 9.
            ushort[] fields = { Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds };
            for (int i = 0; i < fields.Length; i++)
            {
                // The low byte comes first: 2024 (0x07E8) is written as 0xE8, then 0x07.
                bytes[2 * i] = (byte)fields[i];
                bytes[2 * i + 1] = (byte)(fields[i] >> 8);
            }

            return bytes;
        }

        public static SystemTime FromBytes(byte[] bytes)
        {
            // Only bytes 0 to 15 are read; extra bytes are ignored, and an array shorter than 16
            // bytes throws IndexOutOfRangeException.
            Func<int, ushort> field = i => (ushort)(bytes[2 * i] | (bytes[2 * i + 1] << 8));
            return new SystemTime
            {
                Year = field(0), Month = field(1), DayOfWeek = field(2), Day = field(3),
                Hour = field(4), Minute = field(5), Second = field(6), Milliseconds = field(7)
            };
        }
    }
}
