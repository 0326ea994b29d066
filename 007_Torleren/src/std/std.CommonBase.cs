/*
 * Fixed 28-byte, sequentially laid out value type with two static helpers that take instance
 * pointers. CopyFrom forwards a destination and a source to Module1.bae; Destroy forwards the
 * single instance to Module1.baf.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualC;

namespace std
{
    [StructLayout(LayoutKind.Sequential, Size=28), DebugInfoInPDB, MiscellaneousBits(0x40), UnsafeValueType, NativeCppClass]
    internal struct NativeValue28
    {
        // Methods
        [SpecialName]
        public static unsafe void CopyFrom(NativeValue28* self, NativeValue28* source)
        {
            Module1.bae(self, source);
        }

        [SpecialName]
        public static unsafe void Destroy(NativeValue28* self)
        {
            Module1.baf(self);
        }
    }
}
