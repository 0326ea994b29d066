/*
 * Locale support: checks and lists the supported LCIDs and maps an LCID to a CultureInfo.
 */
using System.Collections.Generic;
using System.Globalization;

namespace MELSALIO.SCADA.OPC.DaServer.Interfaces
{
    internal interface ICultures
    {
        bool IsCultureSupported(int locale);
        IEnumerable<int> GetSupportedCultures();
        CultureInfo GetCultureInfoFromLCID(int locale);
    }
}
