namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// Values start at 1, so 0 is not a valid credential type.
    /// </summary>
    public enum DBCredentialType
    {
        PlainText = 1,
        DynamicHashed = 2,
        /// <summary>A Windows account login.</summary>
        WindowsAccount = 3,

        // The names the adaptor uses for the same types. The guest credential is a plain-text one
        // with an empty user name and password.
        Guest = PlainText,
        Dynamic = DynamicHashed
    }
}
