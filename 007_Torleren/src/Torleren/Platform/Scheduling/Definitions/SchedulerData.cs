using System.Collections.Generic;
using Torleren.Platform.Scheduling.Interfaces;

namespace Torleren.Platform.Scheduling.Definitions
{
    /// <summary>
    /// Which schedule entries a lookup returns.
    /// </summary>
    public enum ScheduleEntryType
    {
    }

    public class GetResourceNameData
    {
        public Error Result { get; set; }

        public string ResourceName { get; set; }
    }

    public class GetScheduleData
    {
        public List<IFields> ScheduleEntries { get; set; }
    }

    public class GetCategoryData
    {
        public List<IFields> Categories { get; set; }
    }

    public class GetSpecialDayData
    {
        public List<IFields> SpecialDays { get; set; }
    }

    public class GetSchedulingFileDiskTimeData
    {
        /// <summary>
        /// The time of the scheduling file on disk.
        /// </summary>
        public long DiskFileTime { get; set; }
    }
}
