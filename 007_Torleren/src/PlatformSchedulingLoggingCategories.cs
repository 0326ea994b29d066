/// <summary>
/// Holds the Scheduling logging category name as a compile-time string constant.
/// </summary>
public class PlatformSchedulingLoggingCategories
{
    // Fields
    public const string Scheduling = "Scheduling";
}
