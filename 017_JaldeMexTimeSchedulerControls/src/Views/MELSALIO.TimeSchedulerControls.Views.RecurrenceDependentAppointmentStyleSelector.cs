using System.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ScheduleView;
using JaldeMex.TimeSchedulerControls.ViewModels;

namespace JaldeMex.TimeSchedulerControls.Views
{
    /// <summary>
    /// This AppointmentStyleSelector takes two styles. You can provide a NormalStyle and a RecurringAppointmentStyle.
    /// It automagically chooses the right for you, which changes the color of recurring appointments.
    /// </summary>
    public class RecurrenceDependentAppointmentStyleSelector : OrientedAppointmentItemStyleSelector
    {
        /// <summary>
        /// The Normal Style property.
        /// </summary>
        public Style NormalStyle
        {
            get;
            set;
        }

        /// <summary>
        /// The Recurring Appointment Style property.
        /// </summary>
        public Style RecurrenceStyle
        {
            get;
            set;
        }

        public override Style SelectStyle(object item, DependencyObject container, ViewDefinitionBase activeViewDefinition)
        {
            DisplayAppointment appointment = item as DisplayAppointment;
            if (appointment == null)
            {
                return base.SelectStyle(item, container, activeViewDefinition); 
            }
            // Recurrence is read from the source appointment, so every occurrence of a series gets
            // RecurrenceStyle.
            if (!RecurrenceDependentAppointmentStyleSelector.IsRecurring(appointment))
            {
                return this.NormalStyle;
            }
            return this.RecurrenceStyle;
        }

        /// <summary>
        /// Determines whether [is recurring] [the specified appointment].
        /// </summary>
        /// <param name="appointment">The appointment.</param>
        /// <returns>
        /// <c>true</c> if [is recurring] [the specified appointment]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsRecurring(DisplayAppointment appointment)
        {
            return (appointment.Source.Recurrence != null);
        }

        public RecurrenceDependentAppointmentStyleSelector()
            : base()
        {
        }
    }
}
