/*
 * Builds a PSI value from an untyped object.
 */
using Torleren.Platform.PSI;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface IPsiValueBuilder
    {
        IPSIValue Create(object value);
    }
}
