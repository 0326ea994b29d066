namespace Torleren.Platform.Transport
{
    using System;
    using System.Collections.Generic;
    using Torleren.Platform.Tasks;

    /// <summary>
    /// A session over the sessions to each server of a redundant set (its sub-sessions). It is
    /// connected while any sub-session is, sends through the sub-session connected longest, passes on
    /// what its sub-sessions receive and their water marks, and reports each sub-session's
    /// connection and disconnection.
    /// </summary>
    public class RedundantSessionHost : ISession
    {
        private readonly ITaskQueue _taskQueue;
        private readonly List<ISession> _subSessions;
        private readonly List<ISession> _connected = new List<ISession>();

        public RedundantSessionHost(string name, ITaskQueue taskQueue, IEnumerable<ISession> subSessions)
        {
            Name = name;
            _taskQueue = taskQueue;
            _subSessions = new List<ISession>(subSessions);
            foreach (ISession subSession in _subSessions)
            {
                subSession.Connected += HandleSubSessionConnected;
                subSession.ConnectFailed += HandleSubSessionConnectFailed;
                subSession.Disconnected += HandleSubSessionDisconnected;
                subSession.HighWaterMark += HandleSubSessionHighWaterMark;
                subSession.LowWaterMark += HandleSubSessionLowWaterMark;
                subSession.MessageReceived += HandleSubSessionMessageReceived;
            }
        }

        public string Name { get; private set; }

        /// <summary>
        /// The level of the sub-session messages are sent through; None while none is connected.
        /// </summary>
        public AuthenticationLevel AuthenticationLevel
        {
            get
            {
                ISession subSession = ActiveSubSession;
                return subSession == null ? AuthenticationLevel.None : subSession.AuthenticationLevel;
            }
        }

        public event SessionEventHandler Connected;

        /// <summary>
        /// Raised when a sub-session fails to connect while no other one is connected.
        /// </summary>
        public event SessionEventHandler ConnectFailed;

        public event SessionEventHandler Disconnected;

        public event SessionEventHandler HighWaterMark;

        public event SessionEventHandler LowWaterMark;

        public event SessionMessageEventHandler MessageReceived;

        /// <summary>
        /// Raised with the sub-session that has connected.
        /// </summary>
        public event SessionEventHandler SubSessionConnected;

        /// <summary>
        /// Raised with the sub-session that has disconnected.
        /// </summary>
        public event SessionEventHandler SubSessionDisconnected;

        private ISession ActiveSubSession
        {
            get
            {
                lock (_connected)
                    return _connected.Count > 0 ? _connected[0] : null;
            }
        }

        /// <summary>
        /// Starts every sub-session; the task completes once all of their start tasks have.
        /// </summary>
        public ITask Start()
        {
            return new ForkJoinTask(_taskQueue, task => ForEachSubSession(subSession => subSession.Start()));
        }

        public ITask Stop()
        {
            return new ForkJoinTask(_taskQueue, task => ForEachSubSession(subSession => subSession.Stop()));
        }

        /// <summary>
        /// Sends through the sub-session connected longest when the task runs; with none connected
        /// the task fails with an InvalidOperationException.
        /// </summary>
        public ITask Send(IMessage message, IUser user)
        {
            return new Task(_taskQueue, task =>
            {
                ISession subSession = ActiveSubSession;
                if (subSession == null)
                    throw new InvalidOperationException("No session of " + Name + " is connected.");
                subSession.Send(message, user).Enqueue();
            });
        }

        private IEnumerator<ITask> ForEachSubSession(Func<ISession, ITask> taskOf)
        {
            foreach (ISession subSession in _subSessions)
                yield return taskOf(subSession);
        }

        private void HandleSubSessionConnected(ISession subSession)
        {
            bool first;
            lock (_connected)
            {
                first = _connected.Count == 0;
                if (!_connected.Contains(subSession))
                    _connected.Add(subSession);
            }

            Raise(SubSessionConnected, subSession);
            if (first)
                Raise(Connected, this);
        }

        private void HandleSubSessionConnectFailed(ISession subSession)
        {
            if (ActiveSubSession == null)
                Raise(ConnectFailed, this);
        }

        private void HandleSubSessionDisconnected(ISession subSession)
        {
            bool last;
            lock (_connected)
                last = _connected.Remove(subSession) && _connected.Count == 0;

            Raise(SubSessionDisconnected, subSession);
            if (last)
                Raise(Disconnected, this);
        }

        private void HandleSubSessionHighWaterMark(ISession subSession)
        {
            Raise(HighWaterMark, this);
        }

        private void HandleSubSessionLowWaterMark(ISession subSession)
        {
            Raise(LowWaterMark, this);
        }

        private void HandleSubSessionMessageReceived(ISession subSession, IMessage message, IUser user)
        {
            SessionMessageEventHandler handler = MessageReceived;
            if (handler != null)
                handler(this, message, user);
        }

        private static void Raise(SessionEventHandler handler, ISession session)
        {
            if (handler != null)
                handler(session);
        }
    }
}
