namespace Torleren.Platform.PSI.Client
{
    using System;
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// One tag: reads, writes, its properties and the subscriptions attached to it.
    /// </summary>
    public interface ITagProxy
    {
        TagReference TagReference { get; }

        /// <summary>The tag's configured properties; null when the client has none for it.</summary>
        IDictionary<PropertyId, TagProperty> Properties { get; }

        /// <summary>Reads the tag (empty element) or one of its elements from the device.</summary>
        Task<TagValue> TagRead(string elementName);

        /// <summary>Writes the tag (empty element) or one of its elements; Prop1 is the outcome.</summary>
        Task<OperationStatus> TagWrite(string elementName, TagValue value);

        /// <summary>Starts the subscription: it gets the tag's values from now on.</summary>
        void AddSubscription(ISubscription subscription);

        /// <summary>Stops the subscription; adding it again starts it again.</summary>
        void RemoveSubscription(ISubscription subscription);
    }

    /// <summary>
    /// A tag of the client; its tasks run on its queue.
    /// </summary>
    public class RemoteTagProxy : ITagProxy
    {
        private readonly ITaskQueue _taskQueue;
        private readonly IClient _client;
        private readonly List<RemoteSubscriptionProxy> _subscriptions = new List<RemoteSubscriptionProxy>();
        private IDictionary<PropertyId, TagProperty> _properties;

        public RemoteTagProxy(ITaskQueue taskQueue, TagReference tagReference, IClient client)
        {
            if (tagReference == null)
                throw new ArgumentNullException("tagReference");
            _taskQueue = taskQueue;
            TagReference = tagReference;
            _client = client;
        }

        public TagReference TagReference { get; private set; }

        internal ITaskQueue TaskQueue
        {
            get { return _taskQueue; }
        }

        internal IClient Client
        {
            get { return _client; }
        }

        /// <summary>Fetched from the client the first time it is asked for.</summary>
        public IDictionary<PropertyId, TagProperty> Properties
        {
            get
            {
                if (_properties == null)
                    _properties = _client.GetProperties(TagReference);
                return _properties;
            }
        }

        public Task<TagValue> TagRead(string elementName)
        {
            return new Task<TagValue>(_taskQueue, task => task.Prop1 = _client.Read(new TagElementReference(TagReference, elementName)));
        }

        public Task<OperationStatus> TagWrite(string elementName, TagValue value)
        {
            return new Task<OperationStatus>(_taskQueue, task => task.Prop1 = _client.Write(new TagElementReference(TagReference, elementName), value));
        }

        /// <summary>The subscription must be a <see cref="RemoteSubscriptionProxy"/> of this tag.</summary>
        public void AddSubscription(ISubscription subscription)
        {
            var remote = (RemoteSubscriptionProxy)subscription;
            lock (_subscriptions)
            {
                if (_subscriptions.Contains(remote))
                    return;
                _subscriptions.Add(remote);
            }
            remote.Start();
        }

        public void RemoveSubscription(ISubscription subscription)
        {
            var remote = (RemoteSubscriptionProxy)subscription;
            lock (_subscriptions)
            {
                if (!_subscriptions.Remove(remote))
                    return;
            }
            remote.Stop();
        }
    }
}
