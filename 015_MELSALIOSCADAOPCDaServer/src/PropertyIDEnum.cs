namespace MELSALIO.SCADA.OPC.DaServer
{
    /// <summary>
    /// Property ID's defined in the OPC DA 3.0a Specification
    /// </summary>
    internal enum PropertyIDEnum : uint
    {
        /// <summary>
        /// Members without an explicit value take the previous value plus one. For example,
        /// PID_ITEM_DESCRIPTION is 101.
        /// </summary>
        PID_DATATYPE = 1,
        PID_ITEM_VALUE,
        PID_ITEM_QUALITY,
        PID_ITEM_TIMESTAMP,
        PID_ITEM_ACCESS_RIGHTS,
        PID_SERVER_SCAN_RATE,
        PID_EU_TYPE,
        PID_EU_INFO,
        PID_EU_UNITS = 100,
        PID_ITEM_DESCRIPTION,
        PID_HIGH_EU,
        PID_LOW_EU,
        PID_HIGH_INSTRUMENT_RANGE,
        PID_LOW_INSTRUMENT_RANGE,
        PID_DEADBAND = 306,

        /// <summary>
        /// From here on the IDs are vendor specific and numbered upwards from 6000, so inserting a
        /// member in the middle shifts every ID after it.
        /// </summary>
        PID_V_CLUSTER = 6000,               // Cluster
        PID_V_IODEV,                        // iodevice
        PID_V_TAG,                          // tag
        PID_V_ADDR,                         // address
        PID_V_TYPE,                         // type
        PID_V_RAW_ZERO,                     // rawzero
        PID_V_RAW_FULL,                     // rawfull
        PID_V_ENG_ZERO,                     // engzero
        PID_V_ENG_FULL,                     // engfull
        PID_V_ENG_UNITS,                    // engunits
        PID_V_FORMAT,                       // format
        PID_V_DEADBAND,                     // deadband
        PID_V_COMMENT,                      // comment
        PID_V_EQUIPMENT,                    // equipment 
        PID_V_FIELD,                        // field displayed value
        PID_V_VALID,                        // valid displayed value
        PID_V_OVERRIDE,                     // override
        PID_V_OVERRIDEMODE,                 // override mode
        PID_V_CONTROLMODE,                  // control mode
        PID_V_STATUS,                       // status
    }

}
