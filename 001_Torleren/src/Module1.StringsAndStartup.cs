/*
 * Provides raw-memory helpers for two kinds of fixed-layout strings, plus the static state used
 * while the module starts up and shuts down. Narrow strings are 32-byte elements and wide strings
 * 56-byte elements. A narrow string keeps its length at offset 16 and its capacity at offset 20,
 * and holds its characters inline until the capacity reaches 8. The construct helpers share one
 * pattern: an empty or copied string is built in place inside try/finally, and delete is called
 * only if the copy throws. Other helpers destroy ranges element by element, compare strings and
 * tree iterators, and create the event sink and lease table. The rest read or reset the DllMain
 * reason, the startup flags and the progress counters that RunExitCallback and IsStartupPending
 * depend on.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    /// <summary>
    /// Frees the block with delete; neither self nor count is read, so the element count plays no
    /// part in the release.
    /// </summary>
    internal static unsafe void DeallocateBuffer(std.ByteAllocator* self, std.NarrowStringElement* _Ptr, uint count)
    {
        delete((void*)_Ptr);
    }

    /// <summary>
    /// Forwards the element count to qec with a second argument of 0 and returns its pointer; no
    /// check against MaxBufferSize is made here.
    /// </summary>
    internal static unsafe std.NarrowStringElement* AllocateBuffer(std.ByteAllocator* self, uint _Count)
    {
        return qec(_Count, 0);
    }

    /// <summary>
    /// Returns a fixed limit; MaxByteStringSize and MaxAllocatorSize return the same value, so the
    /// three stay in step only as long as all three constants match.
    /// </summary>
    internal static unsafe uint MaxBufferSize(std.ByteAllocator* self)
    {
        return 134217727U;
    }

    /// <summary>
    /// Returns self unchanged; the tag argument is not read and only selects this overload.
    /// </summary>
    internal static unsafe std.ByteBuilder* AsByteBuilder(std.ByteBuilder* self, std.UnusedTag _Parg)
    {
        return self;
    }

    internal static unsafe std.ElementSink* AsElementSink(std.ElementSink* self, std.UnusedTag _Parg)
    {
        return self;
    }

    /// <summary>
    /// Reports whether _Left orders before _Right. It finds _Right's characters, passes _Left with
    /// start 0 and its full length together with _Right's characters and length to qed, and tests
    /// for a negative result. CompareStrings does the same lookup but returns qed's value itself.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsStringLess(std.StringBuffer* _Left, std.StringBuffer* _Right)
    {
        char* chars;

        // Offset 16 holds the character count and offset 20 the capacity; both are read as
        // unsigned 32-bit words.
        var length = *(uint*)((IntPtr)_Right + 16);
        // A capacity of 8 or more means the characters live in a separate block whose pointer sits
        // at offset 0; below 8 they sit inline at the start of the object. For example, capacity 7
        // reads inline and capacity 15 follows the stored pointer.
        if (8U <= *(uint*)((IntPtr)_Right + 20))
        {
            chars = *(char**)_Right;
        }
        else
        {
            chars = (char*)_Right;
        }
        return qed(_Left, 0U, *(uint*)((IntPtr)_Left + 16), chars, length) < 0;
    }

    /// <summary>
    /// Casts the element to its base type, forwards both value pointers to qfc and returns the same
    /// element pointer it was given.
    /// </summary>
    internal static unsafe std.NarrowStringElement* InitFromChars(std.NarrowStringElement* self, char** _Val1, uint* _Val2)
    {
        qfc((std.NarrowStringBase*)self, _Val1, _Val2);
        return self;
    }

    internal static unsafe std.WideStringElement* InitFromCharPointer(std.WideStringElement* self, char** _Val1, std.StringBuffer* _Val2)
    {
        qfd((std.WideString*)self, _Val1, _Val2);
        return self;
    }

    internal static unsafe std.WideStringElement* AssignStringFromChars(std.WideStringElement* self, std.StringBuffer* _Val1, char** _Val2)
    {
        qff((std.WideString*)self, _Val1, _Val2);
        return self;
    }

    /// <summary>
    /// Gets a value for _Val from qfh and hands it, with false, to qeg to fill result; result is
    /// returned as the caller passed it.
    /// </summary>
    internal static unsafe std.WideStringRange* CopyConstructIntoRange(std.WideStringRebinder* self, std.WideStringRange* result, std.WideStringElement* _Val)
    {
        qeg(self, result, qfh((std.WideStringHelper*)self, _Val), false);
        return result;
    }

    /// <summary>
    /// Narrow counterpart of CopyConstructIntoRange, with qfk and qei in place of qfh and qeg.
    /// </summary>
    internal static unsafe std.NarrowStringRange* CopyConstructIntoNarrowRange(std.ByteStringRebinder* self, std.NarrowStringRange* result, std.NarrowStringElement* _Val)
    {
        qei(self, result, qfk((std.ByteStringHelper*)self, _Val), false);
        return result;
    }

    internal static unsafe std.StringBuffer* IdentityString(std.StringBuffer* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Builds an empty narrow string in raw memory at _Pdest, then copies _Src into it. A null
    /// _Pdest is accepted and does nothing. The flag is set only after the copy finishes, so the
    /// finally block calls delete on the destination just when AssignSubstring throws.
    /// </summary>
    internal static unsafe void ConstructStringCopy(std.DivisionOperand* _Alval, std.StringBuffer* _Pdest, std.StringBuffer* _Src)
    {
        var target = _Pdest;
        var flag = false;
        try
        {
            if (_Pdest == null)
            {
                flag = true;
                return;
            }

            *(int*)((IntPtr)_Pdest + 20) = 7;
            *(int*)((IntPtr)_Pdest + 16) = 0;
            *(short*)_Pdest = 0;
            // The three writes above must come first: they set capacity 7, length 0 and an empty
            // terminator, so AssignSubstring starts from a valid empty string rather than whatever
            // bytes were in memory. uint.MaxValue is the largest count that can be passed, so no
            // smaller length limit is set here.
            AssignSubstring(_Pdest, _Src, 0U, uint.MaxValue);
            flag = true;
        }
        finally
        {
            // Flag is still false only when an exception left the try early; delete runs and the
            // exception keeps propagating.
            if (!flag)
            {
                delete((void*)target, (void*)_Pdest);
            }
        }
    }

    /// <summary>
    /// Same steps as ConstructStringCopy, except the second pointer passed to delete is captured in
    /// place before the try begins.
    /// </summary>
    internal static unsafe void ConstructStringCopySafe(std.DivisionOperand* _Alval, std.StringBuffer* _Pdest, std.StringBuffer* _Src)
    {
        std.StringBuffer* target;

        void* place = (void*)_Pdest;
        target = _Pdest;
        var flag = false;
        try
        {
            if (_Pdest == null)
            {
                flag = true;
                return;
            }

            *(int*)((IntPtr)_Pdest + 20) = 7;
            *(int*)((IntPtr)_Pdest + 16) = 0;
            *(short*)_Pdest = 0;
            AssignSubstring(_Pdest, _Src, 0U, uint.MaxValue);
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, place);
            }
        }
    }

    internal static unsafe std.WideStringElement* IdentityWideElement(std.WideStringElement* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// A null destination is a no-op. Otherwise qgf builds the copy, and if it throws the finally
    /// block calls delete on the destination.
    /// </summary>
    internal static unsafe void ConstructWideStringCopy(std.WideStringAllocator* _Alval, std.WideStringElement* _Pdest, std.WideStringElement* _Src)
    {
        std.WideStringElement* target = _Pdest;
        var flag = false;
        try
        {
            if (_Pdest == null)
            {
                flag = true;
                return;
            }

            qgf(_Pdest, _Src);
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, (void*)_Pdest);
            }
        }
    }

    internal static unsafe std.WideStringElement* IdentityWideElementRef(std.WideStringElement* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Passes _Src and the address 28 bytes into _Src to qhp as a pair of buffers. The same pair is
    /// built in ConstructWideStringFromValue, CopyConstructWideElement and the builder
    /// constructors.
    /// </summary>
    internal static unsafe void ConstructWideStringFromRange(std.WideStringAllocator* _Alval, std.WideStringElement* _Pdest, std.WideStringElement* _Src)
    {
        std.WideStringElement* target = _Pdest;
        var flag = false;
        try
        {
            if (_Pdest == null)
            {
                flag = true;
                return;
            }

            qhp((std.WideString*)_Pdest, (std.StringBuffer*)_Src, (std.StringBuffer*)((IntPtr)_Src + 28));
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, (void*)_Pdest);
            }
        }
    }

    /// <summary>
    /// Guarded like the other constructors, but the work is done by qgu with both pointers cast to
    /// wide strings.
    /// </summary>
    internal static unsafe void AssignWideStringCopy(std.WideStringAllocator* _Alval, std.WideStringElement* _Pdest, std.WideStringElement* _Src)
    {
        std.WideStringElement* target;

        void* place = (void*)_Pdest;
        target = _Pdest;
        var flag = false;
        try
        {
            if (_Pdest == null)
            {
                flag = true;
                return;
            }

            qgu((std.WideString*)_Pdest, (std.WideString*)_Src);
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, place);
            }
        }
    }

    internal static unsafe std.NarrowStringElement* IdentityNarrowElement(std.NarrowStringElement* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Delegates all three arguments to qfs, with no null guard or cleanup of its own.
    /// </summary>
    internal static unsafe void AssignNarrowRange(std.ByteAllocator* _Alval, std.NarrowStringElement* _Pdest, std.NarrowStringElement* _Src)
    {
        qfs(_Alval, _Pdest, _Src);
    }

    internal static unsafe void AssignNarrowElement(std.ByteAllocator* _Alval, std.NarrowStringElement* _Pdest, std.NarrowStringElement* _Src)
    {
        qgj(_Pdest, _Src);
    }

    internal static unsafe std.WideStringBuilder* IdentityWideBuilder(std.WideStringBuilder* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Hands the builder to qgt through its base type; the allocator argument is not read.
    /// </summary>
    internal static unsafe void ReleaseWideBuilder(std.BitwiseAndOperand* _Alval, std.WideStringBuilder* _Pdest)
    {
        qgt((std.WideBuilderBase*)_Pdest);
    }

    internal static unsafe std.StringBuffer* AsStringView(std.WideStringBuilder* _Val)
    {
        return (std.StringBuffer*)_Val;
    }

    internal static unsafe std.NarrowStringHolder* IdentityNarrowHolder(std.NarrowStringHolder* _Val)
    {
        return _Val;
    }

    /// <summary>
    /// Returns a narrow string to the empty inline state. If the capacity is 8 or more, the block
    /// whose pointer is at offset 0 is deleted first; then the capacity becomes 7, the length 0 and
    /// the first two bytes 0. A second call is harmless, because the capacity is then 7 and no
    /// delete happens.
    /// </summary>
    internal static unsafe void ResetStringToEmpty(std.NegateOperand* _Alval, std.NarrowStringHolder* _Pdest)
    {
        // pdest addresses the capacity field, not a holder, despite its declared type.
        var pdest = (std.NarrowStringHolder*)((IntPtr)_Pdest + 20);
        if (8U <= *(uint*)pdest)
        {
            delete(*(sbyte**)_Pdest);
        }
        *(int*)pdest = 7;
        *(int*)((IntPtr)_Pdest + 16) = 0;
        *(short*)_Pdest = 0;
    }

    internal static unsafe std.StringBuffer* AsStringRef(std.NarrowStringHolder* _Val)
    {
        return (std.StringBuffer*)_Val;
    }

    /// <summary>
    /// Calls qhe with the range, the destination, the allocator found 12 bytes into self, a 0 and a
    /// default tag, and returns whatever qhe returns.
    /// </summary>
    internal static unsafe std.WideStringElement* UninitCopyWideRange(std.WideStringAllocatorRef* self, std.WideStringElement* _First, std.WideStringElement* _Last, std.WideStringElement* _Ptr)
    {
        std._Nonscalar_ptr_iterator_tag tag = default;
        return qhe(_First, _Last, _Ptr, (std.WideStringAllocator*)((IntPtr)self + 12), 0, tag);
    }

    /// <summary>
    /// Narrow counterpart of UninitCopyWideRange; it also takes the allocator 12 bytes into self
    /// but calls qhg.
    /// </summary>
    internal static unsafe std.NarrowStringElement* UninitCopyNarrowRange(std.NarrowStringAllocatorRef* self, std.NarrowStringElement* _First, std.NarrowStringElement* _Last, std.NarrowStringElement* _Ptr)
    {
        std._Nonscalar_ptr_iterator_tag tag = default;
        return qhg(_First, _Last, _Ptr, (std.ByteAllocator*)((IntPtr)self + 12), 0, tag);
    }

    /// <summary>
    /// Calls pxa on each 56-byte element in [_First, _Last); an empty range does nothing. _Last
    /// must lie a whole number of 56-byte steps after _First, or the loop never meets it. For
    /// example, First at 1000 and Last at 1112 visits 1000 and 1056.
    /// </summary>
    internal static unsafe void DestroyWideRange(std.WideStringElement* _First, std.WideStringElement* _Last, std.WideStringAllocator* _Al)
    {
        var _Ptr = _First;
        if (_First != _Last)
        {
            do
            {
                pxa((std.WideString*)_Ptr);
                _Ptr = (std.WideStringElement*)((IntPtr)_Ptr + 56);
            }
            while (_Ptr != _Last);
        }
    }

    internal static unsafe std.StringBuilderRef* ReturnBuilderRef(std.StringBuilderRef* self, std.BitwiseAndOperand* other)
    {
        return self;
    }

    internal static unsafe std.StringBuilderAllocator* ReturnBuilderAllocator(std.StringBuilderAllocator* self, std.NegateOperand* other)
    {
        return self;
    }

    /// <summary>
    /// Forwards to the four-argument overload with a default tag; that overload walks 32-byte
    /// elements.
    /// </summary>
    internal static unsafe void DestroyNarrowRange(std.NarrowStringElement* _First, std.NarrowStringElement* _Last, std.ByteAllocator* _Al)
    {
        std._Nonscalar_ptr_iterator_tag tag = default;
        DestroyNarrowRange(_First, _Last, _Al, tag);
    }

    /// <summary>
    /// Uses the same inline-or-heap character lookup as IsStringLess but returns qed's value
    /// itself, so the caller sees the sign rather than a bool.
    /// </summary>
    internal static unsafe int CompareStrings(std.StringBuffer* self, std.StringBuffer* _Right)
    {
        char* chars;

        var length = *(uint*)((IntPtr)_Right + 16);
        if (8U <= *(uint*)((IntPtr)_Right + 20))
        {
            chars = *(char**)_Right;
        }
        else
        {
            chars = (char*)_Right;
        }
        return qed(self, 0U, *(uint*)((IntPtr)self + 16), chars, length);
    }

    /// <summary>
    /// Same empty-then-copy construction as ConstructStringCopySafe, under parameter names _Ptr and
    /// _Val.
    /// </summary>
    internal static unsafe void ConstructStringAssign(std.DivisionOperand* self, std.StringBuffer* _Ptr, std.StringBuffer* _Val)
    {
        std.StringBuffer* target;

        void* place = (void*)_Ptr;
        target = _Ptr;
        var flag = false;
        try
        {
            if (_Ptr == null)
            {
                flag = true;
                return;
            }

            *(int*)((IntPtr)_Ptr + 20) = 7;
            *(int*)((IntPtr)_Ptr + 16) = 0;
            *(short*)_Ptr = 0;
            AssignSubstring(_Ptr, _Val, 0U, uint.MaxValue);
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, place);
            }
        }
    }

    /// <summary>
    /// Same free-and-empty reset as ResetStringToEmpty; the allocator argument is not read.
    /// </summary>
    internal static unsafe void ResetNarrowStringHolder(std.NegateOperand* self, std.NarrowStringHolder* _Ptr)
    {
        var ptr = (std.NarrowStringHolder*)((IntPtr)_Ptr + 20);
        if (8U <= *(uint*)ptr)
        {
            delete(*(sbyte**)_Ptr);
        }
        *(int*)ptr = 7;
        *(int*)((IntPtr)_Ptr + 16) = 0;
        *(short*)_Ptr = 0;
    }

    /// <summary>
    /// Null-guarded qgu copy, with delete in finally on failure, identical to AssignWideStringCopy.
    /// </summary>
    internal static unsafe void CopyWideStringInPlace(std.WideStringAllocator* self, std.WideStringElement* _Ptr, std.WideStringElement* _Val)
    {
        std.WideStringElement* target;

        void* place = (void*)_Ptr;
        target = _Ptr;
        var flag = false;
        try
        {
            if (_Ptr == null)
            {
                flag = true;
                return;
            }

            qgu((std.WideString*)_Ptr, (std.WideString*)_Val);
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, place);
            }
        }
    }

    internal static unsafe void CopyConstructWideString(std.WideStringAllocator* self, std.WideStringElement* _Ptr, std.WideStringElement* _Val)
    {
        var target = _Ptr;
        var flag = false;
        try
        {
            if (_Ptr == null)
            {
                flag = true;
                return;
            }

            qgf(_Ptr, _Val);
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, (void*)_Ptr);
            }
        }
    }

    internal static unsafe void ResetWideBuilder(std.BitwiseAndOperand* self, std.WideStringBuilder* _Ptr)
    {
        qgt((std.WideBuilderBase*)_Ptr);
    }

    internal static unsafe void AssignNarrowElements(std.ByteAllocator* self, std.NarrowStringElement* _Ptr, std.NarrowStringElement* _Val)
    {
        qgj(_Ptr, _Val);
    }

    /// <summary>
    /// Runs qez on the base view and returns self. InitKeyIteratorTag does the same for another
    /// type, while InitIteratorTagMain uses qae instead.
    /// </summary>
    internal static unsafe std.IteratorTagWide* InitIteratorTagWide(std.IteratorTagWide* self)
    {
        qez((std.WideTagBase*)self);
        return self;
    }

    internal static unsafe std.IteratorTagNarrow* InitIteratorTagNarrow(std.IteratorTagNarrow* self)
    {
        qey((std.NarrowTagBase*)self);
        return self;
    }

    /// <summary>
    /// Returns a fixed constant; GetBuilderTypeId returns the same one.
    /// </summary>
    internal static unsafe uint GetWideRebinderTypeId(std.WideStringRebinder* self)
    {
        return 76695844U;
    }

    internal static unsafe uint MaxByteStringSize(std.ByteStringRebinder* self)
    {
        return 134217727U;
    }

    internal static unsafe std.NarrowIteratorTag* InitNarrowIteratorTag(std.NarrowIteratorTag* self)
    {
        qey((std.NarrowTagBase*)self);
        return self;
    }

    internal static unsafe std.KeyIteratorTag* InitKeyIteratorTag(std.KeyIteratorTag* self)
    {
        qez((std.WideTagBase*)self);
        return self;
    }

    internal static unsafe uint MaxAllocatorSize(std.NegateOperand* self)
    {
        return 134217727U;
    }

    internal static unsafe uint GetBuilderTypeId(std.BitwiseAndOperand* self)
    {
        return 76695844U;
    }

    /// <summary>
    /// Returns its argument unchanged; like the other Identity methods here, it neither reads
    /// through nor copies the pointer.
    /// </summary>
    internal static unsafe char** IdentityCharPointer(char** _Arg)
    {
        return _Arg;
    }

    internal static unsafe char** IdentityCharPointerAlt(char** _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.StringBuffer* IdentityStringRef(std.StringBuffer* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.WideStringElement* IdentityWideIterator(std.WideStringElement* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.NarrowStringElement* IdentityNarrowIterator(std.NarrowStringElement* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Same empty-then-copy sequence as ConstructStringCopy, including the null no-op and delete on
    /// a throwing copy.
    /// </summary>
    internal static unsafe void ConstructStringFromValue(std.DivisionOperand* self, std.StringBuffer* _Ptr, std.StringBuffer* _Val)
    {
        var target = _Ptr;
        var flag = false;
        try
        {
            if (_Ptr == null)
            {
                flag = true;
                return;
            }

            *(int*)((IntPtr)_Ptr + 20) = 7;
            *(int*)((IntPtr)_Ptr + 16) = 0;
            *(short*)_Ptr = 0;
            AssignSubstring(_Ptr, _Val, 0U, uint.MaxValue);
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, (void*)_Ptr);
            }
        }
    }

    /// <summary>
    /// Null-guarded qhp construction from _Val and the address 28 bytes into it; a throw triggers
    /// delete in finally.
    /// </summary>
    internal static unsafe void ConstructWideStringFromValue(std.WideStringAllocator* self, std.WideStringElement* _Ptr, std.WideStringElement* _Val)
    {
        var target = _Ptr;
        var flag = false;
        try
        {
            if (_Ptr == null)
            {
                flag = true;
                return;
            }

            qhp((std.WideString*)_Ptr, (std.StringBuffer*)_Val, (std.StringBuffer*)((IntPtr)_Val + 28));
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, (void*)_Ptr);
            }
        }
    }

    internal static unsafe std.WideStringElement* IdentityWideRef(std.WideStringElement* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Returns self; the wide tag argument is not read.
    /// </summary>
    internal static unsafe std.bidirectional_iterator_tag* ReturnBidirectionalTag(std.bidirectional_iterator_tag* self, std.IteratorTagWide* tag)
    {
        return self;
    }

    internal static unsafe std.bidirectional_iterator_tag* ReturnNarrowBidirectionalTag(std.bidirectional_iterator_tag* self, std.IteratorTagNarrow* tag)
    {
        return self;
    }

    internal static unsafe std.NarrowStringElement* IdentityNarrowRef(std.NarrowStringElement* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Same call to qhe as UninitCopyWideRange, but the allocator is passed in directly rather than
    /// taken from an offset.
    /// </summary>
    internal static unsafe std.WideStringElement* CopyWideRangeToDest(std.WideStringElement* _First, std.WideStringElement* _Last, std.WideStringElement* _Dest, std.WideStringAllocator* _Al)
    {
        std._Nonscalar_ptr_iterator_tag tag = default;
        return qhe(_First, _Last, _Dest, _Al, 0, tag);
    }

    internal static unsafe std.IteratorTagWide* IdentityIteratorTagWide(std.IteratorTagWide* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.IteratorTagNarrow* IdentityIteratorTagNarrow(std.IteratorTagNarrow* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.NarrowStringElement* CopyNarrowRangeToDest(std.NarrowStringElement* _First, std.NarrowStringElement* _Last, std.NarrowStringElement* _Dest, std.ByteAllocator* _Al)
    {
        std._Nonscalar_ptr_iterator_tag tag = default;
        return qhg(_First, _Last, _Dest, _Al, 0, tag);
    }

    /// <summary>
    /// Always returns the default tag; both range pointers are ignored.
    /// </summary>
    internal static unsafe std._Nonscalar_ptr_iterator_tag DefaultWideIteratorTag(std.WideStringElement* first, std.WideStringElement* last)
    {
        return default;
    }

    /// <summary>
    /// Tag-taking overload of DestroyWideRange. It advances its own copy of _First, so the caller's
    /// pointer is unaffected.
    /// </summary>
    internal static unsafe void DestroyWideRange(std.WideStringElement* _First, std.WideStringElement* _Last, std.WideStringAllocator* _Al, std._Nonscalar_ptr_iterator_tag tag)
    {
        if (_First != _Last)
        {
            do
            {
                pxa((std.WideString*)_First);
                _First = (std.WideStringElement*)((IntPtr)_First + 56);
            }
            while (_First != _Last);
        }
    }

    internal static unsafe std._Nonscalar_ptr_iterator_tag DefaultNarrowIteratorTag(std.NarrowStringElement* first, std.NarrowStringElement* last)
    {
        return default;
    }

    /// <summary>
    /// Resets each 32-byte narrow element in [_First, _Last) with the same free-and-empty steps as
    /// ResetStringToEmpty. The elements stay in place in the empty state; their own storage is not
    /// freed. For example, First at 256 and Last at 320 resets the elements at 256 and 288.
    /// </summary>
    internal static unsafe void DestroyNarrowRange(std.NarrowStringElement* _First, std.NarrowStringElement* _Last, std.ByteAllocator* _Al, std._Nonscalar_ptr_iterator_tag tag)
    {
        if (_First != _Last)
        {
            do
            {
                var ptr = (std.NarrowStringElement*)((IntPtr)_First + 20);
                if (8U <= *(uint*)ptr)
                {
                    delete(*(sbyte**)_First);
                }
                *(int*)ptr = 7;
                *(int*)((IntPtr)_First + 16) = 0;
                *(short*)_First = 0;
                // 32 is the stride of one narrow element; the wide loops step by 56 instead.
                _First = (std.NarrowStringElement*)((IntPtr)_First + 32);
            }
            while (_First != _Last);
        }
    }

    /// <summary>
    /// Empty-then-copy construction with no allocator argument; a null _Ptr does nothing.
    /// </summary>
    internal static unsafe void AssignStringChecked(std.StringBuffer* _Ptr, std.StringBuffer* _Val)
    {
        std.StringBuffer* target;

        void* place = (void*)_Ptr;
        target = _Ptr;
        var flag = false;
        try
        {
            if (_Ptr == null)
            {
                flag = true;
                return;
            }

            *(int*)((IntPtr)_Ptr + 20) = 7;
            *(int*)((IntPtr)_Ptr + 16) = 0;
            *(short*)_Ptr = 0;
            AssignSubstring(_Ptr, _Val, 0U, uint.MaxValue);
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, place);
            }
        }
    }

    /// <summary>
    /// Allocator-free form of ResetStringToEmpty, with the same offsets and the same behavior when
    /// called twice.
    /// </summary>
    internal static unsafe void ResetNarrowStringInPlace(std.NarrowStringHolder* _Ptr)
    {
        var ptr = (std.NarrowStringHolder*)((IntPtr)_Ptr + 20);
        if (8U <= *(uint*)ptr)
        {
            delete(*(sbyte**)_Ptr);
        }
        *(int*)ptr = 7;
        *(int*)((IntPtr)_Ptr + 16) = 0;
        *(short*)_Ptr = 0;
    }

    /// <summary>
    /// Null-guarded qgu assignment; the finally block deletes only if qgu throws.
    /// </summary>
    internal static unsafe void AssignWideString(std.WideStringElement* _Ptr, std.WideStringElement* _Val)
    {
        std.WideStringElement* target;

        void* place = (void*)_Ptr;
        target = _Ptr;
        var flag = false;
        try
        {
            if (_Ptr == null)
            {
                flag = true;
                return;
            }

            qgu((std.WideString*)_Ptr, (std.WideString*)_Val);
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, place);
            }
        }
    }

    internal static unsafe void ResetWideBuilderState(std.WideStringBuilder* _Ptr)
    {
        qgt((std.WideBuilderBase*)_Ptr);
    }

    internal static unsafe std.IteratorTagWide* IdentityWideIteratorTagRef(std.IteratorTagWide* _Arg)
    {
        return _Arg;
    }

    internal static unsafe std.IteratorTagNarrow* IdentityNarrowIteratorTagRef(std.IteratorTagNarrow* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Empties the string, then deletes the object itself when bit 0 of flags is set. It returns
    /// self in both cases, so after a call with that bit set the returned pointer must not be used.
    /// </summary>
    internal static unsafe void* ReleaseStringBuffer(std.NarrowStringHolder* self, uint flags)
    {
        var ptr = (std.NarrowStringHolder*)((IntPtr)self + 20);
        if (8U <= *(uint*)ptr)
        {
            delete(*(sbyte**)self);
        }
        *(int*)ptr = 7;
        *(int*)((IntPtr)self + 16) = 0;
        *(short*)self = 0;
        if ((flags & 1U) != 0U)
        {
            delete((void*)self);
        }
        return (void*)self;
    }

    /// <summary>
    /// Assigns other into self through qgu and returns self, the usual shape of an assignment
    /// operator.
    /// </summary>
    [SpecialName]
    internal static unsafe std.WideStringElement* CopyAssignWideElement(std.WideStringElement* self, std.WideStringElement* other)
    {
        qgu((std.WideString*)self, (std.WideString*)other);
        return self;
    }

    /// <summary>
    /// Runs qgt on the builder, then deletes the builder itself if bit 0 of flags is set; self is
    /// returned either way.
    /// </summary>
    internal static unsafe void* ReleaseBuilderBuffer(std.WideStringBuilder* self, uint flags)
    {
        qgt((std.WideBuilderBase*)self);
        if ((flags & 1U) != 0U)
        {
            delete((void*)self);
        }
        return (void*)self;
    }

    internal static unsafe void ResetStringInPlace(std.NarrowStringHolder* self)
    {
        var ptr = (std.NarrowStringHolder*)((IntPtr)self + 20);
        if (8U <= *(uint*)ptr)
        {
            delete(*(sbyte**)self);
        }
        *(int*)ptr = 7;
        *(int*)((IntPtr)self + 16) = 0;
        *(short*)self = 0;
    }

    internal static unsafe void ResetBuilderAlt(std.WideStringBuilder* self)
    {
        qgt((std.WideBuilderBase*)self);
    }

    /// <summary>
    /// Applies the same offsets and free-and-empty reset to a node string.
    /// </summary>
    internal static unsafe void ResetNodeString(std.NarrowNodeString* self)
    {
        var ptr = (std.NarrowNodeString*)((IntPtr)self + 20);
        if (8U <= *(uint*)ptr)
        {
            delete(*(sbyte**)self);
        }
        *(int*)ptr = 7;
        *(int*)((IntPtr)self + 16) = 0;
        *(short*)self = 0;
    }

    /// <summary>
    /// Unlike InitIteratorTagWide, this runs qae rather than qez on the base view.
    /// </summary>
    internal static unsafe std.IteratorTagWide* InitIteratorTagMain(std.IteratorTagWide* self)
    {
        qae((std.WideTagBase*)self);
        return self;
    }

    /// <summary>
    /// Runs pzz rather than qey on the narrow tag base, then returns self.
    /// </summary>
    internal static unsafe std.IteratorTagNarrow* InitNarrowIteratorTagPtr(std.IteratorTagNarrow* self)
    {
        pzz((std.NarrowTagBase*)self);
        return self;
    }

    /// <summary>
    /// Null-guarded builder construction: qhz receives the source and the address 28 bytes into it,
    /// and delete runs only if qhz throws.
    /// </summary>
    internal static unsafe void ConstructBuilderFromWide(std.BitwiseAndOperand* _Alval, std.WideStringBuilder* _Pdest, std.WideStringElement* _Src)
    {
        std.WideStringBuilder* target = _Pdest;
        var flag = false;
        try
        {
            if (_Pdest == null)
            {
                flag = true;
                return;
            }

            qhz((std.WideBuilderBase*)_Pdest, (std.StringBuffer*)_Src, (std.StringBuffer*)((IntPtr)_Src + 28));
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, (void*)_Pdest);
            }
        }
    }

    /// <summary>
    /// Has no null guard or finally block; any such handling is left to qho.
    /// </summary>
    internal static unsafe void ConstructBuilderFromNarrow(std.NegateOperand* _Alval, std.NarrowStringHolder* _Pdest, std.NarrowStringElement* _Src)
    {
        qho(_Alval, _Pdest, _Src);
    }

    internal static unsafe std.WideStringElement* CopyConstructWideElement(std.WideStringElement* self, std.WideStringElement* _Right)
    {
        qhp((std.WideString*)self, (std.StringBuffer*)_Right, (std.StringBuffer*)((IntPtr)_Right + 28));
        return self;
    }

    /// <summary>
    /// Returns null whatever self is; NullNarrowIterator behaves the same way.
    /// </summary>
    internal static unsafe std.WideStringElement* NullWideIterator(std.WideStringElement* self)
    {
        return null;
    }

    internal static unsafe std.NarrowStringElement* NullNarrowIterator(std.NarrowStringElement* self)
    {
        return null;
    }

    /// <summary>
    /// Destroys one wide element through pxa; the allocator is not read and the element's storage
    /// is not freed.
    /// </summary>
    internal static unsafe void DestroyWideElement(std.WideStringAllocator* _Alval, std.WideStringElement* _Pdest)
    {
        pxa((std.WideString*)_Pdest);
    }

    /// <summary>
    /// Single-element form of the narrow reset: frees any heap block, then leaves capacity 7 and
    /// length 0.
    /// </summary>
    internal static unsafe void ResetNarrowElement(std.ByteAllocator* _Alval, std.NarrowStringElement* _Pdest)
    {
        var ptr = (std.NarrowStringElement*)((IntPtr)_Pdest + 20);
        if (8U <= *(uint*)ptr)
        {
            delete(*(sbyte**)_Pdest);
        }
        *(int*)ptr = 7;
        *(int*)((IntPtr)_Pdest + 16) = 0;
        *(short*)_Pdest = 0;
    }

    internal static unsafe void DestroyWideElementAlt(std.WideStringAllocator* self, std.WideStringElement* _Ptr)
    {
        pxa((std.WideString*)_Ptr);
    }

    internal static unsafe void ResetNarrowElementSafe(std.ByteAllocator* self, std.NarrowStringElement* _Ptr)
    {
        var ptr = (std.NarrowStringElement*)((IntPtr)_Ptr + 20);
        if (8U <= *(uint*)ptr)
        {
            delete(*(sbyte**)_Ptr);
        }
        *(int*)ptr = 7;
        *(int*)((IntPtr)_Ptr + 16) = 0;
        *(short*)_Ptr = 0;
    }

    /// <summary>
    /// Same guarded qhz construction as ConstructBuilderFromWide, under different parameter names.
    /// </summary>
    internal static unsafe void ConstructBuilderFromValue(std.BitwiseAndOperand* self, std.WideStringBuilder* _Ptr, std.WideStringElement* _Val)
    {
        var target = _Ptr;
        var flag = false;
        try
        {
            if (_Ptr == null)
            {
                flag = true;
                return;
            }

            qhz((std.WideBuilderBase*)_Ptr, (std.StringBuffer*)_Val, (std.StringBuffer*)((IntPtr)_Val + 28));
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)target, (void*)_Ptr);
            }
        }
    }

    internal static unsafe void DestroyWideElementSimple(std.WideStringElement* _Ptr)
    {
        pxa((std.WideString*)_Ptr);
    }

    internal static unsafe void ResetNarrowElementSimple(std.NarrowStringElement* _Ptr)
    {
        var ptr = (std.NarrowStringElement*)((IntPtr)_Ptr + 20);
        if (8U <= *(uint*)ptr)
        {
            delete(*(sbyte**)_Ptr);
        }
        *(int*)ptr = 7;
        *(int*)((IntPtr)_Ptr + 16) = 0;
        *(short*)_Ptr = 0;
    }

    /// <summary>
    /// Destroys the wide string through pxa and, when bit 0 of flags is set, also deletes the
    /// element's storage; self is returned in both cases.
    /// </summary>
    internal static unsafe void* DeleteWideElement(std.WideStringElement* self, uint flags)
    {
        pxa((std.WideString*)self);
        if ((flags & 1U) != 0U)
        {
            delete((void*)self);
        }
        return (void*)self;
    }

    /// <summary>
    /// Narrow counterpart of DeleteWideElement: the free-and-empty reset first, then delete of self
    /// only when bit 0 of flags is set.
    /// </summary>
    internal static unsafe void* DeleteNarrowElement(std.NarrowStringElement* self, uint flags)
    {
        var ptr = (std.NarrowStringElement*)((IntPtr)self + 20);
        if (8U <= *(uint*)ptr)
        {
            delete(*(sbyte**)self);
        }
        *(int*)ptr = 7;
        *(int*)((IntPtr)self + 16) = 0;
        *(short*)self = 0;
        if ((flags & 1U) != 0U)
        {
            delete((void*)self);
        }
        return (void*)self;
    }

    /// <summary>
    /// Calls qhz with the source pair at offsets 0 and 28 and returns self; there is no null guard
    /// here.
    /// </summary>
    internal static unsafe std.WideStringBuilder* AssignBuilderFromWide(std.WideStringBuilder* self, std.WideStringElement* _Right)
    {
        qhz((std.WideBuilderBase*)self, (std.StringBuffer*)_Right, (std.StringBuffer*)((IntPtr)_Right + 28));
        return self;
    }

    internal static unsafe std.NarrowStringElement* IdentityNarrowRefAlt(std.NarrowStringElement* _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Stores the API and user context in jaj and jai, then allocates 268 bytes for an event sink
    /// and builds it through qif. If allocation yields null, jak becomes null and no sink is built.
    /// If qif throws, the raw block is deleted and the exception propagates, leaving jak unchanged
    /// while jaj and jai keep their new values.
    /// </summary>
    internal static unsafe void InitializeEventJournal(CDBServerAPI* pDBServerAPI, CActiveUserContext* pUserCtx)
    {
        jaj = pDBServerAPI;
        jai = pUserCtx;

        var ciEventSink = (JaldeMex.Alarm.DB.Server.CiEventJournal.CiEventSink*)AllocateMemory(268U);
        var flag = false;
        JaldeMex.Alarm.DB.Server.CiEventJournal.CiEventSink* ptr;
        try
        {
            if (ciEventSink != null)
            {
                ptr = qif(ciEventSink, pDBServerAPI);
            }
            else
            {
                ptr = null;
            }
            flag = true;
        }
        finally
        {
            if (!flag)
            {
                delete((void*)ciEventSink);
            }
        }

        // jak takes whatever qif returned, not the raw block pointer itself.
        jak = ptr;
    }

    /// <summary>
    /// Forwards to the CDBEventSink overload after a pointer cast.
    /// </summary>
    internal static unsafe void ReleaseEventSink(JaldeMex.Alarm.DB.Server.CiEventJournal.CiEventSink* self)
    {
        ReleaseEventSink((CDBEventSink*)self);
    }

    /// <summary>
    /// Passes the 32-bit word at offset 4, the action, and a 64-bit value built from two words,
    /// with offset 96 as the high half and offset 92 as the low half. For example, a high word of 1
    /// and a low word of 5 give 4294967301. The low word is unsigned, so it never sign-extends into
    /// the high half.
    /// </summary>
    internal static unsafe void HandleDbEvent(JaldeMex.Alarm.DB.Server.CiEventJournal.CiEventSink* self, CDBEvent* Event, _ALARM_ACTION action)
    {
        kux(*(uint*)((IntPtr)Event + 4), action, ((long)(*(uint*)((IntPtr)Event + 96)) << 32) | (*(uint*)((IntPtr)Event + 92)));
    }

    /// <summary>
    /// Copies only the first 32-bit word, the node pointer, from self into result and returns
    /// result.
    /// </summary>
    internal static unsafe std.TreeIteratorBase* CopyIteratorNode(std.TreeNodeSource* self, std.TreeIteratorBase* result)
    {
        *(int*)result = *(int*)self;
        return result;
    }

    /// <summary>
    /// Reads the node pointer at the start of the iterator and returns the address 8 bytes into
    /// that node, the same slot GetNodeValue returns.
    /// </summary>
    internal static unsafe CDBEvent** GetNodeValueRef(std.TreeIterator4* self)
    {
        return (CDBEvent**)((*(sbyte**)self) + 8);
    }

    /// <summary>
    /// Two iterators differ when their first 32-bit words differ; nothing else is compared.
    /// IsIteratorEqual is the exact negation of this test.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsIteratorNotEqual(std.TreeIterator4* self, std.TreeIterator4* _Right)
    {
        return (*(int*)self == *(int*)_Right ? 1 : 0) == 0 ? true : false;
    }

    internal static unsafe std.TreeNodeList._Node** NodeAsPointer(std.TreeNodeList._Node* _Pnode)
    {
        return (std.TreeNodeList._Node**)_Pnode;
    }

    internal static unsafe CDBEvent** GetNodeValue(std.TreeNodeList._Node* _Pnode)
    {
        return (CDBEvent**)(((sbyte*)_Pnode) + 8);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsIteratorEqual(std.TreeIterator4* self, std.TreeIterator4* _Right)
    {
        return (*(int*)self == *(int*)_Right ? 1u : 0u) != 0U;
    }

    /// <summary>
    /// Stores _Pnode as the iterator's only content; _Plist is accepted but not stored. The next
    /// two initializers do the same.
    /// </summary>
    internal static unsafe std.TreeIteratorBase* InitIteratorFromNode(std.TreeIteratorBase* self, std.TreeNodeList._Node* _Pnode, std.TreeHead* _Plist)
    {
        *(std.TreeNodeList._Node**)self = _Pnode;
        return self;
    }

    internal static unsafe std.TreeIterator4* InitNodeIterator(std.TreeIterator4* self, std.TreeNodeList._Node* _Pnode, std.TreeHead* _Plist)
    {
        *(std.TreeNodeList._Node**)self = _Pnode;
        return self;
    }

    internal static unsafe std.TreeSentinel* InitSentinelIterator(std.TreeSentinel* self, std.TreeNodeList._Node* _Pnode, std.TreeHead* _Plist)
    {
        *(std.TreeNodeList._Node**)self = _Pnode;
        return self;
    }

    /// <summary>
    /// Subtracts the first 64-bit field of DT2 from that of DT1 and passes the difference to
    /// AddIntervalOffset on self. For example, 500 and 200 give 300, and a DT1 below DT2 gives a
    /// negative offset.
    /// </summary>
    internal static unsafe common.Interval* SetIntervalBetween(common.Interval* self, common.DateTime* DT1, common.DateTime* DT2)
    {
        AddIntervalOffset(self, *(long*)DT1 - *(long*)DT2);
        return self;
    }

    /// <summary>
    /// Creates the 16-byte lease table on the first call and caches it in jba; later calls return
    /// the cached pointer and ignore pServerInstance. If allocation gives null, jba stays null and
    /// the next call tries again. If qja throws, the block is deleted and jba stays unset.
    /// </summary>
    internal static unsafe JaldeMex.Alarm.DB.Server.CiClientLeaseTable* GetClientLeaseTable(JaldeMex.Alarm.DB.Server.CiDBServerInstance* pServerInstance)
    {
        if (jba == null)
        {
            var leaseTable = (JaldeMex.Alarm.DB.Server.CiClientLeaseTable*)AllocateMemory(16U);
            var flag = false;
            JaldeMex.Alarm.DB.Server.CiClientLeaseTable* ptr;
            try
            {
                if (leaseTable != null)
                {
                    ptr = qja(leaseTable, pServerInstance);
                }
                else
                {
                    ptr = null;
                }
                flag = true;
            }
            finally
            {
                if (!flag)
                {
                    delete((void*)leaseTable);
                }
            }

            jba = ptr;
        }

        return jba;
    }

    /// <summary>
    /// True once a reason has been recorded; uint.MaxValue in __native_dllmain_reason marks it as
    /// unset.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDllMainReasonSet()
    {
        return (__native_dllmain_reason == uint.MaxValue ? 0 : 1) != 0;
    }

    /// <summary>
    /// 1 is DLL_PROCESS_ATTACH in the Windows DllMain convention.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDllProcessAttach()
    {
        return __native_dllmain_reason == 1U;
    }

    /// <summary>
    /// 0 is DLL_PROCESS_DETACH in the same convention.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsDllProcessDetach()
    {
        return __native_dllmain_reason == 0U;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsVcclritReasonSet()
    {
        return (__native_vcclrit_reason == uint.MaxValue ? 0 : 1) != 0;
    }

    /// <summary>
    /// True unless the DllMain reason is exactly attach or detach and no vcclrit reason is set. For
    /// example, dllmain 1 with vcclrit unset gives false, dllmain 2 gives true, and an unset
    /// dllmain reason gives true.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsStartupUnsettled()
    {
        return (__native_dllmain_reason == uint.MaxValue) || ((__native_vcclrit_reason != uint.MaxValue) || ((__native_dllmain_reason != 1U) && (__native_dllmain_reason != 0U)));
    }

    /// <summary>
    /// Always throws, passing both the first exception and the later one on to the new exception.
    /// </summary>
    internal static void ThrowNestedLoadException(Exception innerException, Exception nestedException)
    {
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadError(string errorMessage)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadError(string errorMessage, Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds the handler to the module uninitializer's event so that it runs when that event is
    /// raised.
    /// </summary>
    internal static void RegisterUninitializer(EventHandler handler)
    {
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Builds a managed Guid from the native GUID layout: a 32-bit field at offset 0, 16-bit fields
    /// at offsets 4 and 6, then eight single bytes at offsets 8 to 15, each read as stored.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe Guid ToGuid(_GUID* guid)
    {
        var result = new Guid(*(uint*)guid, *(ushort*)((IntPtr)guid + 4), *(ushort*)((IntPtr)guid + 6), *(byte*)((IntPtr)guid + 8), *(byte*)((IntPtr)guid + 9), *(byte*)((IntPtr)guid + 10), *(byte*)((IntPtr)guid + 11), *(byte*)((IntPtr)guid + 12), *(byte*)((IntPtr)guid + 13), *(byte*)((IntPtr)guid + 14), *(byte*)((IntPtr)guid + 15));
        return result;
    }

    /// <summary>
    /// Ignores cookie and always returns 0.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe int KeepAliveCookie(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// Startup counts as pending in two cases: qlo() holds while jgg is false, or qlp() holds while
    /// jgi is false and __native_startup_state is still uninitialized. RunExitCallback clears jgg
    /// and jgi and may reset the state, which can make this true again.
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsStartupPending()
    {
        return (qlo() && (!jgg)) || (qlp() && (!jgi) && (__native_startup_state == __enative_startup_state.__uninitialized));
    }

    /// <summary>
    /// Reports jgh directly; nothing else here sets or clears it.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsModuleInitialized()
    {
        return jgh;
    }

    /// <summary>
    /// Each of these Reset methods sets one static counter, flag or progress state back to zero or
    /// its default; none touches another's field.
    /// </summary>
    internal static void ResetPendingCount()
    {
        pendingCount = 0;
    }

    internal static void ResetFlagCount()
    {
        pendingExitCode = 0U;
    }

    internal static void ClearFlag()
    {
        progressFlag = false;
    }

    internal static void ResetInitProgress()
    {
        progressStateThird = default(CrtImplementationDetails.Progress.State);
    }

    internal static void ResetCleanupProgress()
    {
        progressStateSecond = default(CrtImplementationDetails.Progress.State);
    }

    internal static void ResetExitProgress()
    {
        progressStateFourth = default(CrtImplementationDetails.Progress.State);
    }

    internal static void ResetStartupProgress()
    {
        progressStateFirst = default(CrtImplementationDetails.Progress.State);
    }

    /// <summary>
    /// Passes a message naming the default appdomain to qmr, then calls qls.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void ReportAppDomainInitFailure(CrtImplementationDetails.LanguageSupport* self)
    {
        qmr((ModuleLoadTarget*)self, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        qls();
    }

    /// <summary>
    /// Reports through qmr, then registers qmk as a module uninitializer handler.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void ReportUnloadRegistrationFailure(CrtImplementationDetails.LanguageSupport* self)
    {
        qmr((ModuleLoadTarget*)self, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUninitializer(qmk);
    }

    [SecurityCritical]
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs _exit_callback and clears jgg. When jgr is set, it also calls _cexit, returns
    /// __native_startup_state to uninitialized and clears jgr, in that order. jgi is cleared in
    /// either case. The cookie is not read and the result is always 0.
    /// </summary>
    [SecurityCritical]
    internal static unsafe int RunExitCallback(void* cookie)
    {
        _exit_callback();
        jgg = false;
        if (jgr)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            jgr = false;
        }
        jgi = false;
        return 0;
    }
}
