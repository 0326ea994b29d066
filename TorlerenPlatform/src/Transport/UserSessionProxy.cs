namespace Torleren.Platform.Transport
{
    using System;
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// Handles a message received on behalf of <paramref name="user"/>.
    /// </summary>
    public delegate void ReceivedUserMessageHandler(SessionProxy sender, IMessage message, IUser user, ITask originatingTask);

    /// <summary>
    /// A session proxy whose messages may come on behalf of a user: such a message goes to the user
    /// message handler registered for its type (and is dropped when there is none); a message on
    /// behalf of no user goes to the handlers of <see cref="SessionProxy"/>.
    /// </summary>
    public class UserSessionProxy : SessionProxy
    {
        private readonly Dictionary<Type, ReceivedUserMessageHandler> _userMessageHandlers = new Dictionary<Type, ReceivedUserMessageHandler>();

        public UserSessionProxy(ISession session, ITaskQueue taskQueue) : base(session, taskQueue)
        {
        }

        protected void RegisterReceivedUserMessageHandler(Type messageType, ReceivedUserMessageHandler handler)
        {
            lock (_userMessageHandlers)
                _userMessageHandlers[messageType] = handler;
        }

        protected void UnregisterReceivedUserMessageHandler(Type messageType)
        {
            lock (_userMessageHandlers)
                _userMessageHandlers.Remove(messageType);
        }

        protected override void OnMessageReceived(IMessage message, IUser user, ITask originatingTask)
        {
            if (user == null)
            {
                base.OnMessageReceived(message, null, originatingTask);
                return;
            }

            ReceivedUserMessageHandler handler;
            lock (_userMessageHandlers)
                _userMessageHandlers.TryGetValue(message.GetType(), out handler);
            if (handler != null)
                handler(this, message, user, originatingTask);
        }
    }
}
