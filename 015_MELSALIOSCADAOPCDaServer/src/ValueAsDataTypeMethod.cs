using System.Runtime.InteropServices;
using Torleren.Platform.PSI;

namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// Converts a value from the platform into the requested variant type
    /// </summary>
    internal delegate object ValueAsDataTypeMethod(IPSIValue psiValue, VarEnum dataType);
}
