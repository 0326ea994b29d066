/*
 * Value, quality and timestamp to write; quality and timestamp may be left null.
 */
using System;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public struct OpcItemVQT
    {
        public object Value;
        public Nullable<ushort> Quality;
        public Nullable<long> TimeStamp;
    }
}
