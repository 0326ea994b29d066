namespace Torleren.Platform.Transport
{
    using Torleren.Platform.Tasks;

    /// <summary>
    /// Whether a session is connected to its peer.
    /// </summary>
    public enum ConnectionState
    {
        Disconnected,
        Connected
    }

    /// <summary>
    /// How far the peer of a session has been authenticated; a later level is a stronger one.
    /// </summary>
    public enum AuthenticationLevel
    {
        None,
        Nt
    }

    /// <summary>
    /// The version of the message format a size or encoding is worked out for.
    /// </summary>
    public enum MessageVersion
    {
    }

    /// <summary>
    /// A message a session sends or receives; its type picks the handler it is received by.
    /// </summary>
    public interface IMessage
    {
    }

    /// <summary>
    /// A user on whose behalf a message travels over a session.
    /// </summary>
    public interface IUser
    {
        string UserName { get; }
    }

    public delegate void SessionEventHandler(ISession session);

    /// <summary>
    /// A message the session has received; <paramref name="user"/> is null for a message that came
    /// on behalf of no user.
    /// </summary>
    public delegate void SessionMessageEventHandler(ISession session, IMessage message, IUser user);

    /// <summary>
    /// A connection to one peer. Its events are raised on the session's own threads;
    /// <see cref="SessionProxy"/> brings them onto a task queue.
    /// </summary>
    public interface ISession
    {
        string Name { get; }

        AuthenticationLevel AuthenticationLevel { get; }

        event SessionEventHandler Connected;

        event SessionEventHandler ConnectFailed;

        event SessionEventHandler Disconnected;

        /// <summary>Raised when the messages waiting to be sent reach the session's high mark.</summary>
        event SessionEventHandler HighWaterMark;

        /// <summary>Raised when the messages waiting to be sent have fallen back to the low mark.</summary>
        event SessionEventHandler LowWaterMark;

        event SessionMessageEventHandler MessageReceived;

        /// <summary>Connects, and keeps the session connected until it is stopped.</summary>
        ITask Start();

        ITask Stop();

        /// <summary>Sends a message, on behalf of <paramref name="user"/> unless it is null.</summary>
        ITask Send(IMessage message, IUser user);
    }

    /// <summary>
    /// Listens for peers; each one that connects becomes a new session.
    /// </summary>
    public interface IServer
    {
        event SessionEventHandler SessionAdded;

        ITask StartListening();

        ITask StopListening();
    }
}
