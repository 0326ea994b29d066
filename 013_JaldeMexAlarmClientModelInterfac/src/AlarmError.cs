namespace JaldeMex.Alarm.Client.Model.Interfaces
{
    /// <summary>
    /// NoError is 0; failures are the other values, with UnspecifiedError at -1.
    /// </summary>
    public enum AlarmError
    {
        UnspecifiedError = -1,
        NoError,
        InvalidField,
        InvalidFilter,
        InvalidSortOrder,
        SystemNotInitialised,
        InvalidArgument,
        /// <summary>An argument that must be given was null.</summary>
        Argument_Null,
        /// <summary>An argument that must hold something was empty.</summary>
        Argument_Empty,
        /// <summary>A filter type the operation does not take.</summary>
        InvalidType,
        /// <summary>A filter expression that does not parse.</summary>
        ParserError,
        /// <summary>The server is busy with an earlier request of the same kind.</summary>
        ServerBusy,

        // The other names the callers use for the same errors.
        Ok = NoError,
        Success = NoError,
        Succeeded = NoError,
        None = NoError,
        Undefined = UnspecifiedError,
        InvalidFields = InvalidField,
        Invalid = InvalidFilter,
        NotInitialised = SystemNotInitialised,
        InvalidArguments = InvalidArgument,
        BadArgument = InvalidArgument
    }
}
