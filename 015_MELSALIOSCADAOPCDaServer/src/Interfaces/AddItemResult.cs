/*
 * Internal result for one added item that carries the public result, its error and an Index.
 */
using System;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal struct AddItemResult
    {
        public OpcAddItemResult Result;
        public OpcError Error;
        public int Index;
    }
}
