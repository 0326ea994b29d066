using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The image's global functions that are managed code.
/// </summary>
internal unsafe partial class Module1
{
    /// <summary>
    /// Copies a string into a native buffer as a NUL-terminated ANSI string. Returns 0, leaving
    /// the buffer as it was, when the string and its terminator do not fit in
    /// <paramref name="bufferSize"/> bytes; otherwise 1. A null string is copied as an empty one.
    /// </summary>
    internal static int PlatformSchedulingMarshalStringToUnMan(string value, sbyte* pBuffer, int bufferSize)
    {
        byte[] bytes = Encoding.Default.GetBytes(value ?? string.Empty);
        if (pBuffer == null || bytes.Length + 1 > bufferSize)
        {
            return 0;
        }
        Marshal.Copy(bytes, 0, new System.IntPtr(pBuffer), bytes.Length);
        pBuffer[bytes.Length] = 0;
        return 1;
    }
}
