/*
 * Enumerates alarm display types, starting at -1 for an unknown type so that Active takes 0 and
 * each later member counts up by one.
 */
namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public enum AlarmDisplayType
    {
        Unknown = -1,
        Active,
        Unacknowledged,
        Acknowledged,
        Disabled,
        Configured,
        HardwareActive,
        HardwareUnacknowledged,
        HardwareAcknowledgedOn,
        HardwareDisabled,
        HardwareConfigured,

        /// <summary>
        /// Summary continues the count at 10, after HardwareConfigured at 9.
        /// </summary>
        Summary,
        On,
        Off,
        HardwareOn,
        HardwareOff,
        SOE,

        // The name the adaptor uses for the same type.
        AlarmDisplayType_INVALID = Unknown
    }
}
