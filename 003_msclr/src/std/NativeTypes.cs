using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// Its size must stay 28 bytes to match RecordSize, the stride used by every record vector
    /// routine.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 28)]
    internal struct BrowseRecordBlock
    {
        public static unsafe void Assign(BrowseRecordBlock* h, BrowseRecordBlock* other)
        {
            Module1.AssignRecordBlock(h, other);
        }

        public static unsafe void Release(BrowseRecordBlock* h)
        {
            Module1.ReleaseRecordBlock(h);
        }
    }

    /// <summary>
    /// Copying is passed on to native code; this struct has no managed fields.
    /// </summary>
    internal struct HandleCopier
    {
        public static unsafe void Assign(HandleCopier* h, HandleCopier* other)
        {
            Module1.AssignSelf(h, other);
        }
    }
}
