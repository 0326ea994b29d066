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
        Exception = 0,
        Cyclic = 1,
        ExceptionOrCyclic = 2
    }

    public enum PSIPriority : byte
    {
        Low = 0,
        BelowNormal = 1,
        Normal = 2,
        AboveNormal = 3,
        High = 4
    }

    /// <summary>
    /// One subscription setting; a mandatory one the I/O server must honour or refuse.
    /// </summary>
    public class PSIAttribute
    {
        public PSIAttribute(AttributeId id, IPSIValue value, bool mandatory)
        {
            Id = id;
            Value = value;
            Mandatory = mandatory;
        }

        public AttributeId Id { get; private set; }

        public IPSIValue Value { get; private set; }

        public bool Mandatory { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}={1}", Id, Value);
        }
    }

    /// <summary>
    /// The configured properties of a tag.
    /// </summary>
    public enum PropertyId
    {
        NativeDataType,
        ArraySize,
        EngineeringUnits,
        Comment,
        Equipment
    }

    public class TagProperty
    {
        public TagProperty(PropertyId id, IPSIValue value)
        {
            Id = id;
            Value = value;
        }

        public PropertyId Id { get; private set; }

        public IPSIValue Value { get; private set; }
    }
}
