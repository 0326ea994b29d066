namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    public enum UserLogInState
    {
        /// <summary>
        ///  Client is not connected to any Alarm Server. Call LogIn() will 
        ///  be failed, user has to determine the client FSM state
        /// </summary>
        logout,

        /// <summary>
        /// Client is connected to Alarm Server but not logged in
        /// </summary>
        Initialized,

        /// <summary>
        /// Logged in and able to use session services.
        /// </summary>
        login,

        /// <summary>
        /// The server asks for a logout, and the client must log out before logging in again.
        /// </summary>
        logoutRequired,

        // The names the session proxy uses for the same states, in the same order.
        NoUser = logout,
        NotLoggedIn = Initialized,
        LoggedIn = login,
        /// <summary>A log-out is pending; a log-in before it runs cancels it.</summary>
        Releasing = logoutRequired
    }
}
