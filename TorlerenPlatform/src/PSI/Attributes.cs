namespace Torleren.Platform.PSI
{
    /// <summary>
    /// The settings a subscription is made with.
    /// </summary>
    public enum AttributeId
    {
        UpdateRate,
        DeadBand,
        DeadBandRelative,
        SamplerType,
        Priority,
        /// <summary>Whether a change of quality alone is reported (name as the I/O servers spell it).</summary>
        QualityMondition
    }

    /// <summary>
    /// How a subscription samples its tag: on change (beyond the deadband), every period, or both.
    /// </summary>
    public enum SamplerType : byte
    {
        ExceptionOrCyclic = 2
    }

    public enum PSIPriority : byte
    {
        BelowNormal = 1
    }

    /// <summary>
    /// One subscription setting (the flag, whether it is mandatory, is not kept).
    /// </summary>
    public class PSIAttribute
    {
        public PSIAttribute(AttributeId id, IPSIValue value, bool mandatory)
        {
            Id = id;
            Value = value;
        }

        public AttributeId Id { get; private set; }

        public IPSIValue Value { get; private set; }
    }

    /// <summary>
    /// The configured properties of a tag.
    /// </summary>
    public enum PropertyId
    {
        NativeDataType,
        ArraySize
    }

    public class TagProperty
    {
        public TagProperty(IPSIValue value)
        {
            Value = value;
        }

        public IPSIValue Value { get; private set; }
    }
}
