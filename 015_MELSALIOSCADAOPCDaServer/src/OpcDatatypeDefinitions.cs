/*
 * Maps a .NET TypeCode to the COM variant type used as an item's canonical data type, with
 * VT_EMPTY for any type code the table does not list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MELSALIO.SCADA.OPC.DaServer
{
	internal abstract class OpcDatatypeDefinitions
	{
		private static IDictionary<TypeCode, VarEnum> _typeCodeToVarEnumLookup = new Dictionary<TypeCode, VarEnum>()
		{
			{ TypeCode.Empty, VarEnum.VT_EMPTY },
			{ TypeCode.SByte, VarEnum.VT_I1 },
			{ TypeCode.Byte, VarEnum.VT_UI1 },
			{ TypeCode.Int16, VarEnum.VT_I2 },
			{ TypeCode.UInt16, VarEnum.VT_UI2 },
			{ TypeCode.Int32, VarEnum.VT_I4 },
			{ TypeCode.UInt32, VarEnum.VT_UI4 },
			{ TypeCode.Single, VarEnum.VT_R4 },
			{ TypeCode.Double, VarEnum.VT_R8 },
			{ TypeCode.String, VarEnum.VT_BSTR },
			{ TypeCode.Boolean, VarEnum.VT_BOOL }
		};


		public static VarEnum ConvertToCanonicalDatatype(TypeCode type)
		{
			// Type codes missing from the table, such as TypeCode.Int64, TypeCode.DateTime or
			// TypeCode.Decimal, take this branch and give VT_EMPTY, the same result as
			// TypeCode.Empty.
			if (!_typeCodeToVarEnumLookup.ContainsKey(type))
			{
				// no matching datatype
				return VarEnum.VT_EMPTY;
			}

			return _typeCodeToVarEnumLookup[type];
		}
	}
}
