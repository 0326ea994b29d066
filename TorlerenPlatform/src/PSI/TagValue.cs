namespace Torleren.Platform.PSI
{
    /// <summary>
    /// A value with its quality and times: when it was sampled, and when its quality and its
    /// value last changed. A default TagValue has no value.
    /// </summary>
    public struct TagValue
    {
        public TagValue(IPSIValue value, Quality quality, Timestamp timestamp) : this(value, quality, timestamp, timestamp, timestamp)
        {
        }

        public TagValue(IPSIValue value, Quality quality, Timestamp timestamp, Timestamp qualityTimestamp, Timestamp valueTimestamp) : this()
        {
            Value = value;
            Quality = quality;
            Timestamp = timestamp;
            QualityTimestamp = qualityTimestamp;
            ValueTimestamp = valueTimestamp;
        }

        public IPSIValue Value { get; private set; }

        public Quality Quality { get; private set; }

        public Timestamp Timestamp { get; private set; }

        public Timestamp QualityTimestamp { get; private set; }

        public Timestamp ValueTimestamp { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} {1} {2}", Value == null ? "<no value>" : Value.ToString(), Quality, Timestamp);
        }
    }
}
