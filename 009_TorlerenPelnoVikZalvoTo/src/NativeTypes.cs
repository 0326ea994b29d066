// Native types the code passes by pointer: opaque here, their layout is the native half's
// (the brand text buffer is the 256 bytes strncpy_s gives it).
using System.Runtime.InteropServices;

namespace a
{
    [StructLayout(LayoutKind.Sequential, Size = 256)]
    internal struct c { }
}

internal struct HWND__ { }
internal struct HINSTANCE__ { }
