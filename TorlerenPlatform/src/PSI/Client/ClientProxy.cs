namespace Torleren.Platform.PSI.Client.Interfaces
{
    using Torleren.Platform.Tasks;

    /// <summary>
    /// The client as seen from one task queue.
    /// </summary>
    public interface IClientProxy
    {
        /// <summary>
        /// Resolves a full tag name on the queue; Prop1 is the reference, or null with the task's
        /// Exception set when the name is not valid or not configured.
        /// </summary>
        Task<TagReference> CreateTagReferenceFromTagName(string fullTagName);

        IClient GetClient();

        event IOStateChangedHandler IOStateChanged;
    }
}

namespace Torleren.Platform.PSI.Client
{
    using System;
    using Torleren.Platform.PSI.Client.Interfaces;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// The failure of a call to the client, with its status.
    /// </summary>
    public class OperationStatusException : Exception
    {
        public OperationStatusException(OperationStatus status, string message) : base(message)
        {
            Status = status;
        }

        public OperationStatus Status { get; private set; }
    }

    /// <summary>
    /// Passes the calls of one task queue on to the client.
    /// </summary>
    public class ClientProxy : IClientProxy
    {
        private readonly IClient _client;
        private readonly ITaskQueue _taskQueue;

        public ClientProxy(IClient client, ITaskQueue taskQueue)
        {
            _client = client;
            _taskQueue = taskQueue;
        }

        public Task<TagReference> CreateTagReferenceFromTagName(string fullTagName)
        {
            return new Task<TagReference>(_taskQueue, task =>
            {
                if (!TagReference.IsFullTagNameSyntaxValid(fullTagName))
                    throw new OperationStatusException(OperationStatus.TagNameNotValid, "Tag name not valid: \"" + fullTagName + "\"");
                TagReference tagReference;
                var status = _client.ResolveTagName(fullTagName, out tagReference);
                if (status != OperationStatus.Success)
                    throw new OperationStatusException(status, string.Format("Tag \"{0}\" not resolved: {1}", fullTagName, status));
                task.Prop1 = tagReference;
            });
        }

        public IClient GetClient()
        {
            return _client;
        }

        public event IOStateChangedHandler IOStateChanged
        {
            add { _client.IOStateChanged += value; }
            remove { _client.IOStateChanged -= value; }
        }
    }
}
