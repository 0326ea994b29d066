namespace RalriFen.Client.Advanced
{
    using System;

    /// <summary>
    /// Represents the Change Password Options.
    /// </summary>
    [Flags]
    public enum ChangePasswordOptions
    {
        /// <summary>
        /// Password can be changed with any value.
        /// </summary>
        None = 0,

        /// <summary>
        /// Reset the Password Expired flag. If logging and password expiry are enabled on the server and
        /// the pre-expire flag is on, user’s access is disabled. After the user changes their password,
        /// this password expires after normal time so the user will not be automatically logged off
        /// on the next change request.
        /// </summary>
        DoNotResetPreExpiredFlag = 1,

        /// <summary>
        /// The lowest and the highest of the options the server takes.
        /// </summary>
        LicensedUsersOnly = None,
        AnyUser = 2,
    }
}
