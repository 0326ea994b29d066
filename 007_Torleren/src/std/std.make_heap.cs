/*
 * Value type with a single static CopyFrom that passes its destination and source pointers on to
 * Module1.avw.
 */
using System.Runtime.CompilerServices;
using Microsoft.VisualC;

namespace std
{    
    [DebugInfoInPDB, NativeCppClass, MiscellaneousBits(0x40)]
    internal struct NativeAssignable
    {
        [SpecialName]
        public static unsafe void CopyFrom(NativeAssignable* self, NativeAssignable* source)
        {
            Module1.avw(self, source);
        }
    }
}
