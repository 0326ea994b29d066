namespace Torleren.Platform.PSI.Client
{
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;

    public delegate void SubscriptionValueChangedHandler(ISubscription subscription);

    /// <summary>
    /// A subscription to a tag: its latest value, and an event for each new one.
    /// </summary>
    public interface ISubscription
    {
        TagElementReference TagElemRef { get; }

        /// <summary>The latest value; before the first, no value with quality bad, waiting for initial data.</summary>
        TagValue Value { get; }

        IList<PSIAttribute> Attributes { get; }

        /// <summary>Raised on the subscription's task queue.</summary>
        event SubscriptionValueChangedHandler ValueChanged;
    }

    /// <summary>
    /// A subscription through the client: while its tag proxy has it, the values the client pushes
    /// are stored and announced on the queue.
    /// </summary>
    public class RemoteSubscriptionProxy : ISubscription
    {
        private readonly ITaskQueue _taskQueue;
        private readonly RemoteTagProxy _tagProxy;
        private readonly object _lock = new object();
        private object _handle;
        private int _generation;

        public RemoteSubscriptionProxy(ITaskQueue taskQueue, RemoteTagProxy tagProxy, TagReference tagReference, string elementName, IList<PSIAttribute> attributes)
        {
            _taskQueue = taskQueue;
            _tagProxy = tagProxy;
            TagElemRef = new TagElementReference(tagReference, elementName);
            Attributes = attributes;
            Value = new TagValue(null, Quality.BadWaitingForInitialData, Timestamp.Now);
        }

        public TagElementReference TagElemRef { get; private set; }

        public TagValue Value { get; private set; }

        public IList<PSIAttribute> Attributes { get; private set; }

        public event SubscriptionValueChangedHandler ValueChanged;

        internal void Start()
        {
            int generation;
            lock (_lock)
            {
                if (_handle != null)
                    return;
                generation = ++_generation;
            }
            var handle = _tagProxy.Client.Subscribe(TagElemRef, Attributes, value => OnValue(generation, value));
            lock (_lock)
            {
                _handle = handle;
            }
        }

        internal void Stop()
        {
            object handle;
            lock (_lock)
            {
                handle = _handle;
                _handle = null;
                _generation++;
            }
            if (handle != null)
                _tagProxy.Client.Unsubscribe(handle);
        }

        /// <summary>
        /// Values pushed after a stop (for an earlier start) are dropped.
        /// </summary>
        private void OnValue(int generation, TagValue value)
        {
            new Task(_taskQueue, task =>
            {
                lock (_lock)
                {
                    if (generation != _generation)
                        return;
                }
                Value = value;
                var handler = ValueChanged;
                if (handler != null)
                    handler(this);
            }).Enqueue();
        }
    }
}
