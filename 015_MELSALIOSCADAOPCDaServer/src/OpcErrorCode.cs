namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// The <see cref="OpcError"/> codes as the plain HRESULT numbers the COM host returns.
    /// </summary>
    internal static class OpcErrorCode
    {
        public const uint S_OK = (uint)OpcError.S_OK;
        public const uint E_INVALIDARG = (uint)OpcError.E_INVALIDARG;
    }
}
