/*
 * Flags that select groups of alarm fields. Each base group is a separate bit, so groups combine
 * with bitwise or.
 */
using System;

namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    [FlagsAttribute]
    public enum FieldInfoTypes
    {
        None = 0x0,
        ConfigKey = 0x1,
        ConfigBasic = 0x2,
        ConfigDetails = 0x4,
        Dynamic = 0x8,
        SOE = 0x10,
        Internal = 0x20,
        CAE = 0x40,

        // The groups the tag cache and the redundancy connector ask for.
        Basic = ConfigBasic,
        BasicFields = ConfigBasic,
        Detailed = ConfigDetails,
        PropertiesFields = ConfigDetails,
        TimestampsOnly = ConfigKey,
        /// <summary>
        /// The key and basic bits together, 0x3.
        /// </summary>
        AllBasic = ConfigKey | ConfigBasic,
        /// <summary>
        /// Key, basic and detail bits, 0x7, leaving out Dynamic, SOE, Internal and CAE.
        /// </summary>
        AllConfigAndClientState = ConfigKey | ConfigBasic | ConfigDetails
    }
}
