/*
 * One item update, reported by client handle with its value and error code.
 */
namespace MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces
{
    public struct OpcItemState
    {
        public uint ClientHandle;
        public System.Runtime.InteropServices.VarEnum RequestedVariantType;
        public OpcValue Value;
        public OpcError Error;
    }
}
