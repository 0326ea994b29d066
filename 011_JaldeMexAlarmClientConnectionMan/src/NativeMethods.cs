/*
 * Declares the native DBClient.Dll entry point that connects to a named system and returns a COM
 * object.
 */
using System.Runtime.InteropServices;

namespace JaldeMex.Alarm.Client.Connection.Manager
{
    internal class NativeMethods
    {
        /// <summary>
        /// ServerType receives one of the ScxServerType values cast to int, and ppUnk receives the
        /// resulting interface.
        /// </summary>
        [DllImport("DBClient.Dll")]
        internal static extern void ConnectToSystem(
                                [MarshalAs(UnmanagedType.LPWStr)] string SystemsXmlPath,
                                [MarshalAs(UnmanagedType.LPWStr)] string SystemName,
                                [MarshalAs(UnmanagedType.I4)] int ServerType,
                                [MarshalAs(UnmanagedType.Bool)] bool AdviseEnabled,
                                [MarshalAs(UnmanagedType.Interface)] out object ppUnk);
    };
}
