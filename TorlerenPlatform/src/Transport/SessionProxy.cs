namespace Torleren.Platform.Transport
{
    using System;
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;

    public delegate void SessionProxyEventHandler(SessionProxy sessionProxy);

    /// <summary>
    /// Handles a received message; <paramref name="originatingTask"/> is the task of the proxy's
    /// queue the message is handled in.
    /// </summary>
    public delegate void ReceivedMessageHandler(SessionProxy sender, IMessage message, ITask originatingTask);

    /// <summary>
    /// A session seen from one task queue. Once attached, the session's events and the messages it
    /// receives reach the proxy as tasks on that queue, in the order the session raised them; each
    /// message goes to the handler registered for its type, and one of a type with no handler is
    /// dropped.
    /// </summary>
    public class SessionProxy
    {
        private readonly Dictionary<Type, ReceivedMessageHandler> _messageHandlers = new Dictionary<Type, ReceivedMessageHandler>();

        public SessionProxy(ISession session, ITaskQueue taskQueue)
        {
            Session = session;
            TaskQueue = taskQueue;
            State = ConnectionState.Disconnected;
        }

        public ISession Session { get; private set; }

        public ITaskQueue TaskQueue { get; private set; }

        /// <summary>
        /// The session's state as last reported on the proxy's queue.
        /// </summary>
        public ConnectionState State { get; private set; }

        public AuthenticationLevel AuthenticationLevel
        {
            get { return Session.AuthenticationLevel; }
        }

        public event SessionProxyEventHandler Connected;

        public event SessionProxyEventHandler ConnectFailed;

        public event SessionProxyEventHandler Disconnected;

        public event SessionProxyEventHandler HighWaterMark;

        public event SessionProxyEventHandler LowWaterMark;

        public virtual void Attach()
        {
            Session.Connected += HandleSessionConnected;
            Session.ConnectFailed += HandleSessionConnectFailed;
            Session.Disconnected += HandleSessionDisconnected;
            Session.HighWaterMark += HandleSessionHighWaterMark;
            Session.LowWaterMark += HandleSessionLowWaterMark;
            Session.MessageReceived += HandleSessionMessageReceived;
        }

        public virtual void Detach()
        {
            Session.Connected -= HandleSessionConnected;
            Session.ConnectFailed -= HandleSessionConnectFailed;
            Session.Disconnected -= HandleSessionDisconnected;
            Session.HighWaterMark -= HandleSessionHighWaterMark;
            Session.LowWaterMark -= HandleSessionLowWaterMark;
            Session.MessageReceived -= HandleSessionMessageReceived;
        }

        public void Send(IMessage message)
        {
            Send(message, null);
        }

        public void Send(IMessage message, IUser user)
        {
            Session.Send(message, user).Enqueue();
        }

        /// <summary>
        /// Registers the handler of the received messages of one type (for messages that come on
        /// behalf of no user), in place of any registered before.
        /// </summary>
        protected void RegisterReceivedMessageHandler(Type messageType, ReceivedMessageHandler handler)
        {
            lock (_messageHandlers)
                _messageHandlers[messageType] = handler;
        }

        protected void UnregisterReceivedMessageHandler(Type messageType)
        {
            lock (_messageHandlers)
                _messageHandlers.Remove(messageType);
        }

        /// <summary>
        /// Runs on the proxy's queue for each received message.
        /// </summary>
        protected virtual void OnMessageReceived(IMessage message, IUser user, ITask originatingTask)
        {
            ReceivedMessageHandler handler;
            lock (_messageHandlers)
                _messageHandlers.TryGetValue(message.GetType(), out handler);
            if (handler != null)
                handler(this, message, originatingTask);
        }

        private void HandleSessionConnected(ISession session)
        {
            new Task(TaskQueue, task =>
            {
                State = ConnectionState.Connected;
                Raise(Connected);
            }).Enqueue();
        }

        private void HandleSessionConnectFailed(ISession session)
        {
            new Task(TaskQueue, task =>
            {
                State = ConnectionState.Disconnected;
                Raise(ConnectFailed);
            }).Enqueue();
        }

        private void HandleSessionDisconnected(ISession session)
        {
            new Task(TaskQueue, task =>
            {
                State = ConnectionState.Disconnected;
                Raise(Disconnected);
            }).Enqueue();
        }

        private void HandleSessionHighWaterMark(ISession session)
        {
            new Task(TaskQueue, task => Raise(HighWaterMark)).Enqueue();
        }

        private void HandleSessionLowWaterMark(ISession session)
        {
            new Task(TaskQueue, task => Raise(LowWaterMark)).Enqueue();
        }

        private void HandleSessionMessageReceived(ISession session, IMessage message, IUser user)
        {
            new Task(TaskQueue, task => OnMessageReceived(message, user, task)).Enqueue();
        }

        private void Raise(SessionProxyEventHandler handler)
        {
            if (handler != null)
                handler(this);
        }
    }
}
