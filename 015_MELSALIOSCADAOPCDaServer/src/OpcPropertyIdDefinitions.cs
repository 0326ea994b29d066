/*
 * Holds static tables about OPC item properties. One table gives each property ID its declared
 * variant type and description. A second gives some IDs a field name string. A third gives a few
 * variant types a function that turns a PSI value into that type. A caller can look up a
 * property's info, take its declared type, and pass that type with a PSI value to
 * ConvertPSIValueToPropertyValue. Each lookup returns null when its key is not in its table, so
 * callers must check for null at every step.
 */
using System;
using System.Collections.Generic;
using MELSALIO.SCADA.OPC.DaServer;
using System.Runtime.InteropServices;
using Torleren.Platform.PSI;

namespace MELSALIO.SCADA.OPC.DaServer
{
	/// <summary>
	/// Has only static members; being abstract, it is never instantiated.
	/// </summary>
	internal abstract class OpcPropertyIdDefinitions
	{
		/// <summary>
		/// Only five variant types have a conversion here. Declared property types without an entry
		/// give null from ConvertPSIValueToPropertyValue: VT_DATE for the timestamp, VT_R4 for the
		/// scan rate and VT_BSTR | VT_ARRAY for EU info. VT_VARIANT hands the value to
		/// PsiOpcConverter.PsiValueToVariant rather than forcing a fixed type.
		/// </summary>
		private static readonly IDictionary<VarEnum, ValueAsDataTypeMethod> _dataTypeToConversionMethodLookup = new Dictionary<VarEnum, ValueAsDataTypeMethod>()
		{
			{ VarEnum.VT_BSTR, (psiValue, dataType) => psiValue.GetAsString() },
			{ VarEnum.VT_I2, (psiValue, dataType) => psiValue.GetAsInt16() },
			{ VarEnum.VT_I4, (psiValue, dataType) => psiValue.GetAsInt32() },
			{ VarEnum.VT_R8, (psiValue, dataType) => psiValue.GetAsDouble() },
			{ VarEnum.VT_VARIANT, (psiValue, dataType) => PsiOpcConverter.PsiValueToVariant(psiValue, null) }
		};

		/// <summary>
		/// Pairs each property ID with the variant type its value is reported as and a description.
		/// Its key set is what GetAllPropertyIDs returns, so adding an entry here also shows that
		/// ID to any caller that lists all IDs.
		/// </summary>
		private static readonly IDictionary<PropertyIDEnum, OPCTagPropertyInfo> _propertyIDToInfoLookup = new Dictionary<PropertyIDEnum, OPCTagPropertyInfo>()
		{
			{ PropertyIDEnum.PID_DATATYPE, new OPCTagPropertyInfo(VarEnum.VT_I2, "Canonical Data Type") },
			{ PropertyIDEnum.PID_ITEM_VALUE, new OPCTagPropertyInfo(VarEnum.VT_VARIANT, "Item Value") },
			{ PropertyIDEnum.PID_ITEM_QUALITY, new OPCTagPropertyInfo(VarEnum.VT_I2, "Item Quality") },
			{ PropertyIDEnum.PID_ITEM_TIMESTAMP, new OPCTagPropertyInfo(VarEnum.VT_DATE, "Item Timestamp") },
			{ PropertyIDEnum.PID_ITEM_ACCESS_RIGHTS, new OPCTagPropertyInfo(VarEnum.VT_I4, "Item Access Rights") },
			{ PropertyIDEnum.PID_SERVER_SCAN_RATE, new OPCTagPropertyInfo(VarEnum.VT_R4, "Server Scan Rate") },
			{ PropertyIDEnum.PID_EU_TYPE, new OPCTagPropertyInfo(VarEnum.VT_I4, "Item EU Type") },
			{ PropertyIDEnum.PID_EU_INFO, new OPCTagPropertyInfo(VarEnum.VT_BSTR | VarEnum.VT_ARRAY, "Item EU Info") },
			{ PropertyIDEnum.PID_EU_UNITS, new OPCTagPropertyInfo(VarEnum.VT_BSTR, "EU Units") },
			{ PropertyIDEnum.PID_ITEM_DESCRIPTION, new OPCTagPropertyInfo(VarEnum.VT_BSTR, "Item Description") },
			{ PropertyIDEnum.PID_HIGH_EU, new OPCTagPropertyInfo(VarEnum.VT_R8, "High EU") },
			{ PropertyIDEnum.PID_LOW_EU, new OPCTagPropertyInfo(VarEnum.VT_R8, "Low EU") },
			{ PropertyIDEnum.PID_HIGH_INSTRUMENT_RANGE, new OPCTagPropertyInfo(VarEnum.VT_R8, "High Instrument Range") },
			{ PropertyIDEnum.PID_LOW_INSTRUMENT_RANGE, new OPCTagPropertyInfo(VarEnum.VT_R8, "Low Instrument Range") },
			{ PropertyIDEnum.PID_DEADBAND, new OPCTagPropertyInfo(VarEnum.VT_R8, "Deadband") },
			{ PropertyIDEnum.PID_V_CLUSTER, new OPCTagPropertyInfo(VarEnum.VT_BSTR, "Cluster Name") },
			{ PropertyIDEnum.PID_V_IODEV, new OPCTagPropertyInfo(VarEnum.VT_BSTR, "I/O Device Name") },
			{ PropertyIDEnum.PID_V_TAG, new OPCTagPropertyInfo(VarEnum.VT_BSTR, "Tag Name")},
			{ PropertyIDEnum.PID_V_ADDR, new OPCTagPropertyInfo(VarEnum.VT_BSTR, "Tag Address")},
			{ PropertyIDEnum.PID_V_TYPE, new OPCTagPropertyInfo(VarEnum.VT_I4, "Tag Data Type")},
			{ PropertyIDEnum.PID_V_RAW_ZERO, new OPCTagPropertyInfo(VarEnum.VT_R8, "Raw Zero Scale")},
			{ PropertyIDEnum.PID_V_RAW_FULL, new OPCTagPropertyInfo(VarEnum.VT_R8, "Raw Full Scale")},
			{ PropertyIDEnum.PID_V_ENG_ZERO, new OPCTagPropertyInfo(VarEnum.VT_R8, "Eng Zero Scale")},
			{ PropertyIDEnum.PID_V_ENG_FULL, new OPCTagPropertyInfo(VarEnum.VT_R8, "Eng Full Scale")},
			{ PropertyIDEnum.PID_V_ENG_UNITS, new OPCTagPropertyInfo(VarEnum.VT_BSTR, "Eng Units")},
			{ PropertyIDEnum.PID_V_FORMAT, new OPCTagPropertyInfo(VarEnum.VT_I4, "Format")},
			{ PropertyIDEnum.PID_V_DEADBAND, new OPCTagPropertyInfo(VarEnum.VT_R8, "Deadband")},
			{ PropertyIDEnum.PID_V_COMMENT, new OPCTagPropertyInfo(VarEnum.VT_BSTR, "Comment")},
			{ PropertyIDEnum.PID_V_EQUIPMENT, new OPCTagPropertyInfo(VarEnum.VT_BSTR, "Equipment")},
			{ PropertyIDEnum.PID_V_FIELD, new OPCTagPropertyInfo(VarEnum.VT_VARIANT, "Field")},
			{ PropertyIDEnum.PID_V_VALID, new OPCTagPropertyInfo(VarEnum.VT_VARIANT, "Valid")},
			{ PropertyIDEnum.PID_V_OVERRIDE, new OPCTagPropertyInfo(VarEnum.VT_VARIANT, "Override")},
			{ PropertyIDEnum.PID_V_OVERRIDEMODE, new OPCTagPropertyInfo(VarEnum.VT_I4, "Override Mode")},
			{ PropertyIDEnum.PID_V_CONTROLMODE, new OPCTagPropertyInfo(VarEnum.VT_I4, "Control Mode")},
			{ PropertyIDEnum.PID_V_STATUS, new OPCTagPropertyInfo(VarEnum.VT_I4, "Status")},
		};


		/// <summary>
		/// PID_DATATYPE, PID_ITEM_QUALITY, PID_ITEM_TIMESTAMP, PID_ITEM_ACCESS_RIGHTS,
		/// PID_SERVER_SCAN_RATE, PID_EU_TYPE and PID_EU_INFO have no entry here, so they get null.
		/// Several IDs share a name: PID_HIGH_EU and PID_V_ENG_FULL both map to eng_full, and
		/// PID_ITEM_DESCRIPTION and PID_V_COMMENT both map to comment.
		/// </summary>
		private static readonly IDictionary<PropertyIDEnum, string> _propertyIDToFieldNameLookup = new Dictionary<PropertyIDEnum, string>()
		{
			{ PropertyIDEnum.PID_ITEM_VALUE, "value"},
			{ PropertyIDEnum.PID_EU_UNITS, "eng_units" },
			{ PropertyIDEnum.PID_ITEM_DESCRIPTION, "comment" },
			{ PropertyIDEnum.PID_HIGH_EU, "eng_full" },
			{ PropertyIDEnum.PID_LOW_EU, "eng_zero" },
			{ PropertyIDEnum.PID_HIGH_INSTRUMENT_RANGE, "raw_full" },
			{ PropertyIDEnum.PID_LOW_INSTRUMENT_RANGE, "raw_zero" },
			{ PropertyIDEnum.PID_DEADBAND, "deadband" },
			{ PropertyIDEnum.PID_V_CLUSTER, "cluster" },
			{ PropertyIDEnum.PID_V_IODEV, "iodev" },
			{ PropertyIDEnum.PID_V_TAG, "tag"},
			{ PropertyIDEnum.PID_V_ADDR, "addr"},
			{ PropertyIDEnum.PID_V_TYPE, "type"},
			{ PropertyIDEnum.PID_V_RAW_ZERO, "raw_zero"},
			{ PropertyIDEnum.PID_V_RAW_FULL, "raw_full"},
			{ PropertyIDEnum.PID_V_ENG_ZERO, "eng_zero"},
			{ PropertyIDEnum.PID_V_ENG_FULL, "eng_full"},
			{ PropertyIDEnum.PID_V_ENG_UNITS, "eng_units"},
			{ PropertyIDEnum.PID_V_FORMAT, "format"},
			{ PropertyIDEnum.PID_V_DEADBAND, "deadband"},
			{ PropertyIDEnum.PID_V_COMMENT, "comment"},
			{ PropertyIDEnum.PID_V_EQUIPMENT, "equipment"},
			{ PropertyIDEnum.PID_V_FIELD, "field"},
			{ PropertyIDEnum.PID_V_VALID, "valid"},
			{ PropertyIDEnum.PID_V_OVERRIDE, "override"},
			{ PropertyIDEnum.PID_V_OVERRIDEMODE, "ovr_mode"},
			{ PropertyIDEnum.PID_V_CONTROLMODE, "ctrl_mode"},
			{ PropertyIDEnum.PID_V_STATUS, "status"},
		};

		/// <summary>
		/// Returns the single OPCTagPropertyInfo instance the table holds for the ID, or null for
		/// an ID the table lacks.
		/// </summary>
		public static OPCTagPropertyInfo PropertyIdToInfo(PropertyIDEnum propertyID)
		{
			// Checking first makes an unknown ID return null instead of the KeyNotFoundException
			// the indexer would throw.
			if (!_propertyIDToInfoLookup.ContainsKey(propertyID))
			{
				// unknown ID
				return null;
			}

			return _propertyIDToInfoLookup[propertyID];
		}

		/// <summary>
		/// Returns the field name for a property ID, or null when it has none, as for
		/// PID_ITEM_QUALITY.
		/// </summary>
		public static string PropertyIdToFieldName(PropertyIDEnum propertyID)
		{
			if (!_propertyIDToFieldNameLookup.ContainsKey(propertyID))
			{
				// unknown ID
				return null;
			}

			return _propertyIDToFieldNameLookup[propertyID];
		}

		/// <summary>
		/// Picks the conversion by the requested variant type alone, not by property ID. For
		/// example, VT_I4 calls psiValue.GetAsInt32() and boxes the result. VT_R4 has no entry and
		/// returns null without reading psiValue.
		/// </summary>
		public static object ConvertPSIValueToPropertyValue(IPSIValue psiValue, VarEnum dataType)
		{
			if (!_dataTypeToConversionMethodLookup.ContainsKey(dataType))
			{
				// if the conversion method doesn't exist at this stage then we cannot convert the value
				// as requested 
				return null;
			}

			var valueConversionMethod = _dataTypeToConversionMethodLookup[dataType];
			return valueConversionMethod(psiValue, dataType);
		}

		/// <summary>
		/// Returns the info table's keys, so the IDs listed are exactly the ones PropertyIdToInfo
		/// can resolve.
		/// </summary>
		public static System.Collections.Generic.ICollection<PropertyIDEnum> GetAllPropertyIDs()
		{
			return _propertyIDToInfoLookup.Keys;
		}

	}
}
