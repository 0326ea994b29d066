// Build-only stand-in of the Telerik WPF controls (a library this machine cannot have) that the
// scheduler controls (017) name: each type is a plain WPF class with only the members 017 calls.
// It draws no schedule; WPF does not run here, so 017 is built, not run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.ScheduleView")]

namespace Telerik.Windows.Controls
{
    using Telerik.Windows.Controls.ScheduleView;

    public class Theme
    {
    }

    public class Office_SilverTheme : Theme
    {
    }

    public static class StyleManager
    {
        public static Theme ApplicationTheme { get; set; }

        /// <summary>
        /// Empty in this stub, so the element keeps its own look, unlike Telerik, where this gives
        /// the element the theme of the given parent.
        /// </summary>
        public static void SetThemeFromParent(DependencyObject element, DependencyObject parent)
        {
        }
    }

    public interface ICategory
    {
        Brush CategoryBrush { get; set; }

        string CategoryName { get; set; }

        string DisplayName { get; set; }
    }

    public interface IWindowInteropabilityAdapter
    {
        IntPtr Handle { get; }
    }

    public static class WindowInteropabilityHelper
    {
        public static readonly DependencyProperty WindowInteropabilityAdapterProperty =
            DependencyProperty.RegisterAttached("WindowInteropabilityAdapter", typeof(IWindowInteropabilityAdapter), typeof(WindowInteropabilityHelper));

        public static IWindowInteropabilityAdapter GetWindowInteropabilityAdapter(DependencyObject element)
        {
            return (IWindowInteropabilityAdapter)element.GetValue(WindowInteropabilityAdapterProperty);
        }

        public static void SetWindowInteropabilityAdapter(DependencyObject element, IWindowInteropabilityAdapter value)
        {
            element.SetValue(WindowInteropabilityAdapterProperty, value);
        }
    }

    public class RadWindow : HeaderedContentControl
    {
        public ResizeMode ResizeMode { get; set; }

        public bool? DialogResult { get; set; }

        /// <summary>
        /// Shows nothing and returns at once in this stub, so DialogResult keeps whatever a caller
        /// set; Telerik opens the window as a modal dialog.
        /// </summary>
        public void ShowDialog()
        {
        }

        /// <summary>
        /// Does nothing here, unlike Telerik, which closes the window.
        /// </summary>
        public void Close()
        {
        }

        protected virtual IntPtr GetWindowOwnerHandle()
        {
            return IntPtr.Zero;
        }

        protected virtual ContentControl GetWindowOwner()
        {
            return null;
        }
    }

    public class SchedulerWindow : RadWindow, IScheduleViewDialogHost
    {
        public ScheduleViewBase ScheduleView { get; set; }
    }

    public class SchedulerDialog : ContentControl
    {
    }

    public class AppointmentDialogViewModel
    {
        public event EventHandler Confirmed;

        public event EventHandler Cancelled;
    }

    public class ConfirmDialogViewModel
    {
    }

    public class RadTreeViewItem : HeaderedItemsControl
    {
        public bool IsSelected { get; set; }
    }

    public class RadScheduleView : ScheduleViewBase
    {
    }

    public class Appointment : AppointmentBase
    {
        public string Body { get; set; }

        public override void CopyFrom(IAppointment other)
        {
            base.CopyFrom(other);
            var appointment = other as Appointment;
            if (appointment != null)
                Body = appointment.Body;
        }
    }
}

namespace Telerik.Windows.Controls.ScheduleView
{
    public enum DialogType
    {
        AppointmentDialog,
        RecurrenceChoiceDeleteDialog,
        RecurrenceChoiceEditDialog,
        RecurrenceDialog,
        ConfirmationDialog
    }

    public interface IDateSpan
    {
        DateTime Start { get; }

        DateTime End { get; }
    }

    public interface IScheduleViewDialogHost
    {
    }

    public interface IScheduleViewDialogHostFactory
    {
        IScheduleViewDialogHost CreateNew(ScheduleViewBase scheduleView, DialogType dialogType);
    }

    public class ViewDefinitionBase : DependencyObject
    {
    }

    public class ScheduleViewBase : Control
    {
        /// <summary>
        /// This stub never raises this event, and VisibleRange changes only when a caller sets it,
        /// unlike Telerik, which raises the event when the shown range changes.
        /// </summary>
        public event EventHandler VisibleRangeChanged;

        public IEnumerable AppointmentsSource { get; set; }

        public IEnumerable SpecialSlotsSource { get; set; }

        public IDateSpan VisibleRange { get; set; }

        public ScheduleViewDragDropBehavior DragDropBehavior { get; set; }

        public IList<IOccurrence> SelectedAppointments { get; } = new List<IOccurrence>();

        /// <summary>
        /// Empty in this stub, unlike Telerik, which scrolls the view so that the given time is
        /// shown.
        /// </summary>
        public void ScrollTimeRuler(TimeSpan time, bool alignToTop, bool animate)
        {
        }
    }

    public interface IAppointment
    {
        DateTime Start { get; set; }

        DateTime End { get; set; }

        string Subject { get; set; }

        IAppointment Copy();

        void CopyFrom(IAppointment other);
    }

    public class AppointmentBase : IAppointment, IOccurrence
    {
        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public string Subject { get; set; }

        public ICategory Category { get; set; }

        public virtual IAppointment Copy()
        {
            var copy = new AppointmentBase();
            copy.CopyFrom(this);
            return copy;
        }

        public virtual void CopyFrom(IAppointment other)
        {
            Start = other.Start;
            End = other.End;
            Subject = other.Subject;
            var appointment = other as AppointmentBase;
            if (appointment != null)
                Category = appointment.Category;
        }
    }

    public class Appointment : Telerik.Windows.Controls.Appointment
    {
    }

    public interface IOccurrence
    {
    }

    public class Occurrence : IOccurrence
    {
        public IAppointment Appointment { get; set; }
    }

    public class Slot
    {
        public Slot()
        {
        }

        public virtual Slot Copy()
        {
            var copy = new Slot();
            copy.CopyFrom(this);
            return copy;
        }

        public void CopyFrom(Slot other)
        {
            Start = other.Start;
            End = other.End;
        }

        public Slot(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool IsReadOnly { get; set; }
    }

    public class DragDropState
    {
        public IEnumerable DraggedAppointments { get; set; }

        public object Appointment { get; set; }
    }

    public class ScheduleViewDragDropBehavior
    {
        public virtual bool CanDrop(DragDropState state)
        {
            return true;
        }

        public virtual bool CanResize(DragDropState state)
        {
            return true;
        }
    }

    public class ScheduleViewStyleSelector
    {
        public virtual Style SelectStyle(object item, DependencyObject container, ViewDefinitionBase activeViewDefinition)
        {
            return null;
        }
    }

    public class OrientedAppointmentItemStyleSelector : ScheduleViewStyleSelector
    {
    }

    public class AppointmentCreatingEventArgs : EventArgs
    {
        public IAppointment Appointment { get; set; }

        public bool Cancel { get; set; }
    }

    public class AppointmentCreatedEventArgs : EventArgs
    {
        public IAppointment CreatedAppointment { get; set; }
    }

    public class AppointmentEditingEventArgs : EventArgs
    {
        public IAppointment Appointment { get; set; }

        public bool Cancel { get; set; }
    }

    public class AppointmentEditedEventArgs : EventArgs
    {
        public IAppointment Appointment { get; set; }
    }

    public class AppointmentDeletingEventArgs : EventArgs
    {
        public IAppointment Appointment { get; set; }

        public bool Cancel { get; set; }
    }

    public class AppointmentDeletedEventArgs : EventArgs
    {
        public IAppointment Appointment { get; set; }
    }

    public class AppointmentSavingEventArgs : EventArgs
    {
    }

    public class ShowDialogEventArgs : EventArgs
    {
        public object DialogViewModel { get; set; }

        public bool Cancel { get; set; }
    }
}
