internal unsafe partial class Module1
{
    /// <summary>
    /// Frees the block whose address sits in the first 32-bit word of the handle by passing it to
    /// FreeBuffer. The word is not cleared afterwards, so a later ReadPointer or ReleaseHandle on
    /// the same handle still sees that address.
    /// </summary>
    internal static void ReleaseHandle(msclr.interop.details.NativeCharBuffer* h)
    {
        FreeBuffer((void*)(*(int*)h));
    }

    /// <summary>
    /// Returns the stored address as a narrow string pointer and leaves the handle unchanged.
    /// Unlike TakePointer, ownership stays with the handle.
    /// </summary>
    internal static sbyte* ReadPointer(msclr.interop.details.NativeCharBuffer* h)
    {
        return (sbyte*)(*(int*)h);
    }

    /// <summary>
    /// Hands the buffer to the caller. It reads the stored address and then writes 0 into the
    /// handle's first word, so a later ReleaseHandle passes 0 to FreeBuffer instead of freeing the
    /// buffer the caller now holds.
    /// </summary>
    internal static sbyte* TakePointer(msclr.interop.details.NativeCharBuffer* h)
    {
        sbyte* s;
        var t = (sbyte*)(*(int*)h);
        *(int*)h = 0;
        s = t;
        return s;
    }

    /// <summary>
    /// Stores lp in the handle through SetUnknownPointer and returns the same handle, so calls can
    /// be chained.
    /// </summary>
    internal static ATL.ReleasableHandle* AttachUnknown(ATL.ReleasableHandle* h, IUnknown* lp)
    {
        SetUnknownPointer((ATL.ReleasableHandleBase*)h, lp);
        return h;
    }

    /// <summary>
    /// Sets the string to exactly _Newsize bytes, using the length kept at offset 16. Shrinking
    /// erases from _Newsize to the end; NarrowNoPosition is clamped by EraseNarrow. Growing appends
    /// copies of _Ch for the difference. Example: length 5 and _Newsize 8 append three _Ch bytes,
    /// while _Newsize 3 erases the last two.
    /// </summary>
    internal static void AssignNarrowFill(std.ByteBuffer* h, uint _Newsize, sbyte _Ch)
    {
        if (_Newsize <= (uint)(*(int*)((nint)h + 16)))
        {
            EraseNarrow(h, _Newsize, NarrowNoPosition);
        }
        else
        {
            AppendNarrowFill(h, _Newsize - (uint)(*(int*)((nint)h + 16)), _Ch);
        }
    }

    /// <summary>
    /// Moves the contents back into the object's own storage at offset 0. When _Built is set and
    /// the capacity at offset 20 is 16 or more, the data lives in a separate block. Its first
    /// _Newsize bytes are copied inline, then the block is freed with capacity + 1 as its size.
    /// Capacity then becomes 15 and length becomes _Newsize on every path. ResizeNarrow only calls
    /// this with values no greater than 15.
    /// </summary>
    internal static void ReserveNarrow(std.ByteBuffer* h, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool _Built, uint _Newsize)
    {
        if (_Built == false)
        {
        }
        else if (16 <= (uint)(*(int*)((nint)h + 20)))
        {
            var s = (sbyte*)(*(int*)h);
            if (0 < _Newsize)
            {
                // The copy must come before the free, because s points into the block that is
                // about to be released.
                CopyBytes((sbyte*)h, s, _Newsize);
            }
            FreeNarrowBuffer((std.NativeCopyHelperB*)((nint)h + 24), s, (uint)(*(int*)((nint)h + 20) + 1));
        }
        *(int*)((nint)h + 20) = 15;
        // Length is set even when _Built is false; in that case nothing is copied or freed.
        SetNarrowLength(h, _Newsize);
    }

    /// <summary>
    /// The allocator slot lives at offset 24. AssignAllocator only returns its first argument, so
    /// _Al changes nothing and h comes back as given.
    /// </summary>
    internal static std.NarrowStringValue* InitNarrowAllocator(std.NarrowStringValue* h, std.NativeCopyHelperB* _Al)
    {
        AssignAllocator((std.NativeCopyHelperB*)((nint)h + 24), _Al);
        return h;
    }

    internal static void DestroyNarrowAllocator(std.NarrowStringValue* h)
    {
    }

    /// <summary>
    /// Returns h unchanged; the allocator carries no state that this code reads.
    /// </summary>
    internal static std.NativeCopyHelperB* DefaultAllocator(std.NativeCopyHelperB* h)
    {
        return h;
    }

    /// <summary>
    /// Copies no fields and returns the target, so assigning one allocator to another is a no-op.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static std.NativeCopyHelperB* AssignAllocator(std.NativeCopyHelperB* h, std.NativeCopyHelperB* s)
    {
        return h;
    }

    /// <summary>
    /// Replaces h with up to _Count wide characters of _Right, starting at _Roff. An offset past
    /// the source size goes to ThrowWideOutOfRange. The count is clamped to what remains. Example:
    /// source size 10, _Roff 4 and _Count 100 give s = 6.
    /// </summary>
    internal static std.BrowseRecordBlock* AssignWideRange(std.BrowseRecordBlock* h, std.BrowseRecordBlock* _Right, uint _Roff, uint _Count)
    {
        if (GetWideBufferSize(_Right) < _Roff)
        {
            ThrowWideOutOfRange(h);
        }
        uint s = GetWideBufferSize(_Right) - _Roff;
        if (_Count < s)
        {
            s = _Count;
        }
        // Self-assignment trims in place, tail first and then head. Erasing the head first would
        // shift the characters, and _Roff + s would then point past the wanted slice. Example:
        // length 10, _Roff 4, s 3. The first call erases from 7 on, leaving 7 characters; the
        // second removes 0–3, leaving the former positions 4–6.
        if ((nint)h == (nint)_Right)
        {
            EraseWide(h, _Roff + s, WideNoPosition);
            EraseWide(h, 0, _Roff);
        }
        else if (ResizeWide(h, s, false))
        {
            // ResizeWide returns true only for a non-zero size, and for zero it has already set
            // the length to 0, so an empty range clears h. The source offset is multiplied by 2
            // because each wide character takes two bytes.
            WideCopyChars(GetWideData(h), (char*)((nint)GetWideChars(_Right) + _Roff * 2), s);
            SetWideLength(h, s);
        }
        var t = h;
        return t;
    }

    /// <summary>
    /// Wide twin of ReserveNarrow. The inline area holds 7 characters plus the terminator, so
    /// contents live in a separate block once capacity is 8 or more; afterwards capacity is reset
    /// to 7.
    /// </summary>
    internal static void ReserveWide(std.BrowseRecordBlock* h, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool _Built, uint _Newsize)
    {
        if (_Built == false)
        {
        }
        else if (8 <= (uint)(*(int*)((nint)h + 20)))
        {
            var s = (char*)(*(int*)h);
            if (0 < _Newsize)
            {
                WideCopyChars((char*)h, s, _Newsize);
            }
            // The size passed counts capacity + 1 slots to include the terminator; FreeWideBuffer
            // ignores it.
            FreeWideBuffer((std.NativeMoveHelperB*)((nint)h + 24), s, (uint)(*(int*)((nint)h + 20) + 1));
        }
        *(int*)((nint)h + 20) = 7;
        SetWideLength(h, _Newsize);
    }

    /// <summary>
    /// Like InitNarrowAllocator: AssignWideAllocator is a no-op, so only h is returned.
    /// </summary>
    internal static std.WideStringValue* InitWideAllocator(std.WideStringValue* h, std.NativeMoveHelperB* _Al)
    {
        AssignWideAllocator((std.NativeMoveHelperB*)((nint)h + 24), _Al);
        return h;
    }

    internal static void DestroyWideAllocator(std.WideStringValue* h)
    {
    }

    /// <summary>
    /// No-op assignment for the stateless wide allocator; returns the target.
    /// </summary>
    [System.Runtime.CompilerServices.SpecialName]
    internal static std.NativeMoveHelperB* AssignWideAllocator(std.NativeMoveHelperB* h, std.NativeMoveHelperB* s)
    {
        return h;
    }

    /// <summary>
    /// Whole-string copy, routed through AssignNarrowRange with offset 0.
    /// </summary>
    internal static std.ByteBuffer* CopyNarrow(std.ByteBuffer* h, std.ByteBuffer* _Right)
    {
        var s = CopyNarrowAll(h, _Right);
        return s;
    }

    /// <summary>
    /// Appends _Count copies of _Ch. The length check fires when NarrowNoPosition minus the current
    /// length is at most _Count, that is, when the new length would reach NarrowNoPosition. A zero
    /// count changes nothing and returns h.
    /// </summary>
    internal static std.ByteBuffer* AppendNarrowFill(std.ByteBuffer* h, uint _Count, sbyte _Ch)
    {
        if ((uint)((int)NarrowNoPosition - *(int*)((nint)h + 16)) <= _Count)
        {
            ThrowNarrowLengthError(h);
        }
        uint s;
        if (0 < _Count)
        {
            s = (uint)(*(int*)((nint)h + 16)) + _Count;
            if (ResizeNarrow(h, s, false))
            {
                // The fill starts at the old length from offset 16, which is still unchanged here
                // because SetNarrowLength runs afterwards; swapping the two calls would fill past
                // the new end.
                FillNarrow(h, (uint)(*(int*)((nint)h + 16)), _Count, _Ch);
                SetNarrowLength(h, s);
            }
        }
        var t = h;
        return t;
    }

    /// <summary>
    /// Removes _Count bytes at _Off. An offset equal to the length is allowed and removes nothing;
    /// a larger one throws. The count is clamped to length − _Off, so NarrowNoPosition means "to
    /// the end". Example: length 10, _Off 4, _Count 100 become a count of 6, a move of 0 bytes and
    /// a new length of 4.
    /// </summary>
    internal static std.ByteBuffer* EraseNarrow(std.ByteBuffer* h, uint _Off, uint _Count)
    {
        if ((uint)(*(int*)((nint)h + 16)) < _Off)
        {
            ThrowNarrowOutOfRange(h);
        }
        if ((uint)(*(int*)((nint)h + 16) - (int)_Off) < _Count)
        {
            _Count = (uint)(*(int*)((nint)h + 16)) - _Off;
        }
        std.ByteBuffer* s;
        if (0 < _Count)
        {
            // MoveBytes is used because source and destination overlap in the same buffer; the
            // tail slides left over the erased range. Example: length 10, _Off 2, _Count 3 move 5
            // bytes from position 5 to position 2, giving length 7.
            MoveBytes((sbyte*)((nint)GetNarrowData(h) + (int)_Off), (sbyte*)((nint)GetNarrowData(h) + (int)_Off + (int)_Count), (uint)(*(int*)((nint)h + 16)) - _Off - _Count);
            var t = (uint)(*(int*)((nint)h + 16)) - _Count;
            SetNarrowLength(h, t);
        }
        s = h;
        return s;
    }

    /// <summary>
    /// Fills s from the allocator at offset 24. Since AssignAllocator is a no-op, this just returns
    /// s.
    /// </summary>
    internal static std.NativeCopyHelperB* GetNarrowAllocator(std.ByteBuffer* h, std.NativeCopyHelperB* s)
    {
        AssignAllocator(s, (std.NativeCopyHelperB*)((nint)h + 24));
        var t = s;
        return t;
    }

    /// <summary>
    /// Releases _Ptr with delete; the allocator and the size argument are not used.
    /// </summary>
    internal static void FreeNarrowBuffer(std.NativeCopyHelperB* h, sbyte* _Ptr, uint __unnamed001)
    {
        delete((void*)_Ptr);
    }

    /// <summary>
    /// Wide twin of EraseNarrow. Offsets and counts are in characters and are doubled to get byte
    /// addresses, while the move count passed to WideMoveChars stays in characters.
    /// </summary>
    internal static std.BrowseRecordBlock* EraseWide(std.BrowseRecordBlock* h, uint _Off, uint _Count)
    {
        if ((uint)(*(int*)((nint)h + 16)) < _Off)
        {
            ThrowWideOutOfRange(h);
        }
        if ((uint)(*(int*)((nint)h + 16) - (int)_Off) < _Count)
        {
            _Count = (uint)(*(int*)((nint)h + 16)) - _Off;
        }
        std.BrowseRecordBlock* s;
        if (0 < _Count)
        {
            WideMoveChars((char*)((nint)GetWideData(h) + _Off * 2), (char*)((nint)GetWideData(h) + _Off * 2 + _Count * 2), (uint)(*(int*)((nint)h + 16)) - _Off - _Count);
            var t = (uint)(*(int*)((nint)h + 16)) - _Count;
            SetWideLength(h, t);
        }
        s = h;
        return s;
    }

    /// <summary>
    /// Makes room for _Newsize wide characters and reports whether there is anything to write.
    /// Sizes above WideMaxSize throw. A size above the capacity at offset 20 grows the buffer,
    /// passing the current length so existing characters are kept. With _Trim set and a size below
    /// 8, it returns to inline storage. Zero sets the length to 0. On other paths the length is
    /// left alone; callers set it after copying.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool ResizeWide(std.BrowseRecordBlock* h, uint _Newsize, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool _Trim)
    {
        if (WideMaxSize(h) < _Newsize)
        {
            ThrowWideLengthError(h);
        }
        uint s;
        if ((uint)(*(int*)((nint)h + 20)) < _Newsize)
        {
            GrowWide(h, _Newsize, (uint)(*(int*)((nint)h + 16)));
        }
        else if (_Trim && _Newsize < 8)
        {
            if (_Newsize < (uint)(*(int*)((nint)h + 16)))
            {
                s = _Newsize;
            }
            else
            {
                s = (uint)(*(int*)((nint)h + 16));
            }
            // s is the smaller of _Newsize and the current length, and _Newsize is below 8 here,
            // so s fits the 7-character inline area.
            ReserveWide(h, true, s);
        }
        else if (_Newsize == 0)
        {
            SetWideLength(h, 0);
        }
        return 0 < _Newsize;
    }

    /// <summary>
    /// Releases _Ptr with delete; the allocator and size arguments are unused.
    /// </summary>
    internal static void FreeWideBuffer(std.NativeMoveHelperB* h, char* _Ptr, uint __unnamed001)
    {
        delete((void*)_Ptr);
    }

    internal static std.ByteBuffer* CopyNarrowAll(std.ByteBuffer* h, std.ByteBuffer* _Right)
    {
        var s = AssignNarrowRange(h, _Right, 0, NarrowNoPosition);
        return s;
    }

    /// <summary>
    /// Narrow twin of AssignWideRange. Offsets are in bytes and need no scaling, and
    /// self-assignment uses the same tail-then-head erase order.
    /// </summary>
    internal static std.ByteBuffer* AssignNarrowRange(std.ByteBuffer* h, std.ByteBuffer* _Right, uint _Roff, uint _Count)
    {
        if (GetBufferSize(_Right) < _Roff)
        {
            ThrowNarrowOutOfRange(h);
        }
        uint s = GetBufferSize(_Right) - _Roff;
        if (_Count < s)
        {
            s = _Count;
        }
        if ((nint)h == (nint)_Right)
        {
            EraseNarrow(h, _Roff + s, NarrowNoPosition);
            EraseNarrow(h, 0, _Roff);
        }
        else if (ResizeNarrow(h, s, false))
        {
            CopyBytes(GetNarrowData(h), (sbyte*)((nint)GetNarrowChars(_Right) + _Roff), s);
            SetNarrowLength(h, s);
        }
        var t = h;
        return t;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool ResizeNarrow(std.ByteBuffer* h, uint _Newsize, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool _Trim)
    {
        if (NarrowMaxSize(h) < _Newsize)
        {
            ThrowNarrowLengthError(h);
        }
        uint s;
        if ((uint)(*(int*)((nint)h + 20)) < _Newsize)
        {
            GrowNarrow(h, _Newsize, (uint)(*(int*)((nint)h + 16)));
        }
        else if (_Trim && _Newsize < 16)
        {
            if (_Newsize < (uint)(*(int*)((nint)h + 16)))
            {
                s = _Newsize;
            }
            else
            {
                s = (uint)(*(int*)((nint)h + 16));
            }
            ReserveNarrow(h, true, s);
        }
        else if (_Newsize == 0)
        {
            SetNarrowLength(h, 0);
        }
        return 0 < _Newsize;
    }

    /// <summary>
    /// Largest allowed length: one less than the allocator maximum, to leave a terminator slot, but
    /// never below 1. With WideMaxAllocSize at 2147483647, the result is 2147483646.
    /// </summary>
    internal static uint WideMaxSize(std.BrowseRecordBlock* h)
    {
        uint s = WideMaxAllocSize((std.NativeMoveHelperB*)((nint)h + 24));
        int @as;
        if (s <= 1)
        {
            @as = 1;
        }
        else
        {
            // The round trip through int keeps the bits. In NarrowMaxSize, 4294967295 − 1 =
            // 4294967294 becomes −2 as an int and 4294967294 again as a uint.
            @as = (int)(s - 1);
        }
        var t = (uint)@as;
        return t;
    }

    internal static uint NarrowMaxSize(std.ByteBuffer* h)
    {
        uint s = NarrowMaxAllocSize((std.NativeCopyHelperB*)((nint)h + 24));
        int @as;
        if (s <= 1)
        {
            @as = 1;
        }
        else
        {
            @as = (int)(s - 1);
        }
        var t = (uint)@as;
        return t;
    }

    /// <summary>
    /// The allocator argument is ignored; the count and 0 go straight to AllocateWideChars.
    /// </summary>
    internal static char* AllocateWide(std.NativeMoveHelperB* h, uint _Count)
    {
        var s = AllocateWideChars(_Count, 0);
        return s;
    }

    /// <summary>
    /// s is the constant 2147483647, so the positive branch is always taken and the result never
    /// varies.
    /// </summary>
    internal static uint WideMaxAllocSize(std.NativeMoveHelperB* h)
    {
        uint s = 2147483647;
        uint @as;
        if (0 < s)
        {
            @as = s;
        }
        else
        {
            @as = 1;
        }
        var t = @as;
        return t;
    }

    /// <summary>
    /// The allocator argument is ignored; the count and 0 go to AllocateNarrowChars.
    /// </summary>
    internal static sbyte* AllocateNarrow(std.NativeCopyHelperB* h, uint _Count)
    {
        var s = AllocateNarrowChars(_Count, 0);
        return s;
    }

    /// <summary>
    /// Returns uint.MaxValue on every call; the fallback to 1 is never reached.
    /// </summary>
    internal static uint NarrowMaxAllocSize(std.NativeCopyHelperB* h)
    {
        uint s = 4294967295;
        uint @as;
        if (0 < s)
        {
            @as = s;
        }
        else
        {
            @as = 1;
        }
        var t = @as;
        return t;
    }

    /// <summary>
    /// Identity pass-through of the allocator pointer.
    /// </summary>
    internal static std.NativeCopyHelperB* ForwardAllocator(std.NativeCopyHelperB* _Arg)
    {
        var h = _Arg;
        return h;
    }

    /// <summary>
    /// Identity pass-through of the buffer pointer.
    /// </summary>
    internal static std.ByteBuffer* ForwardNarrow(std.ByteBuffer* _Arg)
    {
        var h = _Arg;
        return h;
    }

    /// <summary>
    /// Negation of AllocatorEqual. Because AllocatorEqual always returns true, this always returns
    /// false.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool AllocatorNotEqual(std.NativeCopyHelperB* _Left, std.NativeCopyHelperB* _Right)
    {
        int s;
        if (AllocatorEqual(_Left, _Right) == false)
        {
            s = 1;
        }
        else
        {
            s = 0;
        }
        var h = s != 0;
        return h;
    }

    /// <summary>
    /// Every pair of these allocators compares equal, since none of them holds state the code
    /// reads.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool AllocatorEqual(std.NativeCopyHelperB* h, std.NativeCopyHelperB* s)
    {
        var t = true;
        return t;
    }

    /// <summary>
    /// Values exactly equal to plus or minus 3.4E+38F produce an empty string and length 0; every
    /// other value is formatted by FmtFloatToStr. The test is exact equality, and float.MaxValue
    /// (3.4028235E+38) is a different value, so it is formatted normally.
    /// </summary>
    internal static short FmtAlarmThresholdToStr(float value, sbyte* buffer, short width, byte regionalFormat)
    {
        int h = 0;
        float s = 3.4E+38F;
        if (value == s || value == -s)
        {
            h = 0;
            *(sbyte*)((nint)buffer + h) = 0;
        }
        else
        {
            h = FmtFloatToStr(value, buffer, width, regionalFormat);
        }
        var t = (short)h;
        return t;
    }

    /// <summary>
    /// Copies sDesc into the native buffer, limited by width and using localeId. The result is
    /// whatever CopyManagedString returns.
    /// </summary>
    internal static short FormatDescription(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = CopyManagedString(data.sDesc, (sbyte*)bufferPtr, width, localeId);
        return h;
    }

    /// <summary>
    /// Reads the same sDesc field as FormatDescription, so both produce the same text.
    /// </summary>
    internal static short FormatShortDescription(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = CopyManagedString(data.sDesc, (sbyte*)bufferPtr, width, localeId);
        return h;
    }

    /// <summary>
    /// Copies Message with the same width and locale handling as the other text fields.
    /// </summary>
    internal static short FormatMessage(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = CopyManagedString(data.Message, (sbyte*)bufferPtr, width, localeId);
        return h;
    }

    /// <summary>
    /// Copies Source into the buffer via CopyManagedString.
    /// </summary>
    internal static short FormatSource(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = CopyManagedString(data.Source, (sbyte*)bufferPtr, width, localeId);
        return h;
    }

    /// <summary>
    /// Writes resource string 1118 into the buffer first as a fallback. Multi-state digital data
    /// then overwrites it with CurrentStateDesc. For any other data, the fallback stays and its
    /// strlen is returned.
    /// </summary>
    internal static short FormatMultiStateCurrent(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        JaldeMex.Alarm.Client.Adaptor.MultiStateDigitalAlarmData h = null;
        short s;
        var t = (sbyte*)bufferPtr;
        var @as = strRscLoad(1118);
        StrLengthCopy(t, @as, width);
        h = data as JaldeMex.Alarm.Client.Adaptor.MultiStateDigitalAlarmData;
        if (h != null)
        {
            s = CopyManagedString(h.CurrentStateDesc, (sbyte*)bufferPtr, width, localeId);
        }
        else
        {
            s = (short)strlen(t);
        }
        return s;
    }

    /// <summary>
    /// Returns the text of state index for multi-state digital data. For other data it returns 0
    /// and writes nothing, so the buffer keeps whatever it held before; callers should go by the
    /// returned length. Range handling of index is left to get_StateDesc.
    /// </summary>
    internal static short FormatMultiStateByIndex(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width, ushort index)
    {
        JaldeMex.Alarm.Client.Adaptor.MultiStateDigitalAlarmData h = null;
        h = data as JaldeMex.Alarm.Client.Adaptor.MultiStateDigitalAlarmData;
        short s;
        if (h != null)
        {
            s = CopyManagedString(h.get_StateDesc(index), (sbyte*)bufferPtr, width, localeId);
        }
        else
        {
            s = 0;
        }
        return s;
    }

    /// <summary>
    /// FormatState0 through FormatState7 each fix one index for FormatMultiStateByIndex, so each
    /// can be used where a callback with no index argument is expected.
    /// </summary>
    internal static short FormatState0(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = FormatMultiStateByIndex(data, localeId, bufferPtr, width, 0);
        return h;
    }

    internal static short FormatState1(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = FormatMultiStateByIndex(data, localeId, bufferPtr, width, 1);
        return h;
    }

    internal static short FormatState2(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = FormatMultiStateByIndex(data, localeId, bufferPtr, width, 2);
        return h;
    }

    internal static short FormatState3(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = FormatMultiStateByIndex(data, localeId, bufferPtr, width, 3);
        return h;
    }

    internal static short FormatState4(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = FormatMultiStateByIndex(data, localeId, bufferPtr, width, 4);
        return h;
    }

    internal static short FormatState5(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = FormatMultiStateByIndex(data, localeId, bufferPtr, width, 5);
        return h;
    }

    internal static short FormatState6(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = FormatMultiStateByIndex(data, localeId, bufferPtr, width, 6);
        return h;
    }

    internal static short FormatState7(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = FormatMultiStateByIndex(data, localeId, bufferPtr, width, 7);
        return h;
    }

    /// <summary>
    /// Picks a resource string from the flag word at offset 28 of the runtime record. Bits are
    /// tested in the order 512, 256, 64, so the first set bit wins. Example: flags 576 (512 + 64)
    /// select 1121; flags 64 alone select 1130; none of the three select 1123.
    /// </summary>
    internal static short FormatRuntimeState(void* pAlarmPtr, void* bufferPtr, short width)
    {
        sbyte* h;
        short s, t;
        sbyte* @as;
        var by = (ALMRUNTIME*)pAlarmPtr;
        @as = (sbyte*)bufferPtr;
        s = *(short*)((nint)by + 28);
        if ((s & 512) != 0)
        {
            h = strRscLoad(1121);
        }
        else if ((s & 256) != 0)
        {
            h = strRscLoad(1131);
        }
        else if ((s & 64) != 0)
        {
            h = strRscLoad(1130);
        }
        else
        {
            h = strRscLoad(1123);
        }
        StrLengthCopy(@as, h, width);
        // Returns width itself, not the copied length, unlike FormatTime and its siblings.
        t = width;
        return t;
    }

    /// <summary>
    /// Copies the Type text via CopyManagedString.
    /// </summary>
    internal static short FormatType(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = CopyManagedString(data.Type, (sbyte*)bufferPtr, width, localeId);
        return h;
    }

    /// <summary>
    /// Applies the flag test of FormatRuntimeState to the event record rather than to the runtime.
    /// The event address is read as a 32-bit value at offset 31, unless the type word at offset 20
    /// is 7. The event's flag word is at offset 36. With no event, EmptyFieldText is copied.
    /// </summary>
    internal static short FormatEventState(void* pAlarmPtr, void* bufferPtr, short width)
    {
        sbyte* h;
        short s;
        _EVENT* t;
        var @do = (ALMRUNTIME*)pAlarmPtr;
        short by;
        var id = (sbyte*)bufferPtr;
        int hr;
        if (*(short*)((nint)@do + 20) == 7)
        {
            hr = 0;
        }
        else
        {
            hr = *(int*)((nint)@do + 31);
        }
        t = (_EVENT*)hr;
        if (t != null)
        {
            s = *(short*)((nint)t + 36);
            if ((s & 512) != 0)
            {
                h = strRscLoad(1121);
            }
            else if ((s & 256) != 0)
            {
                h = strRscLoad(1131);
            }
            else if ((s & 64) != 0)
            {
                h = strRscLoad(1130);
            }
            else
            {
                h = strRscLoad(1123);
            }
        }
        else
        {
            h = EmptyFieldText;
        }
        // The copy is limited by width, and width is what gets returned.
        StrLengthCopy(id, h, width);
        by = width;
        return by;
    }

    /// <summary>
    /// Copies the SumType text via CopyManagedString.
    /// </summary>
    internal static short FormatSumType(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = CopyManagedString(data.SumType, (sbyte*)bufferPtr, width, localeId);
        return h;
    }

    /// <summary>
    /// The buffer is cleared to an empty string first, so non-analog data yields "" with length 0.
    /// Analog data is passed to FormatAnalog with its format code, the buffer, width and Value.
    /// </summary>
    internal static short FormatAnalogValue(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        JaldeMex.Alarm.Client.Adaptor.AnalogAlarmData h = null;
        short s;
        var t = (sbyte*)bufferPtr;
        s = 0;
        *t = 0;
        h = data as JaldeMex.Alarm.Client.Adaptor.AnalogAlarmData;
        if (h != null)
        {
            s = FormatAnalog((int)h.Format, t, width, h.Value);
        }
        var @do = s;
        return @do;
    }

    /// <summary>
    /// Same as FormatAnalogValue, but it formats SetPoint instead of Value.
    /// </summary>
    internal static short FormatAnalogSetPoint(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        JaldeMex.Alarm.Client.Adaptor.AnalogAlarmData h = null;
        short s;
        var t = (sbyte*)bufferPtr;
        s = 0;
        *t = 0;
        h = data as JaldeMex.Alarm.Client.Adaptor.AnalogAlarmData;
        if (h != null)
        {
            s = FormatAnalog((int)h.Format, t, width, h.SetPoint);
        }
        var @do = s;
        return @do;
    }

    /// <summary>
    /// The time at offset 12 is tested as unsigned, so any non-zero value, negative ones included,
    /// is formatted with mode 1; zero gives EmptyFieldText. Returns width.
    /// </summary>
    internal static short FormatRuntimeTime(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = (ALMRUNTIME*)pAlarmPtr;
        short s;
        sbyte* t;
        sbyte* @as = (sbyte*)bufferPtr;
        sbyte* by;
        if ((uint)(*(int*)((nint)h + 12)) > 0)
        {
            by = UsrTimeToStr(*(int*)((nint)h + 12), 1);
        }
        else
        {
            by = EmptyFieldText;
        }
        t = by;
        StrLengthCopy(@as, t, width);
        s = width;
        return s;
    }

    /// <summary>
    /// Only a positive Time is formatted, with mode 1. Zero or less gives EmptyTimeText, not
    /// EmptyFieldText. The return value is the real strlen of the buffer after the width-limited
    /// copy, not width.
    /// </summary>
    internal static short FormatTime(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = (sbyte*)bufferPtr;
        sbyte* @as;
        if (data.Time > 0)
        {
            @as = UsrTimeToStr((int)data.Time, 1);
        }
        else
        {
            @as = EmptyTimeText;
        }
        short s;
        var t = @as;
        StrLengthCopy(h, t, width);
        s = (short)strlen(h);
        return s;
    }

    /// <summary>
    /// Same as FormatTime but uses RecTime.
    /// </summary>
    internal static short FormatRecTime(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = (sbyte*)bufferPtr;
        sbyte* @as;
        if (data.RecTime > 0)
        {
            @as = UsrTimeToStr((int)data.RecTime, 1);
        }
        else
        {
            @as = EmptyTimeText;
        }
        short s;
        var t = @as;
        StrLengthCopy(h, t, width);
        s = (short)strlen(h);
        return s;
    }

    /// <summary>
    /// Date twin of FormatRuntimeTime. It uses the nDefaultAlarmDate mode instead of 1 and also
    /// returns width.
    /// </summary>
    internal static short FormatRuntimeDate(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = (ALMRUNTIME*)pAlarmPtr;
        short s;
        sbyte* t;
        sbyte* @as = (sbyte*)bufferPtr;
        sbyte* by;
        if ((uint)(*(int*)((nint)h + 12)) > 0)
        {
            by = UsrTimeToStr(*(int*)((nint)h + 12), nDefaultAlarmDate);
        }
        else
        {
            by = EmptyFieldText;
        }
        t = by;
        StrLengthCopy(@as, t, width);
        s = width;
        return s;
    }

    /// <summary>
    /// Date twin of FormatTime, formatting Time with nDefaultAlarmDate and returning the strlen.
    /// </summary>
    internal static short FormatTimeDate(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = (sbyte*)bufferPtr;
        sbyte* @as;
        if (data.Time > 0)
        {
            @as = UsrTimeToStr((int)data.Time, nDefaultAlarmDate);
        }
        else
        {
            @as = EmptyTimeText;
        }
        short s;
        var t = @as;
        StrLengthCopy(h, t, width);
        s = (short)strlen(h);
        return s;
    }

    /// <summary>
    /// Date twin of FormatRecTime.
    /// </summary>
    internal static short FormatRecTimeDate(JaldeMex.Alarm.Client.Adaptor.AlarmData data, int localeId, void* bufferPtr, short width)
    {
        var h = (sbyte*)bufferPtr;
        sbyte* @as;
        if (data.RecTime > 0)
        {
            @as = UsrTimeToStr((int)data.RecTime, nDefaultAlarmDate);
        }
        else
        {
            @as = EmptyTimeText;
        }
        short s;
        var t = @as;
        StrLengthCopy(h, t, width);
        s = (short)strlen(h);
        return s;
    }

    /// <summary>
    /// Formats the event's on-time at offset 40 with mode 1. A missing event (type 7 or a null
    /// address) or a zero time gives EmptyFieldText. Returns width.
    /// </summary>
    internal static short FormatEventOnTime(void* pAlarmPtr, void* bufferPtr, short width)
    {
        _EVENT* h;
        sbyte* s;
        var t = (ALMRUNTIME*)pAlarmPtr;
        short @as;
        sbyte* by;
        var @do = (sbyte*)bufferPtr;
        int hr;
        if (*(short*)((nint)t + 20) == 7)
        {
            hr = 0;
        }
        else
        {
            hr = *(int*)((nint)t + 31);
        }
        h = (_EVENT*)hr;
        if (h != null && (uint)(*(int*)((nint)h + 40)) > 0)
        {
            s = UsrTimeToStr(*(int*)((nint)h + 40), 1);
        }
        else
        {
            s = EmptyFieldText;
        }
        by = s;
        StrLengthCopy(@do, by, width);
        @as = width;
        return @as;
    }

    /// <summary>
    /// Off-time twin of FormatEventOnTime, reading offset 48; any non-zero value is formatted.
    /// </summary>
    internal static short FormatEventOffTime(void* pAlarmPtr, void* bufferPtr, short width)
    {
        _EVENT* h;
        sbyte* s;
        var t = (ALMRUNTIME*)pAlarmPtr;
        short @as;
        sbyte* by;
        var @do = (sbyte*)bufferPtr;
        int hr;
        if (*(short*)((nint)t + 20) == 7)
        {
            hr = 0;
        }
        else
        {
            hr = *(int*)((nint)t + 31);
        }
        h = (_EVENT*)hr;
        if (h != null && *(int*)((nint)h + 48) != 0)
        {
            s = UsrTimeToStr(*(int*)((nint)h + 48), 1);
        }
        else
        {
            s = EmptyFieldText;
        }
        by = s;
        StrLengthCopy(@do, by, width);
        @as = width;
        return @as;
    }

    /// <summary>
    /// Duration of the event in mode 5. A closed event, with a non-zero off-time at offset 48,
    /// gives off-time minus on-time: on 100 and off 160 give 60. An open event measures from the
    /// on-time to KerTimeCount() only while AlarmDeltaTimeUpdate is non-zero; otherwise it is 0. A
    /// result of zero or less, or no event, gives EmptyFieldText.
    /// </summary>
    internal static short FormatEventDuration(void* pAlarmPtr, void* bufferPtr, short width)
    {
        int h;
        _EVENT* s;
        var t = (ALMRUNTIME*)pAlarmPtr;
        short @as;
        sbyte* by;
        var @do = (sbyte*)bufferPtr;
        int hr;
        if (*(short*)((nint)t + 20) == 7)
        {
            hr = 0;
        }
        else
        {
            hr = *(int*)((nint)t + 31);
        }
        s = (_EVENT*)hr;
        if (s != null)
        {
            if (*(int*)((nint)s + 48) == 0)
            {
                if (AlarmDeltaTimeUpdate != 0)
                {
                    h = KerTimeCount() - *(int*)((nint)s + 40);
                }
                else
                {
                    h = 0;
                }
            }
            else
            {
                h = *(int*)((nint)s + 48) - *(int*)((nint)s + 40);
            }
        }
        else
        {
            h = 0;
        }
        sbyte* id;
        if (h > 0)
        {
            id = UsrTimeToStr(h, 5);
        }
        else
        {
            id = EmptyFieldText;
        }
        by = id;
        StrLengthCopy(@do, by, width);
        @as = width;
        return @as;
    }

    /// <summary>
    /// Acknowledge-time twin of FormatEventOnTime, reading offset 56.
    /// </summary>
    internal static short FormatEventAckTime(void* pAlarmPtr, void* bufferPtr, short width)
    {
        _EVENT* h;
        sbyte* s;
        var t = (ALMRUNTIME*)pAlarmPtr;
        short @as;
        sbyte* by;
        var @do = (sbyte*)bufferPtr;
        int hr;
        if (*(short*)((nint)t + 20) == 7)
        {
            hr = 0;
        }
        else
        {
            hr = *(int*)((nint)t + 31);
        }
        h = (_EVENT*)hr;
        if (h != null && *(int*)((nint)h + 56) != 0)
        {
            s = UsrTimeToStr(*(int*)((nint)h + 56), 1);
        }
        else
        {
            s = EmptyFieldText;
        }
        by = s;
        StrLengthCopy(@do, by, width);
        @as = width;
        return @as;
    }

    /// <summary>
    /// Date form of the on-time at offset 40, using nDefaultAlarmDate.
    /// </summary>
    internal static short FormatEventOnDate(void* pAlarmPtr, void* bufferPtr, short width)
    {
        _EVENT* h;
        sbyte* s;
        var t = (ALMRUNTIME*)pAlarmPtr;
        short @as;
        sbyte* by;
        var @do = (sbyte*)bufferPtr;
        int hr;
        if (*(short*)((nint)t + 20) == 7)
        {
            hr = 0;
        }
        else
        {
            hr = *(int*)((nint)t + 31);
        }
        h = (_EVENT*)hr;
        if (h != null && (uint)(*(int*)((nint)h + 40)) > 0)
        {
            s = UsrTimeToStr(*(int*)((nint)h + 40), nDefaultAlarmDate);
        }
        else
        {
            s = EmptyFieldText;
        }
        by = s;
        StrLengthCopy(@do, by, width);
        @as = width;
        return @as;
    }

    /// <summary>
    /// Date form of the off-time at offset 48.
    /// </summary>
    internal static short FormatEventOffDate(void* pAlarmPtr, void* bufferPtr, short width)
    {
        _EVENT* h;
        sbyte* s;
        var t = (ALMRUNTIME*)pAlarmPtr;
        short @as;
        sbyte* by;
        var @do = (sbyte*)bufferPtr;
        int hr;
        if (*(short*)((nint)t + 20) == 7)
        {
            hr = 0;
        }
        else
        {
            hr = *(int*)((nint)t + 31);
        }
        h = (_EVENT*)hr;
        if (h != null && (uint)(*(int*)((nint)h + 48)) > 0)
        {
            s = UsrTimeToStr(*(int*)((nint)h + 48), nDefaultAlarmDate);
        }
        else
        {
            s = EmptyFieldText;
        }
        by = s;
        StrLengthCopy(@do, by, width);
        @as = width;
        return @as;
    }

    /// <summary>
    /// Date form of the acknowledge time at offset 56.
    /// </summary>
    internal static short FormatEventAckDate(void* pAlarmPtr, void* bufferPtr, short width)
    {
        _EVENT* h;
        sbyte* s;
        var t = (ALMRUNTIME*)pAlarmPtr;
        short @as;
        sbyte* by;
        var @do = (sbyte*)bufferPtr;
        int hr;
        if (*(short*)((nint)t + 20) == 7)
        {
            hr = 0;
        }
        else
        {
            hr = *(int*)((nint)t + 31);
        }
        h = (_EVENT*)hr;
        if (h != null && (uint)(*(int*)((nint)h + 56)) > 0)
        {
            s = UsrTimeToStr(*(int*)((nint)h + 56), nDefaultAlarmDate);
        }
        else
        {
            s = EmptyFieldText;
        }
        by = s;
        StrLengthCopy(@do, by, width);
        @as = width;
        return @as;
    }

    /// <summary>
    /// Starts from resource string 1118. Only when the runtime type at offset 20 is 3 is the
    /// database record address read at offset 35. For a state from 0 to 7, it takes the 9-byte
    /// entry at 710 + state × 9 and passes it through LangDBLocalText. Example: state 2 uses offset
    /// 728. Returns StrLengthCopy's result, not width.
    /// </summary>
    internal static short FormatDbState(void* pAlarmPtr, void* bufferPtr, short width, short state)
    {
        ARGDIGRDB* h;
        sbyte* s;
        var t = (ALMRUNTIME*)pAlarmPtr;
        short @as;
        var by = (sbyte*)bufferPtr;
        s = strRscLoad(1118);
        h = null;
        if (*(short*)((nint)t + 20) == 3)
        {
            h = (ARGDIGRDB*)(*(int*)((nint)t + 35));
            // Any state outside 0–7 keeps the 1118 fallback, even for a type 3 record.
            if (state >= 0 && state <= 7)
            {
                s = LangDBLocalText((sbyte*)((nint)h + 710 + state * 9));
            }
        }
        @as = StrLengthCopy(by, s, width);
        return @as;
    }

    /// <summary>
    /// FormatDbState0 through FormatDbState7 fix one state index each, so each can serve as an
    /// index-free callback.
    /// </summary>
    internal static short FormatDbState0(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = FormatDbState(pAlarmPtr, bufferPtr, width, 0);
        return h;
    }

    internal static short FormatDbState1(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = FormatDbState(pAlarmPtr, bufferPtr, width, 1);
        return h;
    }

    internal static short FormatDbState2(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = FormatDbState(pAlarmPtr, bufferPtr, width, 2);
        return h;
    }

    internal static short FormatDbState3(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = FormatDbState(pAlarmPtr, bufferPtr, width, 3);
        return h;
    }

    internal static short FormatDbState4(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = FormatDbState(pAlarmPtr, bufferPtr, width, 4);
        return h;
    }

    internal static short FormatDbState5(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = FormatDbState(pAlarmPtr, bufferPtr, width, 5);
        return h;
    }

    internal static short FormatDbState6(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = FormatDbState(pAlarmPtr, bufferPtr, width, 6);
        return h;
    }

    internal static short FormatDbState7(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = FormatDbState(pAlarmPtr, bufferPtr, width, 7);
        return h;
    }

    internal static short FormatDbCurrentState(void* pAlarmPtr, void* bufferPtr, short width)
    {
        _EVENT* h;
        var s = (ALMRUNTIME*)pAlarmPtr;
        short t, @as;
        var by = (sbyte*)bufferPtr;
        // Type 7 has no event pointer and is treated as a null event. A null event uses the runtime state at
        // offset 26, and the low 6 bits are kept. Values above 7 fall back to 1118 in
        // FormatDbState.
        h = (_EVENT*)(*(short*)((nint)s + 20) == 7 ? 0 : *(int*)((nint)s + 31));
        int @do;
        if (h == null)
        {
            @do = *(short*)((nint)s + 26) & 63;
        }
        else
        {
            // With an event, the state comes from the event's word at offset 36, the same word
            // FormatEventState tests for flag bits.
            @do = *(short*)((nint)h + 36) & 63;
        }
        @as = (short)@do;
        // The original pointer is passed on, so FormatDbState checks the type again. A runtime
        // that is not type 3 gets the fallback, whatever state was computed here.
        t = FormatDbState(pAlarmPtr, bufferPtr, width, @as);
        return t;
    }

    /// <summary>
    /// Like FormatDbState, but the 9-byte entry is copied as stored, with no LangDBLocalText step.
    /// The state comes from offset 100 of the runtime when there is no event, or from offset 38 of
    /// the event, masked to its low 6 bits.
    /// </summary>
    internal static short FormatDbStateText(void* pAlarmPtr, void* bufferPtr, short width)
    {
        var h = (ALMRUNTIME*)pAlarmPtr;
        short s;
        _EVENT* t;
        sbyte* @do;
        short by;
        var id = (sbyte*)bufferPtr;
        ARGDIGRDB* @as;
        ARGDIGRUNTIME* hr;
        @do = strRscLoad(1118);
        if (*(short*)((nint)h + 20) == 3)
        {
            // The same record is viewed as ARGDIGRUNTIME to reach the state word at offset 100.
            hr = (ARGDIGRUNTIME*)h;
            @as = (ARGDIGRDB*)(*(int*)((nint)h + 35));
            // This read has no type-7 check, but only type 3 records reach this branch.
            t = (_EVENT*)(*(int*)((nint)h + 31));
            int @if;
            if (t == null)
            {
                @if = *(short*)((nint)hr + 100) & 63;
            }
            else
            {
                @if = *(short*)((nint)t + 38) & 63;
            }
            s = (short)@if;
            if (s >= 0 && s <= 7)
            {
                // Entry address is 710 + s × 9; state 7 uses offset 773. States 8–63 keep the 1118
                // fallback.
                @do = (sbyte*)((nint)@as + 710 + s * 9);
            }
        }
        by = StrLengthCopy(id, @do, width);
        return by;
    }
}
