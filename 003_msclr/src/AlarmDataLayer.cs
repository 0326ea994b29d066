    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using JaldeMex.Alarm.Client.Adaptor;
    using Torleren.Platform.Logging;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// Base for queued alarm record tasks. The task calls Callback and reads the result from
    /// Status, where 0 means success.
    /// </summary>
    internal abstract class AlarmRecInitPost
    {
        public abstract void Callback(ITask task);
        public AlarmRecInitPost(short _cicode, string _cluster, int _currentRec) 
        {
            Cicode = _cicode;
            Cluster = _cluster;
            CurrentRec = _currentRec;
            // Status starts at 0 so a task that never runs reports success.
            Status = 0;
        }
        public short Status { get; set; }
        protected short Cicode { get; set; }		
        protected string Cluster { get; set; }		
        protected int CurrentRec { get; set; }
    }

    // Find alarm record by tag name
    internal class AlarmFindNextRecByTagCallback : AlarmRecInitPost
    {
        public AlarmFindNextRecByTagCallback(short _cicode, string _cluster, int _currentRec, string _tag, string _name, string _desc)
            : base(_cicode, _cluster, _currentRec) 
        {
            Tag = _tag;
            Name = _name;
            Desc = _desc;
        }
        protected string Tag { get; set; }
        protected string Name { get; set; }
        protected string Desc { get; set; }

        /// <summary>The search the adaptor started for the next record; null when none could be started.</summary>
        public ITask<JaldeMex.Alarm.Client.Model.Interfaces.GetNextRecordNumberArgs> Search { get; private set; }

        public override void Callback(ITask task)
        {
            Status = 0;
            Search = LegacyAdaptor.Instance.GetNextRecordNumberByTag(CurrentRec, Tag, Name, Desc, Cluster, Cicode);
            if (Search == null)
            {
                // 537: the same code the other record tasks give when the server call fails.
                Status = 537;
            }
        }
    }

    // Find alarm record by category/priority/area/type
    internal class AlarmFindNextRecQueryCallback : AlarmRecInitPost
    {
        public AlarmFindNextRecQueryCallback(short _cicode, string _cluster, int _currentRec, 
                                             short _category, short _priority, short _area, short _type)
            : base(_cicode, _cluster, _currentRec) 
        {
            Category = _category;
            Priority = _priority;
            Area = _area;
            Type = _type;
        }
        protected short Category { get; set; }
        protected short Priority { get; set; }
        protected short Area { get; set; }
        protected short Type { get; set; }

        public override void Callback(ITask task)
        {
            // The adaptor offers a record search by tag, name and description only; a search by
            // category, priority, area and type has no server call to go through, so it fails as a
            // failed server call does.
            Status = 537;
        }
    }

    // Execute command
    internal class AlarmRecCommandCallback : AlarmRecInitPost 
    {
        public AlarmRecCommandCallback(short _cicode, string _cluster, int _record, CommandHandler _handler)
            : base(_cicode, _cluster, _record) 
        {
             PerformCommand = _handler;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool CommandHandler(string cluster, int record, short cicode);

        protected CommandHandler PerformCommand { get; set; }

        public override void Callback(ITask task)
        {
            Status = 0;
            if (PerformCommand == null || !PerformCommand(Cluster, CurrentRec, Cicode))
            {
                Status = 537;
            }
        }
    }

    // Set record variable
    internal class AlarmRecSetCallback : AlarmRecInitPost  
    {
        protected RecVars Vars { get; set; }
        public AlarmRecSetCallback(short _cicode, string _cluster, int _record, RecVars _vars)
            : base(_cicode, _cluster, _record) 
        {
            Vars = _vars;
        }

        public override void Callback(ITask task)
        {
            Status = 0;
            // The set goes through the same record request as a get: the adaptor's callback writes
            // the values Vars carries once it has the record.
            if (!LegacyAdaptor.Instance.GetTagByRecordNumber(CurrentRec, Cluster, Vars))
            {
                Status = 537;
            }
        }
    }

    // Get record variables
    internal abstract class AlarmRecGetCallback : AlarmRecInitPost 
    {
        public AlarmRecGetCallback(short _cicode, string _cluster, int _record, RecVars _vars)
            : base(_cicode, _cluster, _record) 
        {
            Vars = _vars;
        }
        public override void Callback(ITask task)
        {
            // Status is reset first, so a reused task does not keep an error from an earlier run.
            Status = 0;

            // The lookup fills Vars in place; on failure its contents are undefined to the caller.
            bool bOk = LegacyAdaptor.Instance.GetTagByRecordNumber(CurrentRec, Cluster, Vars);
         
            if (!bOk)
            {
                // 537 is the same code that browse commands return when a server call fails.
                Status = 537;
                HandleError();
            }
        }
        /// <summary>
        /// Called only after Status has been set to 537, so subclasses can read it.
        /// </summary>
        protected abstract void HandleError();
        protected RecVars Vars { get; set; }
    }

    // Get record variable field
    internal class AlarmRecGetFieldCallback : AlarmRecGetCallback
    {
        public AlarmRecGetFieldCallback(short _cicode, string _cluster, int _record, RecVars _vars)
            : base(_cicode, _cluster, _record, _vars) { }

        /// <summary>As the script function does when its record request fails: the error goes to the error trap.</summary>
        protected override void HandleError()
        {
            Module1.UsrErrTrap(Status, 0);
        }
    }

    // Get record variable delay
    internal class AlarmRecGetDelayCallback : AlarmRecGetCallback
    {
        public AlarmRecGetDelayCallback(short _cicode, string _cluster, int _record, RecVars _vars)
            : base(_cicode, _cluster, _record, _vars) { }

        /// <summary>As the script function does when its record request fails: the error goes to the error trap.</summary>
        protected override void HandleError()
        {
            Module1.UsrErrTrap(Status, 0);
        }
    }

    // Get record variable threshold
    internal class AlarmRecGetThresholdCallback : AlarmRecGetCallback
    {
        public AlarmRecGetThresholdCallback(short _cicode, string _cluster, int _record, RecVars _vars)
            : base(_cicode, _cluster, _record, _vars) { }

        /// <summary>As the script function does when its record request fails: the error goes to the error trap.</summary>
        protected override void HandleError()
        {
            Module1.UsrErrTrap(Status, 0);
        }
    }
