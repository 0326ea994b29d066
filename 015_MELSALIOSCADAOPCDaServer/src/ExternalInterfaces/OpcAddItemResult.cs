using System;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public struct OpcAddItemResult
    {
        /// <summary>
        /// The handle the server assigns; the client uses it in later calls.
        /// </summary>
        public uint ServerHandle;                   // The server handle given to the item
        public TypeCode CanonicalDataType;          // The canonical datatype of the item
        public AccessRights AccessRights;           // The access rights of the item
    }
}
