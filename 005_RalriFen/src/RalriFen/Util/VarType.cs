namespace RalriFen.Util
{
    /// <summary>
    /// The COM VARTYPE numbers. The VT_* names are those of the COM headers; the second names are
    /// the ones the client's wire reader uses for the same numbers.
    /// </summary>
    public enum VarType : ushort
    {
        VT_EMPTY = 0,
        VT_NULL = 1,
        VT_I2 = 2,
        VT_I4 = 3,
        VT_R4 = 4,
        VT_R8 = 5,
        VT_DATE = 7,
        VT_BSTR = 8,
        VT_BOOL = 11,
        VT_VARIANT = 12,
        VT_I1 = 16,
        VT_UI1 = 17,
        VT_UI2 = 18,
        VT_UI4 = 19,
        VT_I8 = 20,
        VT_UI8 = 21,
        VT_ARRAY = 0x2000,

        Empty = VT_EMPTY,
        Null = VT_NULL,
        Short = VT_I2,
        Int = VT_I4,
        Float = VT_R4,
        Double = VT_R8,
        DateTime = VT_DATE,
        String = VT_BSTR,
        Boolean = VT_BOOL,
        Variant = VT_VARIANT,
        SByte = VT_I1,
        Byte = VT_UI1,
        UShort = VT_UI2,
        UInt = VT_UI4,
        Long = VT_I8,
        ULong = VT_UI8,
        Array = VT_ARRAY,
    }
}
