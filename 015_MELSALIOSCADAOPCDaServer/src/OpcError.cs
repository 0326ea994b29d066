/*
 * HRESULT codes returned by the OPC calls, stored as their uint bit patterns so that a cast to
 * uint yields the HRESULT. Under the HRESULT convention the top bit marks failure: S_OK, S_FALSE
 * and the OPC_S_ codes are successes, while the E_, CONNECT_E_ and OPC_E_ codes are failures.
 */
using System.Linq;

namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// Error numbers that can be returned from an opc call
    /// </summary>
    public enum OpcError : uint
    {
        S_OK = 0x00000000,
        /// <summary>
        /// A success code, so any check that looks only at the top bit treats it as success.
        /// </summary>
        S_FALSE = 0x00000001,
        E_NOTIMPL = 0x80004001,
        E_OUTOFMEMORY = 0x8007000e,
        E_INVALIDARG = 0x80070057,
        E_NOINTERFACE = 0x80004002,
        E_POINTER = 0x80004003,
        E_FAIL = 0x80004005,
        CONNECT_E_NOCONNECTION = 0x80040200,
        CONNECT_E_ADVISELIMIT = 0x80040201,

        OPC_E_INVALIDHANDLE = 0xC0040001,
        OPC_E_BADTYPE = 0xC0040004,
        OPC_E_PUBLIC = 0xC0040005,
        OPC_E_BADRIGHTS = 0xC0040006,
        OPC_E_UNKNOWNITEMID = 0xC0040007,
        OPC_E_INVALIDITEMID = 0xC0040008,
        OPC_E_INVALIDFILTER = 0xC0040009,
        OPC_E_UNKNOWNPATH = 0xC004000A,
        OPC_E_RANGE = 0xC004000B,
        OPC_E_DUPLICATENAME = 0xC004000C,
        /// <summary>
        /// The OPC_S_ codes have the top bit clear, so a call reporting one still succeeded.
        /// </summary>
        OPC_S_UNSUPPORTEDRATE = 0x0004000D,
        OPC_S_CLAMP = 0x0004000E,
        OPC_S_INUSE = 0x0004000F,
        OPC_E_INVALIDCONFIGFILE = 0xC0040010,
        OPC_E_NOTFOUND = 0xC0040011,

        OPC_E_INVALID_PID = 0xC0040203,

        OPC_E_DEADBANDNOTSET = 0xC0040400,
        OPC_E_DEADBANDNOTSUPPORTED = 0xC0040401,
        OPC_E_NOBUFFERING = 0xC0040402,
        OPC_E_INVALIDCONTINUATIONPOINT = 0xC0040403,
        OPC_S_DATAQUEUEOVERFLOW = 0x00040404,
        OPC_E_RATENOTSET = 0xC0040405,
        OPC_E_NOTSUPPORTED = 0xC0040406,

        /// <summary>
        /// The tag database behind the browse is not open (yet): HRESULT_FROM_WIN32(ERROR_NOT_READY).
        /// </summary>
        FACILITY_NOT_AVAILABLE = 0x80070015
    };
}
