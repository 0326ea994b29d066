// The native half's functions that the managed code names: each declared as its call sites use it
// and imported from NativeLibrary. No managed body is written for any of them.
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
    /// <summary>
    /// The library that holds this part's native half (the C++ code of the same image, which is not
    /// here). Every native function of this part is imported from it.
    /// </summary>
    internal const string NativeLibrary = "torleren_platform_native";

    // The native copy and destroy routines of the std values.
    [DllImport(NativeLibrary)] internal static extern void aur(std.NativeCopyable* p0, std.NativeCopyable* p1);
    [DllImport(NativeLibrary)] internal static extern void avw(std.NativeAssignable* p0, std.NativeAssignable* p1);
    [DllImport(NativeLibrary)] internal static extern void bae(std.NativeValue28* p0, std.NativeValue28* p1);
    [DllImport(NativeLibrary)] internal static extern void baf(std.NativeValue28* p0);
    [DllImport(NativeLibrary)] internal static extern void bag(std.NativeCopyTarget* p0, std.NativeCopyTarget* p1);
    [DllImport(NativeLibrary)] internal static extern void ban(std.NativeSwapTarget* p0, std.NativeSwapTarget* p1);

    // The size of a user info block, and the memory routines the user and the browsers use.
    [DllImport(NativeLibrary)] internal static extern uint bdf(USERINFO_VAR* p0);
    [DllImport(NativeLibrary)] internal static extern void* @new(uint p0);
    [DllImport(NativeLibrary)] internal static extern void* memcpy(void* p0, void* p1, uint p2);
    [DllImport(NativeLibrary)] internal static extern void delete(void* p0);
    [DllImport(NativeLibrary)] internal static extern void bft(void* p0);
}
