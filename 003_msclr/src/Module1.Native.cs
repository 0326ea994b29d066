using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// The library that holds this part's native half (the C++ code of the same image, which is not
    /// here). Every native function of this part is imported from it.
    /// </summary>
    internal const string NativeLibrary = "msclr_native";
}
