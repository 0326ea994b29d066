/*
 * Value type whose only member, CopyFrom, passes a destination pointer and a source pointer
 * straight to Module1.ban.
 */
using System.Runtime.CompilerServices;
using Microsoft.VisualC;

namespace std
{
    [NativeCppClass, MiscellaneousBits(0x40), DebugInfoInPDB]
    internal struct NativeSwapTarget
    {
        [SpecialName]
        public static unsafe void CopyFrom(NativeSwapTarget* self, NativeSwapTarget* source)
        {
            Module1.ban(self, source);
        }
    }
}
