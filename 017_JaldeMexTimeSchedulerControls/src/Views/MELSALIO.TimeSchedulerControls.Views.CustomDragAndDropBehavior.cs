/*
 * Limits dragging and resizing in a Telerik ScheduleView. Both overrides apply the same rule. They
 * refuse when ActiveViewIndex equals the month-view index, or when an appointment has a category
 * or a recurring source. Otherwise they allow the action. ActiveViewIndex is never updated here,
 * so it must be set from outside whenever the view changes. Until then it stays 0 and the
 * month-view rule does not apply.
 */
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;
using JaldeMex.TimeSchedulerControls.ViewModels;

namespace JaldeMex.TimeSchedulerControls.Views
{
	public class CustomDragAndDropBehavior : ScheduleViewDragDropBehavior
	{
        /// <summary>
        /// The value is compared against ActiveViewIndex. When both are 2, CanDrop and CanResize
        /// return false without looking at any appointment.
        /// </summary>
        private const int _monthViewIndex = 2;

        /// <summary>
        /// Gets or sets the active view
        /// </summary>
        public int ActiveViewIndex { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public CustomDragAndDropBehavior()
        {
        }

        /// <summary>
        /// Determine whether recurring appointments can be dropped
        /// </summary>
        /// <param name="state">The drag state</param>
        /// <returns>True, if recurring appointments can be dropped</returns>
        public override bool CanDrop(DragDropState state)
        {
            bool autoDrop = true;

            // The view test runs first, so in the month view a null state is never reached.
            if (_monthViewIndex == this.ActiveViewIndex)
            {
                autoDrop = false;
            }
            else if (null != state && null != state.DraggedAppointments)
            {
                DisplayAppointment disappt;
                Occurrence occurrence;
                // One matching appointment rejects the whole drop. An empty list, or items that
                // are neither an Occurrence nor a DisplayAppointment, leave autoDrop true.
                foreach (object draggedApp in state.DraggedAppointments)
                {
                    disappt = null;
                    if (draggedApp is Occurrence)
                    {
                        // An occurrence of a series is unwrapped to its parent appointment, so its
                        // category and recurrence are what get checked.
                        occurrence = draggedApp as Occurrence;
                        disappt = occurrence.Appointment as DisplayAppointment;
                    }
                    else
                    {
                        disappt = draggedApp as DisplayAppointment;
                    }

                    if (null != disappt)
                    {
                        // Source is read without a null check, so every DisplayAppointment
                        // reaching here must have one.
                        if (disappt.Category != null || null != disappt.Source.Recurrence)
                        {
                            autoDrop = false;
                            break;
                        }
                    }
                }
            }

            // A null state or a null DraggedAppointments list also gives true.
            return autoDrop;
        }

        /// <summary>
        /// Applies the CanDrop rule to the single appointment in state.Appointment. Without a break
        /// there is nothing to stop early.
        /// </summary>
        public override bool CanResize(DragDropState state)
        {
            bool autoDrop = true;

            if (_monthViewIndex == this.ActiveViewIndex)
            {
                autoDrop = false;
            }
            else if (null != state && null != state.Appointment)
            {
                DisplayAppointment disappt = null;
                if (state.Appointment is Occurrence)
                {
                    Occurrence occurrence = state.Appointment as Occurrence;
                    disappt = occurrence.Appointment as DisplayAppointment;
                }
                else
                {
                    disappt = state.Appointment as DisplayAppointment;
                }

                if (null != disappt)
                {
                    if (disappt.Category != null || null != disappt.Source.Recurrence)
                    {
                        autoDrop = false;
                    }
                }
            }

            return autoDrop;
        }
    }
}
