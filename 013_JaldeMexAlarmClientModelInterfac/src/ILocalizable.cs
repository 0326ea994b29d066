namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// LocaleId gives the server side value; a change asked for by UpdateUserLocale only appears
    /// there after login initialization runs.
    /// </summary>
    public interface ILocalizable
    {
        /// <summary>
        /// Returns the current locale id of the server connection.  
        /// </summary>
        int LocaleId { get; }

        /// <summary>
        /// Registers a user's preferred locale id change to the Alarm Server.  Actual locale id 
        /// changed to the server will updated during LogInInitializeEvent processing.  Event raised here is for notification.
        /// </summary>
        /// <param name="localeId">A LCID that represents the locale  preferred by the user.</param>
        /// <returns>An awaitable ITask.</returns>
        Torleren.Platform.Tasks.ITask UpdateUserLocale(int localeId);
    }
}
