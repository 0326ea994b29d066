/*
 * Drives an alarm browse whose state sits in a native record reached only through byte offsets:
 * current row index, view and filter handles, a stored error, an event-handler id, two record
 * lists, a buffer, a browse mode, a valid flag, the loaded row count and field flags. Moves go
 * through SetCurrentIndex within the loaded page. When a move runs off the page, the request is
 * registered with BrowseDataReadyEventHandler, a page is asked of the adaptor and 407 is returned;
 * the reply later reaches ProcessEvent, which reloads the count, repositions and notifies. The
 * rest are pointer helpers for native linked lists and vectors of 28-byte records.
 */
using System.Runtime.InteropServices;
using JaldeMex.Alarm.Client.Adaptor;

internal partial class Module1
{
    /// <summary>
    /// Byte stride of one record in a record vector; every size, capacity, index, distance and
    /// rotate step below multiplies or divides by it, and std.BrowseRecordBlock is declared with
    /// the same size.
    /// </summary>
    private const int RecordSize = 28;

    /// <summary>
    /// Byte offsets into the browse record. Reads use an int at the current index, saved index,
    /// event-handler id, buffer, browse mode and row count, a short at the view, filter and error
    /// fields, and one byte at the valid and field-flag fields. The two lists start at 26 and 38,
    /// twelve bytes apart.
    /// </summary>
    private const int CurrentIndexOffset = 4;
    private const int ViewHandleOffset = 8;
    private const int FilterHandleOffset = 10;
    private const int SavedIndexOffset = 12;
    private const int ErrorOffset = 16;
    private const int EventHandlerOffset = 22;
    private const int PrimaryListOffset = 26;
    private const int SecondaryListOffset = 38;
    private const int BufferOffset = 50;
    private const int BrowseModeOffset = 54;
    private const int ValidOffset = 58;
    private const int RecordCountOffset = 59;
    private const int FieldFlagsOffset = 63;

    // Moves to the previous row, requesting the previous page when the current page is exhausted
    internal static unsafe short MovePreviousPage(AlarmBrowseWrapper* h, int cookie)
    {
        byte* p = (byte*)h;
        // Asked once up front, because the answer decides both the wrap-around below and whether a
        // failed step may fetch the previous page.
        bool isFirstPage = LegacyAdaptor.Instance.IsFirstPage(*(short*)(p + ViewHandleOffset));
        // Standing before the first row on the first page in browse mode 3 wraps round to the last
        // row of the last page instead of failing; index -1 is where SetCurrentIndex leaves it
        // after a step below 0.
        if (*(int*)(p + CurrentIndexOffset) < 0 && isFirstPage && *(int*)(p + BrowseModeOffset) == 3)
        {
            return MoveToLastPage(h, cookie);
        }

        // From index 0 this asks for -1, which SetCurrentIndex answers with 412 and an index of
        // -1; a stored error is returned unchanged and skips the page request below.
        short status = SetCurrentIndex(h, *(int*)(p + CurrentIndexOffset) - 1);
        if (status == 412 && !isFirstPage)
        {
            // The request is registered before the page call so that the reply is matched to event
            // type 9 and this cookie; ProcessEvent for type 9 then puts the index on the last row
            // of the newly loaded page.
            BrowseDataReadyEventHandler.SetRequestInformation(*(int*)(p + EventHandlerOffset), 9, cookie, (short)412);
            status = LegacyAdaptor.Instance.PagePrevious(*(short*)(p + ViewHandleOffset));
            if (status == 0)
            {
                // A started page request reports 407 to the caller, since the row only arrives
                // with the event; a non-zero status from the page call is returned as it is.
                status = 407;
            }
        }
        return status;
    }

    // Moves to the last row, requesting the last page when it is not loaded yet
    internal static unsafe short MoveToLastPage(AlarmBrowseWrapper* h, int cookie)
    {
        byte* p = (byte*)h;
        short status;
        bool isLastPage = LegacyAdaptor.Instance.IsLastPage(*(short*)(p + ViewHandleOffset));
        if (isLastPage)
        {
            // With the last page already loaded the move is done at once and event type 16 is
            // raised here, not from a reply; with no rows the index becomes -1 and the status 412.
            status = SetCurrentIndex(h, GetRecordCount(h) - 1);
            NotifyBrowseEvent(h, 16, status, cookie, false);
        }
        else
        {
            status = SetCurrentIndex(h, GetRecordCount(h) - 1);
            // 0 or 412 here means the current page is not the last one (or holds no rows), so the
            // last page must be requested and the result arrives later as event type 16.
            if (status == 412 || status == 0)
            {
                BrowseDataReadyEventHandler.SetRequestInformation(*(int*)(p + EventHandlerOffset), 16, cookie, (short)412);
                status = LegacyAdaptor.Instance.PageLast(*(short*)(p + ViewHandleOffset));
                // As in MovePreviousPage, a started request turns into 407, and ProcessEvent for
                // type 16 moves to the last row once the page arrives.
                if (status == 0)
                {
                    status = 407;
                }
            }
            else
            {
                // The move failed with a stored or server error, so it is reported at once as
                // type 9.
                NotifyBrowseEvent(h, 9, status, cookie, false);
            }
        }
        return status;
    }

    /// <summary>
    /// True only on the last page with the index at or past the row count, which is where
    /// SetCurrentIndex parks it after a step past the last row; no position on an earlier page
    /// counts as the end.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsAtEnd(AlarmBrowseWrapper* h)
    {
        byte* p = (byte*)h;
        return LegacyAdaptor.Instance.IsLastPage(*(short*)(p + ViewHandleOffset))
            && *(int*)(p + CurrentIndexOffset) >= GetRecordCount(h);
    }

    /// <summary>
    /// Reads the flag SetCurrentIndex writes after every attempt, 1 only when that move succeeded;
    /// CloseBrowse sets it to 0. The row actions below return 428 while it is 0.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsValid(AlarmBrowseWrapper* h)
    {
        return *((byte*)h + ValidOffset) != 0;
    }

    /// <summary>
    /// Leaves the record in its closed state: no event handler, view and filter handles -1, both
    /// indexes -1, no buffer, both lists emptied. Only the view deletion decides the result, 410
    /// when it fails and 0 otherwise.
    /// </summary>
    internal static unsafe short CloseBrowse(AlarmBrowseWrapper* h)
    {
        byte* p = (byte*)h;
        short status = 0;
        // -1 marks that no handler is registered, so the release is skipped on a second close.
        if (*(int*)(p + EventHandlerOffset) != -1)
        {
            BrowseDataReadyEventHandler.ReleaseEventHandler(*(int*)(p + EventHandlerOffset));
            *(int*)(p + EventHandlerOffset) = -1;
        }
        if (!LegacyAdaptor.Instance.DeleteViewHnd(*(short*)(p + ViewHandleOffset)))
        {
            status = 410;
        }
        *(short*)(p + ErrorOffset) = 410;
        // With the error field now 410, every later SetCurrentIndex on this record returns 410 and
        // leaves the index alone until a type 1 event stores another error.
        LegacyAdaptor.Instance.DeleteFilterHnd(*(short*)(p + FilterHandleOffset));
        *(p + ValidOffset) = 0;
        *(short*)(p + ViewHandleOffset) = -1;
        *(short*)(p + FilterHandleOffset) = -1;
        *(int*)(p + CurrentIndexOffset) = -1;
        *(int*)(p + SavedIndexOffset) = -1;
        *(p + FieldFlagsOffset) = 0;
        // The buffer pointer is held as a 4-byte int with 0 meaning none; it is zeroed after
        // freeing, so a repeated close does not free it again.
        if (*(int*)(p + BufferOffset) != 0)
        {
            FreeBuffer((void*)*(int*)(p + BufferOffset));
            *(int*)(p + BufferOffset) = 0;
        }
        // Both lists keep their head node; only their entries are freed (see ClearList).
        ClearList((std.RecordList*)(p + PrimaryListOffset));
        ClearList((std.RecordList*)(p + SecondaryListOffset));
        return status;
    }

    /// <summary>
    /// Rows in the loaded page as last stored by ProcessEvent, not the view's total, which
    /// GetTotalRecords asks the adaptor for.
    /// </summary>
    internal static unsafe int GetRecordCount(AlarmBrowseWrapper* h)
    {
        return *(int*)((byte*)h + RecordCountOffset);
    }

    internal static unsafe int GetTotalRecords(AlarmBrowseWrapper* h)
    {
        return LegacyAdaptor.Instance.TotalNumberOfRecords(*(short*)((byte*)h + ViewHandleOffset));
    }

    /// <summary>
    /// A stored error wins: it is returned and the index stays as it was. Out-of-range requests
    /// clamp the index and return 412; with 5 rows, 7 leaves the index at 5 and -3 leaves it at -1.
    /// In range, the index is stored before MoveTo, so a 537 from MoveTo still leaves the new
    /// index. The valid flag ends up 1 only when the status is 0.
    /// </summary>
    internal static unsafe short SetCurrentIndex(AlarmBrowseWrapper* h, int index)
    {
        byte* p = (byte*)h;
        short status = 0;
        if (*(short*)(p + ErrorOffset) != 0)
        {
            status = *(short*)(p + ErrorOffset);
        }
        else
        {
            int count = GetRecordCount(h);
            if (index < 0)
            {
                *(int*)(p + CurrentIndexOffset) = -1;
                status = 412;
            }
            else if (index >= count)
            {
                *(int*)(p + CurrentIndexOffset) = count;
                status = 412;
            }
            else
            {
                *(int*)(p + CurrentIndexOffset) = index;
                if (!LegacyAdaptor.Instance.MoveTo(*(short*)(p + ViewHandleOffset), index))
                {
                    status = 537;
                }
            }
        }
        *(p + ValidOffset) = (byte)(status == 0 ? 1 : 0);
        return status;
    }

    /// <summary>
    /// The first output byte is cleared before the validity check, so a caller given 428 for an
    /// invalid position still holds an empty string. Otherwise the field is read from the view
    /// using the stored field flags, and 0 is returned.
    /// </summary>
    internal static unsafe short GetFieldData(AlarmBrowseWrapper* h, sbyte* pFieldName, sbyte* pFieldData, short nSizeFieldData)
    {
        byte* p = (byte*)h;
        *pFieldData = 0;
        if (!IsValid(h))
        {
            return 428;
        }
        AlarmViewGetField(pFieldName, *(short*)(p + ViewHandleOffset), pFieldData, *(p + FieldFlagsOffset));
        return 0;
    }

    /// <summary>
    /// Counts the entries of the first of the two lists only.
    /// </summary>
    internal static unsafe uint GetListCount(AlarmBrowseWrapper* h)
    {
        return GetCount((std.RecordList*)((byte*)h + PrimaryListOffset));
    }

    /// <summary>
    /// The count is zeroed first, so after an error the page reads as empty and no move is made.
    /// Only type 1 writes the stored error, and a type 1 with error 0 clears it, which lets
    /// SetCurrentIndex work again.
    /// </summary>
    internal static unsafe void ProcessEvent(AlarmBrowseWrapper* h, short type, short error, int cookie)
    {
        byte* p = (byte*)h;
        *(int*)(p + RecordCountOffset) = 0;
        if (type == 1)
        {
            *(short*)(p + ErrorOffset) = error;
        }
        if (error == 0)
        {
            *(int*)(p + RecordCountOffset) = LegacyAdaptor.Instance.GetNoRecords(*(short*)(p + ViewHandleOffset));
            if (GetRecordCount(h) > 0)
            {
                // Where the index lands depends on the request being answered. Types 2, 6
                // (DeleteAll) and 17 go to the first row; 5 (DeleteCurrent) re-applies the old
                // index, which ends at the count with 412 if the last row was deleted; 9 and 16 go
                // to the last row. Other types leave the index unchanged.
                switch (type)
                {
                    case 2:
                    case 6:
                    case 17:
                        SetCurrentIndex(h, 0);
                        break;
                    case 5:
                        SetCurrentIndex(h, *(int*)(p + CurrentIndexOffset));
                        break;
                    case 9:
                    case 16:
                        SetCurrentIndex(h, GetRecordCount(h) - 1);
                        break;
                }
            }
        }
        // The event carries the reply's error; the status of the move above is not kept.
        NotifyBrowseEvent(h, type, error, cookie, false);
    }

    /// <summary>
    /// Acts on the current row alone (start at the current index, count 1) and only while the
    /// position is valid: 428 without a valid row, 537 when the adaptor refuses. Enable and disable
    /// below follow the same pattern.
    /// </summary>
    internal static unsafe short AcknowledgeCurrent(AlarmBrowseWrapper* h)
    {
        if (!IsValid(h))
        {
            return 428;
        }
        byte* p = (byte*)h;
        if (LegacyAdaptor.Instance.AcknowledgeRows(*(short*)(p + ViewHandleOffset), *(int*)(p + CurrentIndexOffset), 1, (short)(-1)))
        {
            return 0;
        }
        return 537;
    }

    internal static unsafe short EnableCurrent(AlarmBrowseWrapper* h)
    {
        if (!IsValid(h))
        {
            return 428;
        }
        byte* p = (byte*)h;
        if (LegacyAdaptor.Instance.EnableRows(*(short*)(p + ViewHandleOffset), *(int*)(p + CurrentIndexOffset), 1, (short)(-1)))
        {
            return 0;
        }
        return 537;
    }

    internal static unsafe short DisableCurrent(AlarmBrowseWrapper* h)
    {
        if (!IsValid(h))
        {
            return 428;
        }
        byte* p = (byte*)h;
        if (LegacyAdaptor.Instance.DisableRows(*(short*)(p + ViewHandleOffset), *(int*)(p + CurrentIndexOffset), 1, (short)(-1)))
        {
            return 0;
        }
        return 537;
    }

    /// <summary>
    /// A delete changes the row set, so the reply is expected as event type 5 and registered before
    /// the call; success returns 407, and ProcessEvent re-applies the index when the reply comes.
    /// </summary>
    internal static unsafe short DeleteCurrent(AlarmBrowseWrapper* h, int cookie)
    {
        if (!IsValid(h))
        {
            return 428;
        }
        byte* p = (byte*)h;
        BrowseDataReadyEventHandler.SetRequestInformation(*(int*)(p + EventHandlerOffset), 5, cookie, (short)537);
        if (LegacyAdaptor.Instance.DeleteRows(*(short*)(p + ViewHandleOffset), *(int*)(p + CurrentIndexOffset), 1, (short)(-1)))
        {
            return 407;
        }
        return 537;
    }

    /// <summary>
    /// Needs loaded rows rather than a valid position and returns 536 when the page has none. It
    /// deletes from row 0 with a count of -1 and expects the reply as type 6, which moves to the
    /// first row.
    /// </summary>
    internal static unsafe short DeleteAll(AlarmBrowseWrapper* h, int cookie)
    {
        if (GetRecordCount(h) <= 0)
        {
            return 536;
        }
        byte* p = (byte*)h;
        BrowseDataReadyEventHandler.SetRequestInformation(*(int*)(p + EventHandlerOffset), 6, cookie, (short)537);
        if (LegacyAdaptor.Instance.DeleteRows(*(short*)(p + ViewHandleOffset), 0, -1, (short)(-1)))
        {
            return 407;
        }
        return 537;
    }

    /// <summary>
    /// The element count is the int at byte 4 of the list, after the head-node pointer at byte 0.
    /// </summary>
    internal static unsafe uint GetCount(std.RecordList* h)
    {
        return (uint)*(int*)((byte*)h + 4);
    }

    /// <summary>
    /// Empties the list but keeps its head node. The first entry is saved, the head is linked back
    /// to itself both ways and the count zeroed before anything is freed. The saved chain is then
    /// walked until it returns to the head, each next link read before its node is destroyed and
    /// freed. On an empty list the first entry is the head, so the loop does nothing.
    /// </summary>
    internal static unsafe void ClearList(std.RecordList* h)
    {
        std.RecordListValue._Node* head = *(std.RecordListValue._Node**)h;
        std.RecordListValue._Node* node = *NextNode(head);
        *NextNode(head) = head;
        *PrevNode(head) = head;
        *(int*)((byte*)h + 4) = 0;
        while (node != head)
        {
            std.RecordListValue._Node* next = *NextNode(node);
            DestroyNode((std.NodeAllocator*)((byte*)h + 8), node);
            DeallocateNode((std.NodeAllocator*)((byte*)h + 8), node, 1u);
            node = next;
        }
    }

    /// <summary>
    /// The vector holds first, last and end pointers at bytes 0, 4 and 8; size is (last - first) /
    /// 28, so an 84-byte span gives 3 records.
    /// </summary>
    internal static unsafe uint GetVectorSize(std.RecordVector* h)
    {
        byte* p = (byte*)h;
        return (uint)((*(int*)(p + 4) - *(int*)p) / RecordSize);
    }

    /// <summary>
    /// A position at or past the size goes to ThrowOutOfRange. Otherwise the address is first +
    /// position * 28, so position 2 is 56 bytes past the first record.
    /// </summary>
    internal static unsafe std.ByteBuffer* GetElementAt(std.RecordVector* h, uint position)
    {
        if (GetVectorSize(h) <= position)
        {
            ThrowOutOfRange(h);
        }
        return (std.ByteBuffer*)(*(byte**)h + (int)(position * RecordSize));
    }

    internal static unsafe std.ByteBuffer* CopyString(std.ByteBuffer* h, sbyte* text)
    {
        return CopyString(h, text, StringLength(text));
    }

    /// <summary>
    /// The end iterator sits on the head node, which holds no entry; one DecrementIterator step
    /// gives the last entry, since the head's previous link points to the last node.
    /// </summary>
    internal static unsafe std.RecordListIterator* GetEndIterator(std.RecordList* h, std.RecordListIterator* result)
    {
        InitializeIterator(result, *(std.RecordListValue._Node**)h, (std.RecordListContainer*)h);
        return result;
    }

    /// <summary>
    /// The head node stays allocated; FreeHeadNode releases it.
    /// </summary>
    internal static unsafe void ReleaseList(std.RecordList* h)
    {
        ClearList(h);
    }

    internal static unsafe void FreeHeadNode(std.RecordListContainer* h)
    {
        DeallocateNode((std.NodeAllocator*)((byte*)h + 8), *(std.RecordListValue._Node**)h, 1u);
    }

    /// <summary>
    /// Each node begins with its next link at byte 0 and its previous link at byte 4, and its value
    /// follows at byte 8 (see GetNodeValue).
    /// </summary>
    internal static unsafe std.RecordListValue._Node** NextNode(std.RecordListValue._Node* node)
    {
        return (std.RecordListValue._Node**)node;
    }

    internal static unsafe std.RecordListValue._Node** PrevNode(std.RecordListValue._Node* node)
    {
        return (std.RecordListValue._Node**)((byte*)node + 4);
    }

    internal static unsafe std.NativeMoveHelperC* InitializeAllocator(std.NativeMoveHelperC* h)
    {
        return h;
    }

    internal static unsafe std.NativeMoveHelperC* InitializeAllocator(std.NativeMoveHelperC* h, std.NativeMoveHelperC* other)
    {
        return h;
    }

    /// <summary>
    /// Frees the node's memory only; ClearList runs DestroyNode on it first.
    /// </summary>
    internal static unsafe void DeallocateNode(std.NodeAllocator* h, std.RecordListValue._Node* node, uint count)
    {
        delete((void*)node);
    }

    /// <summary>
    /// Destroys each record from first to last and then frees the whole block. The three pointers
    /// are zeroed in every case, so a second call finds a null first pointer and only zeroes again.
    /// </summary>
    internal static unsafe void FreeVector(std.RecordVector* h)
    {
        byte* p = (byte*)h;
        if (*(int*)p != 0)
        {
            std.ByteBuffer* first = *(std.ByteBuffer**)p;
            DestroyContainerBase((std._Container_base0*)h);
            DestroyRecords(h, first, *(std.ByteBuffer**)(p + 4));
            DeallocateRecords((std.NativeMoveHelperC*)(p + 12), first, (uint)((*(int*)(p + 8) - *(int*)p) / RecordSize));
        }
        *(int*)p = 0;
        *(int*)(p + 4) = 0;
        *(int*)(p + 8) = 0;
    }

    internal static unsafe void ReleaseVectorValue(std.RecordVectorValue* h)
    {
    }

    internal static unsafe std.ByteBuffer* GetIteratorValue(std.RecordListIterator* h)
    {
        return GetConstIteratorValue((std.RecordListConstIterator*)h);
    }

    internal static unsafe std.RecordListIterator* DecrementIterator(std.RecordListIterator* h)
    {
        DecrementConstIterator((std.RecordListConstIterator*)h);
        return h;
    }

    /// <summary>
    /// The node allocator sits at byte 8 and a second allocator at byte 9 of the list; both
    /// initializers return without writing.
    /// </summary>
    internal static unsafe std.RecordListValue* InitializeListValue(std.RecordListValue* h, std.NativeMoveHelperC* allocator)
    {
        InitializeNodeAllocator((std.NodeAllocator*)((byte*)h + 8), allocator);
        InitializeAllocator((std.NativeMoveHelperC*)((byte*)h + 9), allocator);
        return h;
    }

    internal static unsafe void DeallocateRecords(std.NativeMoveHelperC* h, std.ByteBuffer* records, uint count)
    {
        delete((void*)records);
    }

    internal static unsafe std.RecordListValue._Node* AllocateNodes(std.NodeAllocator* h, uint count)
    {
        return AllocateNodeStorage(count, null);
    }

    internal static unsafe void DestroyRecords(std.RecordVector* h, std.ByteBuffer* first, std.ByteBuffer* last)
    {
        DestroyRange(first, last, (std.NativeMoveHelperC*)((byte*)h + 12));
    }

    internal static unsafe std.RecordListIterator* InitializeIterator(std.RecordListIterator* h, std.RecordListValue._Node* node, std.RecordListContainer* list)
    {
        InitializeConstIterator((std.RecordListConstIterator*)h, node, list);
        return h;
    }

    internal static unsafe std.ByteBuffer* GetConstIteratorValue(std.RecordListConstIterator* h)
    {
        return GetNodeValue(*(std.RecordListValue._Node**)h);
    }

    internal static unsafe std.RecordListConstIterator* DecrementConstIterator(std.RecordListConstIterator* h)
    {
        *(std.RecordListValue._Node**)h = *PrevNode(*(std.RecordListValue._Node**)h);
        return h;
    }

    internal static unsafe std.RecordListValue._Node* GetIteratorNode(std.RecordListIteratorBase* h)
    {
        return *(std.RecordListValue._Node**)h;
    }

    /// <summary>
    /// True when pointer lies from the start of the buffer's data up to, but not including, start
    /// plus the size stored at byte 16; null is never inside.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsPointerInBlock(std.ByteBuffer* h, sbyte* pointer)
    {
        if (pointer == null || pointer < GetBufferData(h) || GetBufferData(h) + *(int*)((byte*)h + 16) <= pointer)
        {
            return false;
        }
        return true;
    }

    internal static unsafe uint GetMaxSize(std.RecordList* h)
    {
        return GetAllocatorMaxSize((std.NativeMoveHelperC*)((byte*)h + 9));
    }

    internal static unsafe std.ByteBuffer* GetNodeValue(std.RecordListValue._Node* node)
    {
        return (std.ByteBuffer*)((byte*)node + 8);
    }

    internal static unsafe std.RecordListConstIterator* InitializeConstIterator(std.RecordListConstIterator* h, std.RecordListValue._Node* node, std.RecordListContainer* list)
    {
        InitializeIteratorBase((std.RecordListIteratorBase*)h, node, list);
        return h;
    }

    /// <summary>
    /// Both the list maximum and the vector maximum come from this fixed limit, which falls back to
    /// 1 only if it were 0.
    /// </summary>
    internal static unsafe uint GetAllocatorMaxSize(std.NativeMoveHelperC* h)
    {
        uint maxSize = 153391689u;
        return 0u < maxSize ? maxSize : 1u;
    }

    internal static unsafe std.RecordListIteratorBase* InitializeIteratorBase(std.RecordListIteratorBase* h, std.RecordListValue._Node* node, std.RecordListContainer* list)
    {
        *(std.RecordListValue._Node**)h = node;
        DestroyIteratorBase((std._Iterator_base0*)h, (void*)list);
        return h;
    }

    /// <summary>
    /// The string pointers begin 332 bytes into the array structure.
    /// </summary>
    internal static unsafe sbyte** GetStringArray(NativeStringArray* array)
    {
        return (sbyte**)((byte*)array + 332);
    }

    internal static unsafe void DestroyNode(std.NodeAllocator* allocator, std.RecordListValue._Node* node)
    {
        DestroyNodeAt(allocator, node);
    }

    internal static unsafe std.ByteBuffer* ForwardRecord(std.ByteBuffer* value)
    {
        return value;
    }

    internal static unsafe void ConstructRecordCopy(std.NativeMoveHelperC* allocator, std.ByteBuffer* destination, std.ByteBuffer* source)
    {
        ConstructRecord(allocator, destination, ForwardRecordArgument(source));
    }

    internal static unsafe std.NodeAllocator* InitializeNodeAllocator(std.NodeAllocator* h, std.NativeMoveHelperC* other)
    {
        return h;
    }

    internal static unsafe void DestroyRange(std.ByteBuffer* first, std.ByteBuffer* last, std.NativeMoveHelperC* allocator)
    {
        std._Nonscalar_ptr_iterator_tag category = GetIteratorCategory(first, last);
        DestroyRange(first, last, allocator, category);
    }

    internal static unsafe void ConstructRecord(std.NativeMoveHelperC* h, std.ByteBuffer* target, std.ByteBuffer* value)
    {
        ConstructRecordAt(target, value);
    }

    internal static unsafe void DestroyNodeAt(std.NodeAllocator* h, std.RecordListValue._Node* node)
    {
        DestroyNode(node);
    }

    /// <summary>
    /// An empty vector has all three pointers zero, which GetVectorSize and GetCapacity read as 0.
    /// </summary>
    internal static unsafe std.RecordVectorValue* InitializeVectorValue(std.RecordVectorValue* h, std.NativeMoveHelperC* allocator)
    {
        byte* p = (byte*)h;
        InitializeAllocator((std.NativeMoveHelperC*)(p + 12), allocator);
        *(int*)p = 0;
        *(int*)(p + 4) = 0;
        *(int*)(p + 8) = 0;
        return h;
    }

    internal static unsafe std.ByteBuffer* ForwardRecordArgument(std.ByteBuffer* argument)
    {
        return argument;
    }

    internal static unsafe std._Nonscalar_ptr_iterator_tag GetIteratorCategory(std.ByteBuffer* first, std.ByteBuffer* last)
    {
        return default(std._Nonscalar_ptr_iterator_tag);
    }

    /// <summary>
    /// Walks from first to last in 28-byte steps, destroying each record; last itself is not
    /// touched, and first == last does nothing.
    /// </summary>
    internal static unsafe void DestroyRange(std.ByteBuffer* first, std.ByteBuffer* last, std.NativeMoveHelperC* allocator, std._Nonscalar_ptr_iterator_tag category)
    {
        for (; first != last; first = (std.ByteBuffer*)((byte*)first + RecordSize))
        {
            DestroyRecord(allocator, first);
        }
    }

    internal static unsafe void DestroyNode(std.RecordListValue._Node* node)
    {
        ReleaseNode(node, 0u);
    }

    /// <summary>
    /// The node's value is always destroyed, but the node itself is deleted only when bit 1 of
    /// flags is set; DestroyNode passes 0 and leaves the memory to DeallocateNode.
    /// </summary>
    internal static unsafe void* ReleaseNode(std.RecordListValue._Node* node, uint flags)
    {
        DestroyNodeContents(node);
        if ((flags & 1u) != 0u)
        {
            delete((void*)node);
        }
        return (void*)node;
    }

    internal static unsafe void DestroyNodeContents(std.RecordListValue._Node* node)
    {
        DestroyByteBuffer((std.ByteBuffer*)((byte*)node + 8));
    }

    internal static unsafe std.RecordVectorIterator* GetBeginIterator(std.RecordVector* h, std.RecordVectorIterator* result)
    {
        InitializeVectorIterator(result, *(std.ByteBuffer**)h, (std._Container_base0*)h);
        return result;
    }

    internal static unsafe std.RecordVectorIterator* InitializeVectorIterator(std.RecordVectorIterator* h, std.ByteBuffer* position, std._Container_base0* vector)
    {
        InitializeVectorConstIterator((std.RecordVectorConstIterator*)h, position, vector);
        return h;
    }

    internal static unsafe std.RecordVectorConstIterator* InitializeVectorConstIterator(std.RecordVectorConstIterator* h, std.ByteBuffer* position, std._Container_base0* vector)
    {
        *(std.ByteBuffer**)h = position;
        DestroyIteratorBase((std._Iterator_base0*)h, (void*)vector);
        return h;
    }

    internal static unsafe void DestroyRecord(std.NativeMoveHelperC* allocator, std.ByteBuffer* record)
    {
        DestroyRecordAt(allocator, record);
    }

    internal static unsafe void DestroyRecordAt(std.NativeMoveHelperC* h, std.ByteBuffer* record)
    {
        DestroyRecord(record);
    }

    internal static unsafe void DestroyRecord(std.ByteBuffer* record)
    {
        ReleaseRecord(record, 0u);
    }

    /// <summary>
    /// Same pattern for a record: its buffer is destroyed, and its memory is deleted only when bit
    /// 1 is set. DestroyRecord passes 0, because vector records share one block that FreeVector
    /// releases as a whole.
    /// </summary>
    internal static unsafe void* ReleaseRecord(std.ByteBuffer* h, uint flags)
    {
        DestroyByteBuffer(h);
        if ((flags & 1u) != 0u)
        {
            delete((void*)h);
        }
        return (void*)h;
    }

    internal static unsafe std.ByteBuffer* AllocateRecords(std.NativeMoveHelperC* h, uint count)
    {
        return AllocateRecordStorage(count, null);
    }

    /// <summary>
    /// Uses the end pointer at byte 8, where size uses the last pointer at byte 4.
    /// </summary>
    internal static unsafe uint GetCapacity(std.RecordVector* h)
    {
        byte* p = (byte*)h;
        return (uint)((*(int*)(p + 8) - *(int*)p) / RecordSize);
    }

    internal static unsafe uint GetMaxCapacity(std.RecordVector* h)
    {
        return GetAllocatorMaxSize((std.NativeMoveHelperC*)((byte*)h + 12));
    }

    /// <summary>
    /// Proposes half again the current capacity, falling to 0 when that would pass the maximum, and
    /// never less than count. Capacity 10 with count 11 gives 15, capacity 10 with count 20 gives
    /// 20, and capacity 0 gives count.
    /// </summary>
    internal static unsafe uint GrowCapacity(std.RecordVector* h, uint count)
    {
        uint capacity = GetCapacity(h);
        uint newCapacity = GetMaxCapacity(h) - capacity / 2u < capacity ? 0u : capacity + capacity / 2u;
        if (newCapacity < count)
        {
            newCapacity = count;
        }
        return newCapacity;
    }

    internal static unsafe void OrphanRange(std.RecordVector* h, std.ByteBuffer* first, std.ByteBuffer* last)
    {
    }

    /// <summary>
    /// The vector's allocator sits at byte 12, after the first, last and end pointers.
    /// </summary>
    internal static unsafe std.ByteBuffer* MoveRecords(std.RecordVector* h, std.ByteBuffer* first, std.ByteBuffer* last, std.ByteBuffer* destination)
    {
        return MoveRecords(first, last, destination, (std.NativeMoveHelperC*)((byte*)h + 12));
    }

    internal static unsafe std.ByteBuffer* CopyStrings(std.RecordVector* h, sbyte** first, sbyte** last, std.ByteBuffer* destination)
    {
        return CopyStrings(first, last, destination, (std.NativeMoveHelperC*)((byte*)h + 12));
    }

    /// <summary>
    /// Adds the number of 4-byte string pointers between first and last; a 12-byte gap adds 3.
    /// </summary>
    internal static unsafe void AddDistance(sbyte** first, sbyte** last, uint* offset, std.random_access_iterator_tag category)
    {
        *offset = (uint)((int)*offset + (int)(((byte*)last - (byte*)first) >> 2));
    }

    internal static unsafe std.ByteBuffer* MoveRecords(std.ByteBuffer* first, std.ByteBuffer* last, std.ByteBuffer* destination, std.NativeMoveHelperC* allocator)
    {
        std._Nonscalar_ptr_iterator_tag category = GetIteratorCategory(first, destination);
        return UninitializedMove(first, last, destination, allocator, GetValueTypeTag(first), category);
    }

    internal static unsafe std.ByteBuffer* CopyStrings(sbyte** first, sbyte** last, std.ByteBuffer* destination, std.NativeMoveHelperC* allocator)
    {
        std._Nonscalar_ptr_iterator_tag category = GetIteratorCategory(first, destination);
        return UninitializedCopy(first, last, destination, allocator, category);
    }

    internal static unsafe std.ByteBuffer* ForwardSource(std.ByteBuffer* source)
    {
        return source;
    }

    internal static unsafe void Rotate(std.ByteBuffer* first, std.ByteBuffer* mid, std.ByteBuffer* last, std.random_access_iterator_tag category)
    {
        Rotate(first, mid, last, GetDifferenceTypeTag(first), GetValueTypeTag(first));
    }

    /// <summary>
    /// The null return only selects an overload; Rotate never reads the tag values.
    /// </summary>
    internal static unsafe std.ByteBuffer* GetValueTypeTag(std.ByteBuffer* h)
    {
        return null;
    }

    internal static unsafe std._Nonscalar_ptr_iterator_tag GetIteratorCategory(sbyte** first, std.ByteBuffer* destination)
    {
        return default(std._Nonscalar_ptr_iterator_tag);
    }

    internal static unsafe int* GetDifferenceTypeTag(std.ByteBuffer* h)
    {
        return null;
    }

    /// <summary>
    /// Rotates records [first, last) so that the one at mid comes first, by swapping along cycles.
    /// shift is the distance to mid in records, and the Euclid loop leaves in cycles the greatest
    /// common divisor of length and shift, the number of independent cycles. With 6 records and mid
    /// at 2, cycles start at records 2 and 1, and a b c d e f becomes c d e f a b. With shift 0, or
    /// mid at last, the divisor equals the length and nothing moves.
    /// </summary>
    internal static unsafe void Rotate(std.ByteBuffer* first, std.ByteBuffer* mid, std.ByteBuffer* last, int* differenceTag, std.ByteBuffer* valueTag)
    {
        byte* start = (byte*)first;
        byte* end = (byte*)last;
        int shift = (int)(((byte*)mid - start) / RecordSize);
        int cycles = (int)((end - start) / RecordSize);
        int divisor = shift;
        while (divisor != 0)
        {
            int remainder = cycles % divisor;
            cycles = divisor;
            divisor = remainder;
        }

        if (cycles < (end - start) / RecordSize)
        {
            for (; 0 < cycles; cycles--)
            {
                byte* cycleStart = start + cycles * RecordSize;
                byte* hole = cycleStart;
                // A step of shift records wraps to the start exactly when it would reach last.
                byte* next = hole + shift * RecordSize == end ? start : hole + shift * RecordSize;
                while (true)
                {
                    SwapRecords((std.ByteBuffer*)hole, (std.ByteBuffer*)next);
                    hole = next;
                    // Otherwise the step wraps: it lands shift, minus the records left before
                    // last, records from the start.
                    if (shift < (end - next) / RecordSize)
                    {
                        next = next + shift * RecordSize;
                    }
                    else
                    {
                        next = start + (shift - (end - next) / RecordSize) * RecordSize;
                    }
                    // A cycle is done when the steps come back to where it began.
                    if (next == cycleStart)
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds the number of whole records between the two positions; an 84-byte gap adds 3.
    /// </summary>
    internal static unsafe void AddRecordDistance(std.ByteBuffer* first, std.ByteBuffer* last, int* offset, std.random_access_iterator_tag category)
    {
        *offset = (int)(*offset + ((byte*)last - (byte*)first) / RecordSize);
    }

    /// <summary>
    /// Moves by whole records; an offset of -2 goes back 56 bytes.
    /// </summary>
    internal static unsafe void AdvanceRecord(std.ByteBuffer** position, int offset, std.random_access_iterator_tag category)
    {
        *position = (std.ByteBuffer*)((byte*)*position + offset * RecordSize);
    }

    internal static unsafe void ConstructMovedRecord(std.NativeMoveHelperC* allocator, std.ByteBuffer* destination, std.ByteBuffer* source)
    {
        ConstructRecordFrom(allocator, destination, ForwardNarrow(source));
    }

    internal static unsafe void ConstructRecordFromString(std.NativeMoveHelperC* allocator, std.ByteBuffer* destination, sbyte** source)
    {
        ConstructStringRecord(allocator, destination, ForwardString(source));
    }

    internal static unsafe void SwapRecords(std.ByteBuffer* left, std.ByteBuffer* right)
    {
        SwapRecordValues(left, right);
    }

    internal static unsafe sbyte** ForwardString(sbyte** argument)
    {
        return argument;
    }

    internal static unsafe void SwapRecordValues(std.ByteBuffer* left, std.ByteBuffer* right)
    {
        SwapBuffers(left, right);
    }

    internal static unsafe std.NarrowString._Bxty* ForwardStorage(std.NarrowString._Bxty* argument)
    {
        return argument;
    }

    internal static unsafe uint* ForwardCount(uint* argument)
    {
        return argument;
    }
}
