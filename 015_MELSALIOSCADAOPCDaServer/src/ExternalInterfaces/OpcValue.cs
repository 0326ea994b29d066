/*
 * Holds a value with its quality code and a UTC file-time timestamp; the constructor stamps the
 * current time and quality 192.
 */
using System;

namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public struct OpcValue
    {
        public object Value;
        public ushort Quality;
        public Int64 TimeStamp;

        public OpcValue(Object value)
        {
            Value = value;
            Quality = 192;
            TimeStamp = DateTime.Now.ToFileTimeUtc();
        }
    }
}
