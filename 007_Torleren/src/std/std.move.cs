/*
 * Value type whose static CopyFrom hands the destination pointer and source pointer to Module1.bag
 * unchanged.
 */
using System.Runtime.CompilerServices;
using Microsoft.VisualC;

namespace std
{
    [DebugInfoInPDB, NativeCppClass, MiscellaneousBits(0x40)]
    internal struct NativeCopyTarget
    {
        [SpecialName]
        public static unsafe void CopyFrom(NativeCopyTarget* self, NativeCopyTarget* source)
        {
            Module1.bag(self, source);
        }
    }
}
