namespace Torleren.Platform.Transport
{
    /// <summary>
    /// Tells the receiving side that the user the message comes on behalf of has joined the session.
    /// </summary>
    public class AddUserMessage : IMessage
    {
    }

    /// <summary>
    /// Tells the receiving side that the user the message comes on behalf of has left the session.
    /// </summary>
    public class RemoveUserMessage : IMessage
    {
    }
}
