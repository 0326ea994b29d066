namespace Torleren.Platform.PSI
{
    using System;

    /// <summary>
    /// A point in time as a UTC file time (100 ns ticks since 1601), the form the I/O servers and
    /// the OPC clients both carry; it converts to and from that number without loss.
    /// </summary>
    public struct Timestamp : IEquatable<Timestamp>
    {
        private readonly long _fileTimeUtc;

        public Timestamp(long fileTimeUtc)
        {
            _fileTimeUtc = fileTimeUtc;
        }

        public static Timestamp Now
        {
            get { return new Timestamp(DateTime.UtcNow.ToFileTimeUtc()); }
        }

        public static implicit operator long(Timestamp timestamp)
        {
            return timestamp._fileTimeUtc;
        }

        public static implicit operator Timestamp(long fileTimeUtc)
        {
            return new Timestamp(fileTimeUtc);
        }

        public bool Equals(Timestamp other)
        {
            return _fileTimeUtc == other._fileTimeUtc;
        }

        public override bool Equals(object obj)
        {
            return obj is Timestamp && Equals((Timestamp)obj);
        }

        public override int GetHashCode()
        {
            return _fileTimeUtc.GetHashCode();
        }

        public override string ToString()
        {
            return _fileTimeUtc <= 0 ? "0" : DateTime.FromFileTimeUtc(_fileTimeUtc).ToString("o");
        }
    }
}
