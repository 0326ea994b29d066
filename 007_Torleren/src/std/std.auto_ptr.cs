/*
 * Value type whose only member, CopyFrom, forwards a destination pointer and a source pointer to
 * Module1.aur.
 */
using System.Runtime.CompilerServices;
using Microsoft.VisualC;

namespace std
{
    [MiscellaneousBits(0x40), DebugInfoInPDB, NativeCppClass]
    internal struct NativeCopyable
    {
        // Methods
        [SpecialName]
        public static unsafe void CopyFrom(NativeCopyable* self, NativeCopyable* source)
        {
            Module1.aur(self, source);
        }
    }
}
