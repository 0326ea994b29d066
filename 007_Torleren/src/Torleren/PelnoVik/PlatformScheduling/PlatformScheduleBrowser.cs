/*
 * Layer over PlatformSchedulerBrowser that adds its own CleanUp step and two protected long
 * fields. Dispose(true) runs CleanUp inside try and the base Dispose(true) in finally, so the base
 * class's FreeAllFields still runs if CleanUp throws. Dispose(false) goes straight to the base.
 */
using Torleren.Platform.Tasks;
using Torleren.Platform.Scheduling.Definitions;
using Torleren.Platform.Scheduling.Interfaces;
using System.Runtime.ExceptionServices;

namespace Torleren.PelnoVik.PlatformScheduling
{
    public class PlatformScheduleBrowser : PlatformSchedulerBrowser
    {
        private void CleanUp()
        {
        }

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    this.CleanUp();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        // Fields
        protected long m_startRange;
        protected long m_endRange;
    }
}
