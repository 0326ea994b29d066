namespace Torleren.Platform.PSI
{
    /// <summary>
    /// The outcome of an operation on a tag (resolve, read, write, subscribe).
    /// </summary>
    public enum OperationStatus
    {
        Success = 0,
        Failure,
        Unauthorised,
        PermissionNotGiven,
        TagNotAuthorised,
        ValueTypeNotSupported,
        ValueTypesDoNotMatch,
        TagNotFound,
        TagNameNotValid,
        SubscriptionNotFound,
        ValueIsOutOfRange,
        AttributeValueCouldNotBeConverted,
        IOServerNotAvailable
    }
}
