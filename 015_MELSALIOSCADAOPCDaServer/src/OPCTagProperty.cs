/*
 * These are immutable holders for an OPC item property: its ID, the type and description in
 * OPCTagPropertyInfo, the value read and the OpcError of that read.
 */
using System.Runtime.InteropServices;

namespace MELSALIO.SCADA.OPC.DaServer
{
    internal class OPCTagProperty
    {
        public PropertyIDEnum PropertyID { get; private set; }
        public OPCTagPropertyInfo PropertyInfo { get; private set; }
        public object Value { get; private set; }
        /// <summary>
        /// OPCTag.ValidProperties keeps a property only when this is S_OK.
        /// </summary>
        public OpcError Error { get; private set; }

        public OPCTagProperty(PropertyIDEnum propertyID, OPCTagPropertyInfo propertyInfo, object value, OpcError error)
        {
            PropertyID = propertyID;
            PropertyInfo = propertyInfo;
            Value = value;
            Error = error;
        }
    }

    internal class OPCTagPropertyInfo
    {
        /// <summary>
        /// This is the COM variant type of the property's value.
        /// </summary>
        public VarEnum DataType { get; private set; }
        public string Description { get; private set; }

        public OPCTagPropertyInfo(VarEnum dataType, string description)
        {
            DataType = dataType;
            Description = description;
        }
    }
}
