/*
 * Defines an appointment record for a named resource and a named list that holds such records.
 * Every appointment constructor overload chains, sometimes through other overloads, into the
 * ten-parameter one. Along the way the chain fills in whatever the caller left out: occurrence
 * times equal to Start and End, an empty description, no recurrence, Id set to InvalidId and
 * Inherited false. The list type only names a collection; adding, removing and ordering
 * appointments is left to callers of Schedules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldeMex.TimeSchedulerControls
{
    // An appointment/event that a resource has. The full name of the resource it belongs to
    // is kept in ResourceFullName.
    public class SchedulerResourceAppointment
    {
        /// <summary>
        /// The id stored by the overloads that take no id argument.
        /// </summary>
        public const int InvalidId = -1;
        public string ResourceFullName { get; set; }
        public string State { get; set; }
        public DateTime Start { get; set; }
        /// <summary>
        /// OccurrenceStart and OccurrenceEnd are stored apart from Start and End; overloads without
        /// occurrence arguments copy Start and End into them.
        /// </summary>
        public DateTime OccurrenceStart { get; set; }
        public DateTime End { get; set; }
        public DateTime OccurrenceEnd { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Null whenever the chosen overload takes no recurrence argument.
        /// </summary>
        public ScheduleEntryRecurrenceData Recurrence { get; set; }

        // Id is to support users to save some integer id for identifying it to database stuffs.
        public int Id { get; set; }

        // Indicate whether the schedule is a resource schedule inherited from upper SCADA resource all the way up
        // This usually tells the controls to take actions
        public bool Inherited { get; set; }

        // Overloading constructor to allow appointment with or without an id
        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime end,
            bool inherited, int id) :
            this(resource, state, start, end, "", null, id, inherited)
        {
        }

        /// <summary>
        /// Same as the overload above but with a description; recurrence stays null and the
        /// occurrence times come from start and end through the eight-parameter constructor.
        /// </summary>
        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime end,
            bool inherited, int id, string description) :
            this(resource, state, start, end, description, null, id, inherited)
        {
        }

        /// <summary>
        /// Takes explicit occurrence times and goes straight to the full constructor with an empty
        /// description and no recurrence.
        /// </summary>
        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime occurrenceStart
            , DateTime end, DateTime occurrenceEnd
            , bool inherited, int id) :
            this(resource, state, start, occurrenceStart, end, occurrenceEnd, "", null, id, inherited)
        {
        }

        /// <summary>
        /// Has no id or inherited flag; it reaches the full constructor through the seven- and
        /// eight-parameter overloads and ends with Id InvalidId and Inherited false.
        /// </summary>
        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime end,
            string description) :
            this(resource, state, start, end, description, null, InvalidId)
        {
        }

        /// <summary>
        /// The occurrence-time form of the overload above, routed through the nine-parameter
        /// overload, which supplies Inherited false.
        /// </summary>
        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime occurrenceStart
            , DateTime end, DateTime occurrenceEnd, string description) :
            this(resource, state, start, occurrenceStart, end, occurrenceEnd, description, null, InvalidId)
        {
        }

        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime end,
            string description, int id) :
            this(resource, state, start, end, description, null, id)
        {
        }

        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime occurrenceStart
            , DateTime end, DateTime occurrenceEnd, string description, int id) :
            this(resource, state, start, occurrenceStart, end, occurrenceEnd, description, null, id)
        {
        }

        /// <summary>
        /// For a recurring appointment without an id, so Id becomes InvalidId.
        /// </summary>
        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime end,
            string description, ScheduleEntryRecurrenceData recurrence) :
            this(resource, state, start, end, description, recurrence, InvalidId)
        {
        }

        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime occurrenceStart,
            DateTime end, DateTime occurrenceEnd, string description, ScheduleEntryRecurrenceData recurrence) :
            this(resource, state, start, occurrenceStart, end, occurrenceEnd, description, recurrence, InvalidId)
        {
        }

        /// <summary>
        /// Fixes Inherited to false; the non-inherited overloads without occurrence times all pass
        /// through here.
        /// </summary>
        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime end,
            string description, ScheduleEntryRecurrenceData recurrence, int id) :
            this(resource, state, start, end, description, recurrence, id, false)
        {
        }

        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime occurrenceStart,
            DateTime end, DateTime occurrenceEnd, string description, ScheduleEntryRecurrenceData recurrence, int id) :
            this(resource, state, start, occurrenceStart, end, occurrenceEnd, description, recurrence, id, false)
        {
        }

        /// <summary>
        /// Passes start and end twice, so OccurrenceStart equals Start and OccurrenceEnd equals
        /// End.
        /// </summary>
        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime end,
            string description, ScheduleEntryRecurrenceData recurrence, int id, bool inherited) :
            this(resource, state, start, start, end, end, description, recurrence, id, inherited)
        {

        }

        /// <summary>
        /// The only constructor that assigns fields, and every overload ends here. Arguments are
        /// stored as given, with no check such as end being after start.
        /// </summary>
        public SchedulerResourceAppointment(string resource, string state, DateTime start, DateTime occurrenceStart, DateTime end, DateTime occurrenceEnd,
            string description, ScheduleEntryRecurrenceData recurrence, int id, bool inherited)
        {
            this.ResourceFullName = resource;
            this.State = state;
            this.Start = start;
            this.OccurrenceStart = occurrenceStart;
            this.End = end;
            this.OccurrenceEnd = occurrenceEnd;
            // A null description is stored as an empty string, so Description is not null straight
            // after construction, although the public setter can still assign null later.
            if (description == null)
            {
                this.Description = "";
            }
            else
            {
                this.Description = description;
            }
            this.Recurrence = recurrence;
            this.Id = id;
            this.Inherited = inherited;
        }
    }


    /// <summary>
    /// A named list of appointments; SchedulerResource receives one of these when a load completes.
    /// </summary>
    public class SchedulerResourceAppointments
    {
        public string Name { get; set; }
        /// <summary>
        /// Created empty by the constructor; the setter is private, so callers change the list's
        /// contents rather than replace the list.
        /// </summary>
        public virtual List<SchedulerResourceAppointment> Schedules { get; private set; }

        public SchedulerResourceAppointments(string name)
        {
            this.Name = name;
            this.Schedules = new List<SchedulerResourceAppointment>();
        }
    }
}
