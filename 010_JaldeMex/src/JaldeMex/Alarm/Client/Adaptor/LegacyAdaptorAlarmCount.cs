using System;
using JaldeMex.Alarm.Client.Model;
using JaldeMex.Alarm.Client.Model.Interfaces;
using Torleren.Platform.Tasks;

namespace JaldeMex.Alarm.Client.Adaptor
{
    /// <summary>
    /// A count the runtime reads by its ID: its data count comes from the adaptor's session for the
    /// filter, again whenever the filter changes; each new result unblocks the Cicode waiting on it,
    /// and a count not read for longer than its keep-alive is discarded.
    /// </summary>
    public class LegacyAdaptorAlarmCount : AlarmCount
    {
        private readonly LegacyAdaptor _adaptor;
        private DateTime _lastAccessTime = DateTime.Now;

        public LegacyAdaptorAlarmCount(LegacyAdaptor adaptor, IAlarmFilter filter, string identity, int id, AlarmCountType type)
            : base(adaptor.TaskQueue, filter, identity)
        {
            _adaptor = adaptor;
            ID = id;
            Type = type;
            CreateDataCount();
        }

        public int ID { get; private set; }

        public AlarmCountType Type { get; private set; }

        /// <summary>
        /// How long, in milliseconds, the count lives without being read.
        /// </summary>
        public int KeepAlive { get; set; }

        public void UpdateAccessTime()
        {
            _lastAccessTime = DateTime.Now;
        }

        public bool IsExpired(DateTime time)
        {
            return (time - _lastAccessTime).TotalMilliseconds > KeepAlive;
        }

        protected override void ReceivedCountChangedEvent(IDataCountChangedEventArgs args)
        {
            base.ReceivedCountChangedEvent(args);
            _adaptor.AlarmCountUnblock(this);
        }

        protected override void ReceivedFilterModifiedEvent(FilterModifiedEventArgs args)
        {
            CreateDataCount();
        }

        protected override void ReceivedFilterUnsubscribedEvent()
        {
            _adaptor.AlarmCountDiscard(this);
        }

        private void CreateDataCount()
        {
            ITask<IDataCount> create = _adaptor.CreateDataCount(Filter);
            if (create != null)
            {
                create.Completed.Register(TaskQueue, t => AssignNewDataCount(create.Prop1));
                create.Enqueue();
            }
        }
    }
}
