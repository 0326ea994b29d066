using System;
using Torleren.PelnoVik.InterProcessComms;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Torleren software components that may or may not 
    /// actually be in use by a Torleren32 instance process.
    /// </summary>
    /// <remarks>
    /// Use this enum to provide extensibility should more Torleren
    /// components need to started as a separate instance at runtime.
    /// </remarks>
    public enum TorlerenComponentEnum : int
    {
        /// <summary>
        /// Values are distinct bits so several components can be combined in one value; None (0)
        /// means no component.
        /// </summary>
        None = 0,
        Client = 1,
        Report = 2,
        Alarm = 4,
        Trend = 8,
        OpcDaServer = 16,
        /// <summary>
        /// New components must take the next unused power of two or combined values become
        /// ambiguous.
        /// </summary>
        IoServer = 32,
    }

    /// <summary>
    /// Indicate the runtime process type
    /// </summary>
    public enum TorlerenProcessType : int
    {
        /// <summary>
        /// Plain sequential values, not flags: a process has exactly one type.
        /// </summary>
        None = 0,
        Torleren32 = 1,
        OpcDaServer = 2
    }

}
