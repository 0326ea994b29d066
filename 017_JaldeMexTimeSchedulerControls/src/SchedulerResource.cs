using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using JaldeMex.CTAPIWrapper;

using System;
using System.Collections.Generic;

namespace JaldeMex.TimeSchedulerControls
{
    // Supports:
    //      - Hierarchical tree structure (parent and children) that mimic PelnoVik's data model
    //      - Loading and storing of data
    //      - List of states
    //      - Other appointments that the resource has
    //      - Virtual resource - when it is virtual, it is not part of the main tree and can be added/removed any time

    // Does not support:
    //      - Sorting by name
    //      - Data persisting
    //      The supportation is suggested to be in another inherited class.
    public class SchedulerResource
    {
        public delegate void LoadSchedulesCompletedEventHandler();
        public delegate void LoadSchedulesFailedEventHandler();
        public delegate void GetSchedulingFileDiskTimeCompletedEventHandler(DateTime time);

        /// <summary>
        /// Only one pending load callback pair is held per resource; a second LoadSchedules before
        /// the first finishes replaces the callbacks, and both completions call the newer ones.
        /// </summary>
        LoadSchedulesCompletedEventHandler _loadSchedulesCompletedEventHandler;
        LoadSchedulesFailedEventHandler _loadSchedulesFailedEventHandler;

        LoadSchedulesCompletedEventHandler _loadRuntimeSchedulesCompletedEventHandler;
        LoadSchedulesFailedEventHandler _loadRuntimeSchedulesFailedEventHandler;

        /// <summary>
        /// Set when states changed while notifications were off, so the change can be reported
        /// later.
        /// </summary>
        bool _silentStatesChanged;

        public event EventHandler StatesChanged;

        public virtual string Name { get; set; }

        public virtual SchedulerResource Parent { get; set; }

        public virtual ResourceTree Root { get; set; }

        public virtual List<SchedulerResource> Children
        {
            get
            {
                return _children;
            }
        }

        public virtual IEnumerable<ResourceState> States
        {
            get
            {
                return _states;
            }
        }

        public bool NotifyStatesChange
        {
            get { return _notifyStatesChange; }
            set
            {
                if (_notifyStatesChange != value)
                {
                    _notifyStatesChange = value;

                    // Turning notification back on raises StatesChanged once for any number of
                    // changes made while it was off.
                    if (_notifyStatesChange && _silentStatesChanged)
                    {
                        // Raise once for silent changes
                        EventHandler handler = StatesChanged;
                        // Cleared before the handler runs so a handler that changes states again
                        // starts with a fresh flag.
                        _silentStatesChanged = false;
                        if (handler != null)
                        {
                            handler(this, new EventArgs());
                        }
                    }
                }
            }
        }

        public bool IsVirtual { get; set; }

        public virtual SchedulerResourceAppointments ResourceAppointments { get; private set; }

        public virtual SchedulerResourceAppointments RuntimeAppointments { get; private set; }


        private readonly List<SchedulerResource> _children = new List<SchedulerResource>();

        private List<ResourceState> _states = new List<ResourceState>();

        private bool _notifyStatesChange = true;

        public SchedulerResource(ResourceTree root)
            : this(root, null, null)
        {
        }

        public SchedulerResource(ResourceTree root, string name) :
            this(root, null, name)
        {
        }

        public SchedulerResource(ResourceTree root, SchedulerResource parent, string name)
        {
            Parent = parent;
            Name = name;
            Root = root;
        }

        /// <summary>
        /// Checks whether the tree/subtree of which this SchedulerResource node is the root has a name or not
        /// </summary>
        /// <returns>Whether the subtree has a name</returns>
        public bool IsEmpty()
        {
            // True only for a node with neither children nor a name; an unnamed node with children
            // is not empty.
            return Children.Count == 0 && string.IsNullOrEmpty(Name);
        }

        /// <summary>
        /// Gets the full name of the resource by looking upwards recursively to its parent.
        /// The name is constructred in the style of Area.Folder.Controller.Schedule
        /// </summary>
        /// <returns>Full name of the resource</returns>
        public virtual string GetResourceFullName()
        {
            // The root name has no leading separator, e.g. Area > Folder > Sched gives
            // "Area.Folder.Sched". A null Name at any level yields an empty segment.
            if (Parent == null)
            {
                return Name;
            }

            return Parent.GetResourceFullName() + "." + Name;
        }

        /// <summary>
        /// Gets the last modified time of the scheduling file on disk
        /// for the resource tree that this resource belongs to.
        /// </summary>
        /// <returns>Last modified time of the scheduling file on disk</returns>
        public virtual DateTime GetSchedulingFileDiskTime()
        {
            // Root must be set; every resource delegates to the shared tree.
            return Root.GetSchedulingDiskTime();
        }

        /// <summary>
        /// Gets the last modified time of the dataserver memory ini file,
        /// for the resource tree that this resource belongs to.
        /// </summary>
        /// <returns>Last modified time of the dataserver memory ini file</returns>
        public virtual DateTime GetRDBMemoryTime()
        {
            return Root.GetRDBMemoryTime();
        }

        /// <summary>
        /// Asynchronously load all schedules from the PelnoVik runtime database for this
        /// particular resource along the lines. The resource must exist on the tree and be with full
        /// resource name, i.e. with point (.) as a separator between upper layer names
        /// to tell the tree what upper layer names it is under.
        /// </summary>
        public virtual void LoadSchedules(DateTime startRange, DateTime endRange, LoadSchedulesCompletedEventHandler completedEventHandler, LoadSchedulesFailedEventHandler failedEventHandler)
        {
            // Stored before the load starts because completion comes back through
            // LoadSchedulesCompleted and LoadSchedulesFailed.
            _loadSchedulesCompletedEventHandler = completedEventHandler;
            _loadSchedulesFailedEventHandler = failedEventHandler;

            // If there's a parent, then this simply forwards the request to the parent with this resource as the
            // loadSchedulesCompleteEventHandler. Once the parent is done, then it will complete by calling the
            // LoadSchedulesCompleted function in this resource.
            // If there's no parent, then it loads directly from the path, and can complete directly.
            if (Parent != null)
            {
                // Load this resource's appointments after the parent's have loaded.
                Parent.LoadSchedules(startRange, endRange, delegate()
                {
                    // When parent is done, can then load this resource's appointments.
                    Root.LoadSchedules(this.GetResourceFullName(), startRange, endRange, LoadSchedulesCompleted, LoadSchedulesFailed);
                },
                LoadSchedulesFailed);
            }
            else
            {
                Root.LoadSchedules(this.GetResourceFullName(), startRange, endRange, LoadSchedulesCompleted, LoadSchedulesFailed);
            }
        }




        /// <summary>
        /// Asynchronously load all runtime schedules for this particular resource.
        /// The resource must exist on the tree and be with full
        /// resource name, i.e. with point (.) as a separator between upper layer names
        /// to tell the tree what upper layer names it is under.
        /// </summary>
        public virtual void LoadRuntimeSchedules(DateTime startRange, DateTime endRange,
            LoadSchedulesCompletedEventHandler completedEventHandler, LoadSchedulesFailedEventHandler failedEventHandler)
        {
            _loadRuntimeSchedulesCompletedEventHandler = completedEventHandler;
            _loadRuntimeSchedulesFailedEventHandler = failedEventHandler;

            // Unlike LoadSchedules, runtime loading does not wait for the parents.
            Root.LoadRuntimeSchedules(this.GetResourceFullName(), startRange, endRange, LoadRuntimeSchedulesCompleted, LoadRuntimeSchedulesFailed);
        }

        public void AddState(ResourceState state)
        {
            _states.Add(state);
            NotifyStatesChanged();
        }

        public void RemoveState(ResourceState state)
        {
            _states.Remove(state);
            NotifyStatesChanged();
        }

        private void LoadSchedulesCompleted(SchedulerResourceAppointments schedules)
        {
            // Replaces any earlier result rather than merging with it.
            ResourceAppointments = schedules;
            if (_loadSchedulesCompletedEventHandler != null)
            {
                _loadSchedulesCompletedEventHandler();
            }
        }

        private void LoadSchedulesFailed()
        {
            if (_loadSchedulesFailedEventHandler != null)
            {
                _loadSchedulesFailedEventHandler();
            }
        }

        private void LoadRuntimeSchedulesCompleted(SchedulerResourceAppointments schedules)
        {
            RuntimeAppointments = schedules;
            if (_loadRuntimeSchedulesCompletedEventHandler != null)
            {
                _loadRuntimeSchedulesCompletedEventHandler();
            }
        }

        private void LoadRuntimeSchedulesFailed()
        {
            if (_loadRuntimeSchedulesFailedEventHandler != null)
            {
                _loadRuntimeSchedulesFailedEventHandler();
            }
        }

        private void NotifyStatesChanged()
        {
            // Set first so a change made with notification off is remembered for the
            // NotifyStatesChange setter.
            _silentStatesChanged = true;
            if (NotifyStatesChange)
            {
                // Copied to a local so a concurrent unsubscribe cannot null it between the check
                // and the call.
                EventHandler handler = StatesChanged;
                _silentStatesChanged = false;
                if (handler != null)
                {
                    handler(this, new EventArgs());
                }
            }
        }

    }


}
