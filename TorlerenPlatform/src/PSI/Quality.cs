namespace Torleren.Platform.PSI
{
    using System;

    /// <summary>
    /// Why a value is bad beyond what the OPC status bits say; kept in the quality next to them.
    /// </summary>
    public enum QualityExtendedSubstatus : ushort
    {
        None = 0,
        TagNotFound = 1,
        TagNameNotValid = 2,
        CommsFailure = 3,
        NotAuthorised = 4
    }

    /// <summary>
    /// The quality of a tag value. The low 16 bits (<see cref="Generic"/>) are the OPC quality
    /// word: bits 7-6 the status (00 bad, 01 uncertain, 11 good), bits 5-2 the substatus, bits
    /// 1-0 the limit, bits 15-8 vendor bits. The next 16 bits hold the extended substatus.
    /// </summary>
    public struct Quality : IEquatable<Quality>
    {
        private const ushort StatusMask = 0xC0;
        private const ushort StatusGood = 0xC0;
        private const ushort StatusUncertain = 0x40;

        public static readonly Quality GoodGeneral = new Quality(0xC0);
        public static readonly Quality BadConfigurationError = new Quality(0x04);
        public static readonly Quality BadCommsFailure = new Quality(0x18, QualityExtendedSubstatus.CommsFailure);
        public static readonly Quality BadOutOfService = new Quality(0x1C);
        public static readonly Quality BadWaitingForInitialData = new Quality(0x20);
        public static readonly Quality BadTagNotFound = new Quality(0x04, QualityExtendedSubstatus.TagNotFound);

        private readonly ulong _value;

        /// <summary>A quality from an OPC quality word, with no extended substatus.</summary>
        public Quality(ushort generic) : this(generic, QualityExtendedSubstatus.None)
        {
        }

        public Quality(ushort generic, QualityExtendedSubstatus extendedSubstatus)
        {
            _value = generic | ((ulong)extendedSubstatus << 16);
        }

        /// <summary>The whole quality as one number (OPC word and extended substatus).</summary>
        public ulong QualityValue
        {
            get { return _value; }
        }

        /// <summary>The OPC quality word.</summary>
        public ushort Generic
        {
            get { return (ushort)(_value & 0xFFFF); }
        }

        public QualityExtendedSubstatus ExtendedSubstatus
        {
            get { return (QualityExtendedSubstatus)((_value >> 16) & 0xFFFF); }
        }

        public bool IsGood
        {
            get { return (Generic & StatusMask) == StatusGood; }
        }

        public bool IsUncertain
        {
            get { return (Generic & StatusMask) == StatusUncertain; }
        }

        public bool IsBad
        {
            get { return (Generic & StatusMask) == 0; }
        }

        public static bool operator ==(Quality a, Quality b)
        {
            return a._value == b._value;
        }

        public static bool operator !=(Quality a, Quality b)
        {
            return a._value != b._value;
        }

        public bool Equals(Quality other)
        {
            return _value == other._value;
        }

        public override bool Equals(object obj)
        {
            return obj is Quality && Equals((Quality)obj);
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public override string ToString()
        {
            string status = IsGood ? "Good" : IsUncertain ? "Uncertain" : "Bad";
            return string.Format("{0} (0x{1:X4}){2}", status, Generic, ExtendedSubstatus == QualityExtendedSubstatus.None ? "" : " " + ExtendedSubstatus);
        }
    }
}
