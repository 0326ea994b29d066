/*
 * Numbers instance lifecycle states sequentially from zero, so values are exclusive, not
 * combinable flags.
 */
namespace Torleren.PelnoVik.RuntimeManager
{
    public enum InstanceStateEnum : int
    {
        Stopped = 0x0000,
        Starting = 0x0001,
        Running = 0x0002,
        Stopping = 0x0003,
        Reloading = 0x0004,
        Hanging = 0x0005,
        Exception = 0x0006,
    }
}
