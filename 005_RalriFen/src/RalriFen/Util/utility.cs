/*
 * Converts between COM variant type codes and CLR types in both directions. The array flag is
 * handled apart from the element type. VarTypeToClrType strips the flag, picks the element type,
 * and then makes an array type if the flag was set. ClrTypeToVarType unwraps one array level, maps
 * the element's TypeCode, and then ORs the flag back in. Both methods throw
 * NotImplementedException for anything they do not list.
 */
using System;

namespace RalriFen.Util
{
    /// <summary>
    /// Integer values of a COM boolean: true has all bits set (-1) and false is 0.
    /// </summary>
    public enum VariantBool : int
    {
        VARIANT_TRUE = -1,

        VARIANT_FALSE = 0
    }

    /// <summary>
    /// Helper methods for translating VarTypes to/from CLR types
    /// The conversion is not 1:1, since there are quite a few VarType variants that
    /// have no counterpart, in which case a NotImplementedException is thrown
    /// </summary>
    public static class VariantHelpers
    {
        /// <summary>
        /// Returns the CLR Type that corresponds to the given VarType
        /// </summary>
        /// <param name="varType">The varType</param>
        /// <returns>The corresponding type</returns>
        public static Type VarTypeToClrType(VarType varType)
        {
            Type underlying;
            // Masks off only the array flag so the element type is chosen alone; for example,
            // VT_ARRAY|VT_I4 matches VT_I4 here and becomes Int32[] further down. A value that
            // still carries any other bit matches no case and throws.
            switch (varType & ~VarType.VT_ARRAY)
            {
                // Returns at once, so the array flag is never applied: VT_ARRAY|VT_EMPTY gives
                // void, not an array type.
                case VarType.VT_EMPTY:
                    return typeof(void);

                case VarType.VT_BOOL:
                    underlying = typeof(Boolean);
                    break;

                case VarType.VT_I1:
                    underlying = typeof(SByte);
                    break;

                case VarType.VT_I2:
                    underlying = typeof(Int16);
                    break;

                case VarType.VT_I4:
                    underlying = typeof(Int32);
                    break;

                case VarType.VT_I8:
                    underlying = typeof(Int64);
                    break;

                case VarType.VT_UI1:
                    underlying = typeof(Byte);
                    break;

                case VarType.VT_UI2:
                    underlying = typeof(UInt16);
                    break;

                case VarType.VT_UI4:
                    underlying = typeof(UInt32);
                    break;

                case VarType.VT_UI8:
                    underlying = typeof(UInt64);
                    break;

                case VarType.VT_R4:
                    underlying = typeof(Single);
                    break;

                case VarType.VT_R8:
                    underlying = typeof(Double);
                    break;

                // Dates map to DateTimeOffset, and ClrTypeToVarType maps DateTimeOffset back to
                // VT_DATE, so the pair round-trips.
                case VarType.VT_DATE:
                    underlying = typeof(DateTimeOffset);
                    break;

                case VarType.VT_BSTR:
                    underlying = typeof(string);
                    break;

                case VarType.VT_VARIANT:
                    underlying = typeof(object);
                    break;

                default:
                    throw new NotImplementedException("Unsupported VARTYPE passed to VarTypeToClrType");
            }

            // Tests the original argument, not the masked value, so the flag removed for the
            // switch still decides the result.
            if ((varType & VarType.VT_ARRAY) != 0)
                return underlying.MakeArrayType();
            else
                return underlying;
        }

        /// <summary>
        /// Returns the VarType that corresponds to the given CLR type
        /// </summary>
        /// <param name="clrType">The CLR Type</param>
        /// <returns>The corresponding VarType</returns>
        public static VarType ClrTypeToVarType(Type clrType)
        {
            // Only one array level is unwrapped: for int[][] the root is int[], whose TypeCode is
            // Object, so it throws in the Object branch.
            Type rootType = clrType.IsArray ? clrType.GetElementType() : clrType;

            VarType vt;
            // GetTypeCode reports an enum by its underlying type, so an int-backed enum maps to
            // VT_I4.
            switch (Type.GetTypeCode(rootType))
            {
                case TypeCode.Boolean: vt = VarType.VT_BOOL; break;
                
                case TypeCode.SByte: vt = VarType.VT_I1; break;
                case TypeCode.Int16: vt = VarType.VT_I2; break;
                case TypeCode.Int32: vt = VarType.VT_I4; break;
                case TypeCode.Int64: vt = VarType.VT_I8; break;

                case TypeCode.Byte: vt = VarType.VT_UI1; break;
                case TypeCode.UInt16: vt = VarType.VT_UI2; break;
                case TypeCode.UInt32: vt = VarType.VT_UI4; break;
                case TypeCode.UInt64: vt = VarType.VT_UI8; break;

                case TypeCode.Single: vt = VarType.VT_R4; break;
                case TypeCode.Double: vt = VarType.VT_R8; break;

                case TypeCode.String: vt = VarType.VT_BSTR; break;

                // Object is the code for every non-primitive type, and only DateTimeOffset and
                // object itself are accepted here; object maps to VT_VARIANT.
                case TypeCode.Object:
                    if (rootType == typeof(DateTimeOffset))
                        vt = VarType.VT_DATE;
                    else if (rootType == typeof(Object))
                        vt = VarType.VT_VARIANT;
                    else
                        throw new NotImplementedException("Unsupported Type passed to ClrTypeToVarType");
                    break;

                // Char, Decimal, DateTime, DBNull and Empty reach here and throw; DateTime is
                // rejected even though DateTimeOffset is accepted.
                default:
                    throw new NotImplementedException("Unsupported Type passed to ClrTypeToVarType");
            }

            // Re-applies the array flag; for example, typeof(string[]) gives VT_BSTR|VT_ARRAY.
            if (clrType.IsArray)
                vt |= VarType.VT_ARRAY;

            return vt;
        }
    }
}
