/*
 * Browser for schedule entries, built on PlatformScheduleBrowser and matching its sibling
 * configuration browser line for line. OnOpen casts the finished task to Task<GetScheduleData> and
 * hands its ScheduleEntries to the base OnOpen. Dispose(true) runs CleanUp before the parent's
 * Dispose(true), which sits in a finally block so it still runs if CleanUp throws.
 */
using Torleren.Platform.Scheduling.Definitions;
using Torleren.Platform.Tasks;
using Torleren.Platform.Scheduling.Interfaces;
using System.Runtime.ExceptionServices;

namespace Torleren.PelnoVik.PlatformScheduling
{
    public class PlatformScheduleRuntimeBrowser : PlatformScheduleBrowser
    {        
        private void CleanUp()
        {
        }

        private void OnOpen(ITask task)
        {
            Task<GetScheduleData> task2 = null;
            // A task of any other type throws InvalidCastException here; a null task passes the
            // cast and then fails on Prop1.
            task2 = (Task<GetScheduleData>)task;
            base.OnOpen(task2.Prop1.ScheduleEntries);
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
    }
}
