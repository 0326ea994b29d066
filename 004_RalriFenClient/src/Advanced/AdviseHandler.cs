namespace RalriFen.Client.Advanced
{
    /// <summary>
    /// Represents a method that handles an advise notification received from the server.
    /// </summary>
    /// <param name="eventCode">
    /// The code of the notification.
    /// </param>
    /// <param name="reader">
    /// The reader from which to read the notification data.
    /// </param>
    internal delegate void AdviseHandler(int eventCode, ScxComReader reader);
}
