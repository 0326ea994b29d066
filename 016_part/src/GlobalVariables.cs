/// <summary>
/// Holds one shared kernel page in a static field, null until assigned.
/// </summary>
internal abstract class GlobalVariables
{
    public static COpcDaKernelPage _opcDaKernelPage = null;
}
