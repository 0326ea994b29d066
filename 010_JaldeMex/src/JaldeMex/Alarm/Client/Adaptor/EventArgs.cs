/*
 * Holds the arguments passed with ready, command-completion, record-lookup, filter-session and
 * Cicode-unblock notifications, each set by its constructor but left writable. The RecVars
 * subclasses tag a record-number request with a RecVarContext naming the get or set it belongs to,
 * plus any delay, threshold or field text it needs. DependentTaskArgs links argument objects into
 * a parent–child tree at construction. The root can then test whether every node in the tree has
 * finished and gather the values of all its descendants. Both concrete tree types treat -1 in
 * Value as not yet finished.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JaldeMex.Alarm.Client.Model.Interfaces;

namespace JaldeMex.Alarm.Client.Adaptor
{
    #region Event Args

    /// <summary>
    /// What a ready event tells: how the data came.
    /// </summary>
    public class BaseReadyEventArgs
    {
        public BaseReadyEventArgs(DataReadyType status)
        {
            Status = status;
        }

        public DataReadyType Status { get; set; }
    }

    public class DisplayViewReadyEventArgs : BaseReadyEventArgs
    {
        public DisplayViewReadyEventArgs(short hCntl, DataReadyType status) : base(status)
        {
            ControlHandle = hCntl;
        }

        public short ControlHandle { get; set; }
    }

    public class AlarmViewReadyEventArgs : BaseReadyEventArgs
    {
        public AlarmViewReadyEventArgs(short hView, DataReadyType status)
            : base(status)
        {
            ViewHandle = hView;
        }

        public short ViewHandle { get; set; }
    }

    public class CommandCompletedArgs
    {
        public CommandCompletedArgs(short hCommandCode, CommandStatus result)
        {
            CommandHandle = hCommandCode;
            Result = result;
        }

        public short CommandHandle { get; set; }

        public CommandStatus Result { get; set; }
    }

    public class GetTagByRecordNumberCompletedArgs
    {
        public GetTagByRecordNumberCompletedArgs(AlarmData data, int localeId, object vars)
        {
            Data = data;
            LocaleId = localeId;
            Vars = vars;
        }

        public AlarmData Data { get; set; }

        public int LocaleId { get; set; }

        public object Vars { get; set; }

    }

    /// <summary>
    /// Context is fixed by each subclass's constructor, one RecVarContext value per subclass, so it
    /// need not be passed by callers.
    /// </summary>
    public abstract class RecVars
    {
        public RecVars(short type, short hTagByRecordNumberCode, RecVarContext context)
        {
            Type = type;
            hRecCode = hTagByRecordNumberCode;
            Context = context;
        }

        public short Type { get; set; }

        public short hRecCode { get; set; }

        public RecVarContext Context { get; set; }
    }

    public class GetDelayRecVars : RecVars
    {
        public GetDelayRecVars(short type, short hGetTagByRecordNumberCode)
            : base(type, hGetTagByRecordNumberCode, RecVarContext.DelayGet)
        {
        }
    }

    public class SetDelayRecVars : RecVars
    {
        public SetDelayRecVars(string delay, short type, short hSetTagByRecordNumberCode)
            : base(type, hSetTagByRecordNumberCode, RecVarContext.DelaySet)
        {
            Delay = delay;
        }

        public string Delay { get; set; }
    }

    public class GetThresholdRecVars : RecVars
    {
        public GetThresholdRecVars(short type, short hGetTagByRecordNumberCode)
            : base(type, hGetTagByRecordNumberCode, RecVarContext.ThresholdGet)
        {
        }
    }

    public class SetThresholdRecVars : RecVars
    {
        public SetThresholdRecVars(string threshold, short type, short hSetTagByRecordNumberCode)
            : base(type, hSetTagByRecordNumberCode, RecVarContext.ThresholdSet)
        {
            Threshold = threshold;
        }

        public string Threshold { get; set; }
    }

    public class GetFieldRecVars : RecVars
    {
        /// <summary>
        /// Type is always 0 for this subclass; the field name in Field is what the request carries
        /// instead.
        /// </summary>
        public GetFieldRecVars(string field, short hGetTagByRecordNumberCode)
            : base(0, hGetTagByRecordNumberCode, RecVarContext.FieldGet)
        {
            Field = field;
        }

        public string Field { get; set; }
    }

    public class AddFilterSessionCompletedArgs
    {
        public AddFilterSessionCompletedArgs(short cicodeHandle, short filterSessionHandle)
        {
            CicodeHandle = cicodeHandle;
            FilterSessionHandle = filterSessionHandle;
        }

        public short CicodeHandle { get; set; }

        public short FilterSessionHandle { get; set; }
    }

    public class ClearAlarmFilterNameArgs
    {
        public ClearAlarmFilterNameArgs(short hCntl)
        {
            AlarmControlBlockHandle = hCntl;
        }

        public short AlarmControlBlockHandle { get; set; }
    }

    public class UnblockCicodeArgs
    {
        /// <summary>
        /// The U1 attributes make halt cross an interop boundary as a single byte rather than the
        /// default four-byte Win32 BOOL; the same applies to the Halt accessors below.
        /// </summary>
        public UnblockCicodeArgs(short cicodeHandle, short result, short error, [MarshalAs(UnmanagedType.U1)] bool halt)
        {
            CicodeHandle = cicodeHandle;
            Result = result;
            Error = error;
            Halt = halt;
        }

        public short CicodeHandle { get; set; }

        public short Result { get; set; }

        public short Error { get; set; }

        public bool Halt
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get;
            [param: MarshalAs(UnmanagedType.U1)]
            set;
        }
    }

    #endregion

    #region Dependent Task Args

    // A tree of Arguments with the ArgType at the root

    public abstract class DependentTaskArgs<ArgType>
    {
        public ArgType Value { get; set; }

        /// <summary>
        /// Set only in the constructor and read back through BlockedCicodeHandle, since nothing
        /// else assigns it.
        /// </summary>
        private short m_blockedCicodeHandle;
        private DependentTaskArgs<ArgType> m_parent;
        /// <summary>
        /// Children add themselves here from their own constructors, and no member removes them.
        /// </summary>
        private List<DependentTaskArgs<ArgType>> m_children;


        public DependentTaskArgs(ArgType initialValue, DependentTaskArgs<ArgType> parentArgs, short blockedCicodeHandle)
        {
            Value = initialValue;
            m_blockedCicodeHandle = blockedCicodeHandle;

            m_parent = parentArgs;
            m_children = new List<DependentTaskArgs<ArgType>>();

            // A null parent makes this object a root. Otherwise it appends itself to the parent's
            // list, which is the only way the tree grows.
            if (m_parent != null)
            {
                m_parent.m_children.Add(this);
            }
        }

        /// <summary>
        /// Each subclass decides what a finished Value looks like; both subclasses here compare it
        /// against a -1 sentinel.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected abstract bool IsComplete();

        [return: MarshalAs(UnmanagedType.U1)]
        public bool AreAllComplete()
        {
            bool result;
            DependentTaskArgs<ArgType> child = null;

            if (!IsComplete())
            {
                result = false;
            }
            else
            {
                result = true;

                foreach (var loopVariable in m_children)
                {
                    child = loopVariable;
                    if (!child.AreAllComplete())
                    {
                        result = false;
                        break;
                    }
                }
            }

            return result;
        }


        public short BlockedCicodeHandle()
        {
            short result;

            result = m_blockedCicodeHandle;

            return result;
        }

        /// <summary>
        /// Follows parent links recursively until a node with no parent, so a root returns itself
        /// and recursion depth equals the node's depth.
        /// </summary>
        public DependentTaskArgs<ArgType> GetRoot()
        {
            DependentTaskArgs<ArgType> result;
            if (m_parent == null)
            {
                result = this;
            }
            else
            {
                result = m_parent.GetRoot();
            }

            return result;
        }

        /// <summary>
        /// Collects the Values of all descendants, but not this node's own, in depth-first
        /// pre-order: each child's Value comes before its own descendants and before the next
        /// child. Example: a root with children A, which has child B, and C gives [A, B, C]. A node
        /// without children returns an empty list.
        /// </summary>
        public List<ArgType> GetDependentArgs()
        {
            List<ArgType> result = null;
            DependentTaskArgs<ArgType> child = null;

            result = new List<ArgType>();
        foreach (var loopVariable in m_children)
            {
                child = loopVariable;
                result.Add(child.Value);
                result.AddRange(child.GetDependentArgs());
            }

            return result;
        }
    }

    public class CreateFilterSessionArgs : DependentTaskArgs<short>, IRowFilterSessionCreateArgs
    {
        public virtual IRowFilterSession RowFilterSession { get; set; }

        /// <summary>
        /// Value starts at -1, which IsComplete reads as unfinished; the created session handle has
        /// to be stored in Value for this node to count as done.
        /// </summary>
        public CreateFilterSessionArgs(CreateFilterSessionArgs parentArgs, short blockedCicodeHandle)
            : base(-1, parentArgs, blockedCicodeHandle)
        {
        }

        [return: MarshalAs(UnmanagedType.U1)]
        override protected bool IsComplete()
        {
            bool result;

            // Every value except -1 counts as done, including 0 and other negative numbers.
            result = (Value != -1);

            return result;
        }
    }

    /// <summary>
    /// Result is only another name for Value, so assigning Result is what marks this node complete.
    /// </summary>
    public class CommitFilterArgs : DependentTaskArgs<AlarmError>, ICommitFilterArgs
    {
        /// <summary>
        /// The result, kept as Value.
        /// </summary>
        public virtual AlarmError Result
        {
            get
            {
                return Value;
            }
            set
            {
                Value = value;
            }
        }

        /// <summary>
        /// Casting -1 to AlarmError lets the enum-typed Value use the same sentinel, so IsComplete
        /// stays false until Result is assigned.
        /// </summary>
        public CommitFilterArgs(CommitFilterArgs parentArgs, short blockedCicodeHandle)
            : base((AlarmError)(-1), parentArgs, blockedCicodeHandle)
        {
        }

        [return: MarshalAs(UnmanagedType.U1)]
        override protected bool IsComplete()
        {
            bool result;

            result = (Value != (AlarmError)(-1));

            return result;
        }
    }

    #endregion

}
