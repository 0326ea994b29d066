using System.Collections.Generic;
using Torleren.Platform.Scheduling.Interfaces;

namespace Torleren.PelnoVik.PlatformScheduling
{
    public unsafe partial class PlatformSchedulerBrowser
    {
        /// <summary>
        /// Takes the records the scheduler returned as the ones to browse, with the cursor before
        /// the first.
        /// </summary>
        protected void OnOpen(List<IFields> records)
        {
            this.m_browsableFields = records;
            this.m_listIndex = 0;
        }
    }
}
