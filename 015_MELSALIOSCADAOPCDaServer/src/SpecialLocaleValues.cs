namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// This contains the special locales required by the OPC DA 3.0a specification
    /// </summary>
    enum SpecialLocaleValues
    {
        /// <summary>
        /// Locale IDs passed in from clients can be compared against these special values.
        /// </summary>
        LocaleNeutral = 0x0000,
        LocaleSystemDefault = 0x0800,
        LocaleUserDefault = 0x0400,
        LocaleInvariant = 0x007F
    }
}
