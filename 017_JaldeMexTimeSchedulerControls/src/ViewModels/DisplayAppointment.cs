/*
 * Adapts a scheduler resource appointment for display in the ScheduleView. State is stored in the
 * base Subject and Description in the base Body, and the originating entry is kept in Source.
 */
using Telerik.Windows.Controls.ScheduleView;

namespace JaldeMex.TimeSchedulerControls.ViewModels
{

    public class DisplayAppointment : Appointment
    {
        #region Public Properties
        public SchedulerResourceAppointment Source { get; set; }

        public string State
        {
            get
            {
                return base.Subject;
            }
            set
            {
                base.Subject = value;
            }

        }

        public string Description
        {
            get
            {
                return base.Body;
            }
            set
            {
                base.Body = value;
            }

        }
        #endregion

        #region Member Methods
        /// <summary>
        /// Uses the occurrence start and end, not the series start, so each occurrence is shown at
        /// its own time. Inherited entries get a ParentCategory so that they display differently.
        /// </summary>
        public static DisplayAppointment CreateDisplayAppointment(SchedulerResourceAppointment scheduleEntry)
        {
            DisplayAppointment displayAppointment = new DisplayAppointment()
            {
                Source = scheduleEntry,
                State = scheduleEntry.State,
                Start = scheduleEntry.OccurrenceStart,
                End = scheduleEntry.OccurrenceEnd,
                Description = scheduleEntry.Description
            };
            
            if (scheduleEntry.Inherited)
            {
                displayAppointment.Category = new Views.ParentCategory();                
            }
            
            return displayAppointment;
        }

        public override IAppointment Copy()
        {
            IAppointment copy = new DisplayAppointment();
            copy.CopyFrom(this);
            return copy;
        }

        /// <summary>
        /// Only another DisplayAppointment is copied from. Any other IAppointment leaves this
        /// instance unchanged.
        /// </summary>
        public override void CopyFrom(IAppointment other)
        {
            DisplayAppointment copyFrom = other as DisplayAppointment;
            if (copyFrom != null)
            {
                base.CopyFrom(copyFrom);
            }
        }

        #endregion
    }
}
