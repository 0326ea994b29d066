/*
 * Converts tag values between the PSI and OPC forms, optionally with a format provider, and maps
 * PSI quality and operation status onto OPC errors.
 */
using System;
using Torleren.Platform.PSI;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface IPsiOpcConverter
    {
        OpcValue CreateOpcValue(TagValue psiTagValue);

        OpcValue CreateOpcValue(TagValue psiTagValue, IFormatProvider formatProvider);

        TagValue CreatePsiValue(OpcValue opcTagValue);

        OpcError GetOpcErrorFromQuality(Quality psiQuality);

        OpcError GetOpcErrorFromOperationStatus(OperationStatus status);
    }
}
