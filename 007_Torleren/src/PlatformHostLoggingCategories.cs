/// <summary>
/// Holds the PlatformHost logging category name as a compile-time string constant.
/// </summary>
public class PlatformHostLoggingCategories
{
    // Fields
    public const string PlatformHost = "PlatformHost";
}
