/*
 * Declares the native types the interop code reaches through pointers. A 28-byte record block
 * forwards its assignment and release to Module1, and a handle copier forwards its assignment to
 * Module1.AssignSelf. The empty structs serve only as pointer targets or overload tags; Module1
 * reads their fields by byte offset.
 */
using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// The size must stay equal to Module1.RecordSize, the stride used for every record vector.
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

    internal struct HandleCopier
    {
        public static unsafe void Assign(HandleCopier* h, HandleCopier* other)
        {
            Module1.AssignSelf(h, other);
        }
    }
}

namespace std
{
    // Native types used only through pointers: opaque, their layout is the native half's.
    internal struct _Container_base0 { }
    internal struct _Container_base12 { }
    internal struct _Container_proxy { }
    internal struct _Exception_ptr { }
    internal struct _Iterator_base0 { }
    internal struct _Iterator_base12 { }
    /// <summary>
    /// Only a tag: GetIteratorCategory returns its default value to pick a DestroyRange, move or
    /// copy overload.
    /// </summary>
    internal struct _Nonscalar_ptr_iterator_tag { }
    internal struct ai { }
    internal struct al { }
    internal struct ao { }
    internal struct bl { }
    internal struct br { }
    internal struct bs { }
    internal struct bt { }
    internal struct bu { }
    /// <summary>
    /// Records of this type lie 28 bytes apart in a vector, and IsPointerInBlock reads the data
    /// size at byte 16.
    /// </summary>
    internal struct ByteBuffer { }
    internal struct bz { }
    internal struct ca { }
    internal struct CacheRecordCompare { }
    internal struct ce { }
    internal struct cf { }
    internal struct ChainHead { }
    internal struct ChainIterator { }
    internal struct ChainList { }
    internal struct ChainMap { }
    internal struct ChainTypes
    {
        internal struct _Node { }
    }
    internal struct ci { }
    internal struct cj { }
    internal struct cn
    {
        internal struct _Node { }
    }
    internal struct co { }
    internal struct cp { }
    internal struct cu { }
    internal struct dd { }
    internal struct de { }
    internal struct DequeAllocator { }
    internal struct DequeBase { }
    internal struct DequeHead { }
    internal struct DequeIterator { }
    internal struct DequeList { }
    internal struct DequeNode { }
    internal struct DequeRoot { }
    internal struct dg { }
    internal struct dj { }
    internal struct exception { }
    internal struct ios_base
    {
        internal struct failure { }
    }
    internal struct ListTypes
    {
        internal struct _Node { }
    }
    internal struct locale
    {
        internal struct facet { }
    }
    internal struct MapHead { }
    internal struct MapInsertResult { }
    internal struct MapKeyCompare { }
    internal struct MapList { }
    internal struct MapNodePointer { }
    internal struct MapNodeRef { }
    internal struct MapRange { }
    internal struct MapRebalancer { }
    internal struct MapRecordInsert { }
    internal struct MapTreeIterator { }
    internal struct MapTypes
    {
        internal struct _Node { }
    }
    internal struct NarrowString
    {
        internal struct _Bxty { }
    }
    internal struct NarrowStringValue { }
    internal struct NativeCopyHelperA { }
    internal struct NativeCopyHelperB { }
    internal struct NativeCopyHelperC { }
    internal struct NativeMoveHelperA { }
    internal struct NativeMoveHelperB { }
    internal struct NativeMoveHelperC { }
    internal struct NativeSwapHelperA { }
    internal struct NativeSwapHelperB { }
    internal struct NodeAllocator { }
    /// <summary>
    /// Used only to select overloads in the distance, advance and rotate helpers.
    /// </summary>
    internal struct random_access_iterator_tag { }
    /// <summary>
    /// Module1 reads a head-node pointer at byte 0, the element count at byte 4 and allocators at
    /// bytes 8 and 9.
    /// </summary>
    internal struct RecordList { }
    internal struct RecordListConstIterator { }
    internal struct RecordListContainer { }
    internal struct RecordListIterator { }
    internal struct RecordListIteratorBase { }
    internal struct RecordListValue
    {
        /// <summary>
        /// Next link at byte 0, previous link at byte 4, value from byte 8; the list's head node
        /// links back to itself when the list is empty.
        /// </summary>
        internal struct _Node { }
    }
    /// <summary>
    /// First, last and end pointers at bytes 0, 4 and 8, and the allocator at byte 12.
    /// </summary>
    internal struct RecordVector { }
    internal struct RecordVectorConstIterator { }
    internal struct RecordVectorIterator { }
    internal struct RecordVectorValue { }
    internal struct runtime_error { }
    internal struct SetBound { }
    internal struct SetHead { }
    internal struct SetIterator { }
    internal struct SetList { }
    internal struct SetNode { }
    internal struct SetRange { }
    internal struct SetTreeIterator { }
    internal struct system_error { }
    internal struct TreeBase { }
    internal struct TreeComparer { }
    internal struct TreeHead { }
    internal struct TreeRebalancer { }
    internal abstract class TreeTypes
    {
        internal struct _Node { }
    }

    /// <summary>The same tree node types under their other name: ct._Node is TreeTypes._Node.</summary>
    internal abstract class ct : TreeTypes { }
    internal struct WideStringValue { }
}
