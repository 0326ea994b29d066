/*
 * Declares the callback type used for scheduling-disk-time notifications, plus the enums for
 * monthly and yearly recurrence kinds and resource modes.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using JaldeMex.TimeSchedulerControls.DataModels;
using Telerik.Windows.Controls.ScheduleView;
using System.Windows.Threading;
using System.Timers;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{
    public delegate void SchedulingDiskTimeChangedEventHandler();

    public enum MonthlyRecurrenceType
    {
        DayOfMonth = 0,

        DayOfWeek = 1
    }

    public enum YearlyRecurrenceType
    {
        DayOfYear = 0,

        DayOfMonth = 1
    }

    /// <summary>
    /// Integers received from the ResourceTree are cast to this enum, so these numeric values must
    /// match.
    /// </summary>
    public enum ResourceMode
    {
        Auto = 0,

        ManualInherited = 1,

        Manual = 2,

        Virtual = 3
    }
}
