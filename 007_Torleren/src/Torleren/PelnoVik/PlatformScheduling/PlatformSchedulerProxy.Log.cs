using System.Diagnostics;
using System.Runtime.InteropServices;
using Torleren.Platform.Logging;

namespace Torleren.PelnoVik.PlatformScheduling
{
    public unsafe partial class PlatformSchedulerProxy
    {
        /// <summary>
        /// The native error log the scheduler's messages are also written to, as ANSI strings;
        /// unset, they go to the managed log only.
        /// </summary>
        private delegate* unmanaged[Cdecl]<sbyte*, void> _errLogFunction;

        /// <summary>
        /// Writes a message of the scheduler to the log under the scheduling category, and to the
        /// native error log when one is set.
        /// </summary>
        private void OnLogMessage(string message)
        {
            Logger.Write(GlobalVariables._procIDInfo + message, 0, TraceEventType.Information, PlatformSchedulingLoggingCategories.Scheduling);
            if (_errLogFunction != null)
            {
                System.IntPtr text = Marshal.StringToHGlobalAnsi(message);
                try
                {
                    _errLogFunction((sbyte*)text);
                }
                finally
                {
                    Marshal.FreeHGlobal(text);
                }
            }
        }
    }
}
