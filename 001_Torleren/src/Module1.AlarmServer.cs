internal partial class Module1
{
    /// <summary>
    /// Advances the iterator in place through IncrementIterator and returns the same pointer, so
    /// the caller sees the moved position through its own pointer.
    /// </summary>
    internal static unsafe std.MemoryBlock* SyncIterator(std.MemoryBlock* iterator)
    {
        IncrementIterator((std.Allocator*)iterator);
        std.MemoryBlock* result = iterator;
        return result;
    }

    /// <summary>
    /// Two iterators compare equal when the first 4 bytes of each match. InitNodeIterator stores
    /// the current node pointer in that slot, so equality means both iterators sit on the same
    /// node, whatever container each was bound to.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool IteratorsEqual(std.Allocator* iterator, std.Allocator* _Right)
    {
        int equal;
        if (*(int*)iterator == *(int*)_Right)
        {
            equal = 1;
        }
        else
        {
            equal = 0;
        }
        bool result = equal != 0;
        return result;
    }

    /// <summary>
    /// Treats the node address as its offset-0 link slot. FindLeftmostNode descends through this
    /// slot.
    /// </summary>
    internal static unsafe std.HashKeyNode._Node** NodeAsLink(std.HashKeyNode._Node* _Pnode)
    {
        std.HashKeyNode._Node** link = (std.HashKeyNode._Node**)_Pnode;
        return link;
    }

    /// <summary>
    /// Positions the iterator on _Pnode and binds it to _Plist, reusing the storage the caller
    /// passed in.
    /// </summary>
    internal static unsafe std.Allocator* InitIteratorAt(std.Allocator* iterator, std.HashKeyNode._Node* _Pnode, std.ahm* _Plist)
    {
        InitNodeIterator((std.Holder*)iterator, _Pnode, _Plist);
        return iterator;
    }

    /// <summary>
    /// Reads the node pointer held at the start of the iterator and returns the address of that
    /// node's value, which lies 12 bytes into the node.
    /// </summary>
    internal static unsafe std.ahj* GetIteratorHead(std.Allocator* iterator)
    {
        std.ahj* value = GetNodeValuePtr(*(std.HashKeyNode._Node**)iterator);
        return value;
    }

    internal static unsafe std.Allocator* IncrementIterator(std.Allocator* iterator)
    {
        AdvanceTreeIterator((std.Holder*)iterator);
        std.Allocator* result = iterator;
        return result;
    }

    /// <summary>
    /// The value part of a node begins at byte offset 12, after the link fields. A node at address
    /// 0x1000 has its value at 0x100C.
    /// </summary>
    internal static unsafe std.ahj* GetNodeValuePtr(std.HashKeyNode._Node* _Pnode)
    {
        std.ahj* value = (std.ahj*)((nint)_Pnode + 12);
        return value;
    }

    /// <summary>
    /// The node pointer goes into the first pointer slot. IteratorsEqual, GetIteratorHead and
    /// AdvanceTreeIterator all read it from there.
    /// </summary>
    internal static unsafe std.Holder* InitNodeIterator(std.Holder* holder, std.HashKeyNode._Node* _Pnode, std.ahm* _Plist)
    {
        *(std.HashKeyNode._Node**)holder = _Pnode;
        BindIteratorContainer((std._Iterator_base0*)holder, (void*)_Plist);
        return holder;
    }

    /// <summary>
    /// Moves the iterator to the in-order successor of its node. If the right subtree exists, the
    /// iterator steps to that subtree's leftmost node. Otherwise it climbs while it is coming up
    /// from a right child. Example: root 10 has left child 5, and 5 has right child 7. From 7 the
    /// right link is nil, and 7 is the right child of 5, so the iterator climbs to 5. Node 5 is not
    /// the right child of 10, so the loop stops and the iterator lands on 10.
    /// </summary>
    internal static unsafe std.Holder* AdvanceTreeIterator(std.Holder* holder)
    {
        std.HashKeyNode._Node** current = (std.HashKeyNode._Node**)holder;
        std.HashKeyNode._Node* parent;
        // A nil current node (the sentinel) is left unchanged, so advancing from that position
        // does nothing.
        if (*GetIsNilFlag(*current) == 0)
        {
            // A non-nil right child means the successor is the smallest node of the right subtree.
            if (*GetIsNilFlag(*GetRightLink(*current)) == 0)
            {
                *current = FindLeftmostNode(*GetRightLink(*current));
            }
            else
            {
                // Climbs through the offset-4 link, which this loop uses as the parent link. The
                // loop ends at the first ancestor reached from a left child, or at a nil parent.
                while (true)
                {
                    parent = *GetLeftLink(*current);
                    // The loop stops when the parent is nil or when the current node is not the
                    // parent's right child. In both cases the parent becomes the result.
                    if (*GetIsNilFlag(parent) != 0 || *current != *GetRightLink(parent))
                    {
                        break;
                    }
                    *current = parent;
                }
                *current = parent;
            }
        }
        std.Holder* result = holder;
        return result;
    }

    /// <summary>
    /// The byte at offset 29 is the nil flag. A nonzero value marks the sentinel, where
    /// FindLeftmostNode and AdvanceTreeIterator stop.
    /// </summary>
    internal static unsafe sbyte* GetIsNilFlag(std.HashKeyNode._Node* _Pnode)
    {
        sbyte* flag = (sbyte*)((nint)_Pnode + 29);
        return flag;
    }

    /// <summary>
    /// Returns the slot at byte offset 4. AdvanceTreeIterator reads this slot as the node to climb
    /// to.
    /// </summary>
    internal static unsafe std.HashKeyNode._Node** GetLeftLink(std.HashKeyNode._Node* _Pnode)
    {
        std.HashKeyNode._Node** link = (std.HashKeyNode._Node**)((nint)_Pnode + 4);
        return link;
    }

    /// <summary>
    /// Returns the slot at byte offset 8, which AdvanceTreeIterator uses as the right child.
    /// </summary>
    internal static unsafe std.HashKeyNode._Node** GetRightLink(std.HashKeyNode._Node* _Pnode)
    {
        std.HashKeyNode._Node** link = (std.HashKeyNode._Node**)((nint)_Pnode + 8);
        return link;
    }

    /// <summary>
    /// Follows offset-0 links until the next one is a nil node, then returns the last non-nil node.
    /// The argument must be a real node, because its offset-0 link is read before any check.
    /// </summary>
    internal static unsafe std.HashKeyNode._Node* FindLeftmostNode(std.HashKeyNode._Node* _Pnode)
    {
        while (*GetIsNilFlag(*NodeAsLink(_Pnode)) == 0)
        {
            _Pnode = *NodeAsLink(_Pnode);
        }
        std.HashKeyNode._Node* result = _Pnode;
        return result;
    }

    /// <summary>
    /// Only the subscription handle is passed on to NotifySubscription. pInst and status are not
    /// forwarded.
    /// </summary>
    internal static unsafe void NativeSubscriptionHandler(void* pInst, int hSubs, short status)
    {
        Torleren.PelnoVik.Alarm.Server.AlarmInputIOTag.NotifySubscription(hSubs);
    }

    /// <summary>
    /// Fills a property record with 32-bit fields: the name pointer at offset 0, the type as an int
    /// at offset 4, and the 64-bit value at offset 8. The name pointer is stored as is, not copied,
    /// so the string must outlive the record.
    /// </summary>
    internal static unsafe void SetLongVariant(sbyte* sName, VARENUM type, long llVal, _OBJECT_PROPERTY* property)
    {
        *(sbyte**)property = sName;
        *(int*)((nint)property + 4) = (int)type;
        *(long*)((nint)property + 8) = llVal;
    }

    /// <summary>
    /// Builds an iterator in result. It stands on the list's head node (offset 0 of the list) and
    /// is bound to the list itself. ClearListNodes uses this head as the point where a walk stops.
    /// </summary>
    internal static unsafe std.PropertyHolder* ConstructListFrom(std.to* list, std.PropertyHolder* result)
    {
        InitListWithHead(result, *(std.uq._Node**)list, (std.up*)list);
        std.PropertyHolder* holder = result;
        return holder;
    }

    internal static unsafe std.uq._Node** NodeHeadLink(std.uq._Node* _Pnode)
    {
        std.uq._Node** link = (std.uq._Node**)_Pnode;
        return link;
    }

    internal static unsafe std.uq._Node** NodeNextLink(std.uq._Node* _Pnode)
    {
        std.uq._Node** link = (std.uq._Node**)((nint)_Pnode + 4);
        return link;
    }

    internal static unsafe std.PropertyHolder* InitListWithHead(std.PropertyHolder* holder, std.uq._Node* _Pnode, std.up* _Plist)
    {
        InitBaseIterator((std.ObjectHeaderRef*)holder, _Pnode, _Plist);
        return holder;
    }

    internal static unsafe std.uq._Node* GetIteratorNode(std.CounterHandle* handle)
    {
        std.uq._Node* node = *(std.uq._Node**)handle;
        return node;
    }

    /// <summary>
    /// Reads the limit from the allocator at byte offset 9 of the list. The value does not depend
    /// on the list's contents.
    /// </summary>
    internal static unsafe uint GetListMaxSize(std.to* list)
    {
        uint maxSize = GetMaxAllocCount((std.uw*)((nint)list + 9));
        return maxSize;
    }

    /// <summary>
    /// A list node keeps its property payload at byte offset 8, after the two link pointers at
    /// offsets 0 and 4.
    /// </summary>
    internal static unsafe _OBJECT_PROPERTY* GetNodeProperty(std.uq._Node* _Pnode)
    {
        _OBJECT_PROPERTY* property = (_OBJECT_PROPERTY*)((nint)_Pnode + 8);
        return property;
    }

    /// <summary>
    /// Frees the node with delete. The allocator and count arguments are not used.
    /// </summary>
    internal static unsafe void DeallocateNode(std.uv* allocator, std.uq._Node* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    /// <summary>
    /// Node memory comes from mnm with the requested count. Nothing is constructed here.
    /// </summary>
    internal static unsafe std.uq._Node* AllocateNodes(std.uv* allocator, uint _Count)
    {
        std.uq._Node* nodes = mnm(_Count, 0);
        return nodes;
    }

    internal static unsafe std.ObjectHeaderRef* InitBaseIterator(std.ObjectHeaderRef* header, std.uq._Node* _Pnode, std.up* _Plist)
    {
        InitIteratorNode((std.CounterHandle*)header, _Pnode, _Plist);
        return header;
    }

    /// <summary>
    /// The constant is greater than zero, so the first branch is always taken and the result is
    /// always 268435455.
    /// </summary>
    internal static unsafe uint GetMaxAllocCount(std.uw* allocator)
    {
        uint maxCount = 268435455u;
        uint count;
        if (0u < maxCount)
        {
            count = maxCount;
        }
        else
        {
            count = 1u;
        }
        uint result = count;
        return result;
    }

    internal static unsafe std.CounterHandle* InitIteratorNode(std.CounterHandle* handle, std.uq._Node* _Pnode, std.up* _Plist)
    {
        *(std.uq._Node**)handle = _Pnode;
        BindIteratorContainer((std._Iterator_base0*)handle, (void*)_Plist);
        return handle;
    }

    internal static unsafe _OBJECT_PROPERTY* ReturnPropertyPointer(_OBJECT_PROPERTY* _Val)
    {
        _OBJECT_PROPERTY* property = _Val;
        return property;
    }

    /// <summary>
    /// Passes the source through the identity helper GetPropertySource, then hands both pointers to
    /// ConstructPropertyValue.
    /// </summary>
    internal static unsafe void AssignPropertyValue(std.uw* _Alval, _OBJECT_PROPERTY* _Pdest, _OBJECT_PROPERTY* _Src)
    {
        ConstructPropertyValue(_Alval, _Pdest, GetPropertySource(_Src));
    }

    internal static unsafe void ConstructPropertyValue(std.uw* allocator, _OBJECT_PROPERTY* _Ptr, _OBJECT_PROPERTY* _Val)
    {
        mnp(_Ptr, _Val);
    }

    internal static unsafe _OBJECT_PROPERTY* GetPropertySource(_OBJECT_PROPERTY* _Arg)
    {
        _OBJECT_PROPERTY* property = _Arg;
        return property;
    }

    /// <summary>
    /// Same layout as SetLongVariant, with a string pointer at offset 8. Only the pointer is
    /// stored, not the characters.
    /// </summary>
    internal static unsafe void SetStringVariant(sbyte* sName, VARENUM type, sbyte* sVal, _OBJECT_PROPERTY* property)
    {
        *(sbyte**)property = sName;
        *(int*)((nint)property + 4) = (int)type;
        *(sbyte**)((nint)property + 8) = sVal;
    }

    /// <summary>
    /// The element count is kept as an int at byte offset 4 of the list. ClearListNodes sets it to
    /// 0.
    /// </summary>
    internal static unsafe uint GetListSize(std.to* list)
    {
        uint size = (uint)(*(int*)((nint)list + 4));
        return size;
    }

    internal static unsafe void ClearList(std.to* list)
    {
        ClearListNodes(list);
    }

    /// <summary>
    /// Releases the head node pointed to by the list's first slot, using the allocator at byte
    /// offset 8.
    /// </summary>
    internal static unsafe void DeallocateListHead(std.up* list)
    {
        DeallocateNode((std.uv*)((nint)list + 8), *(std.uq._Node**)list, 1u);
    }

    internal static unsafe std.uw* ReturnAllocator(std.uw* allocator)
    {
        return allocator;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.uw* AssignAllocator(std.uw* allocator, std.uw* other)
    {
        return allocator;
    }

    /// <summary>
    /// Empties the circular list with a sentinel head. It first relinks the head to itself and
    /// zeroes the count, then frees the nodes it detached. On an empty list the head's offset-0
    /// link already points to the head, so the loop never runs. The head itself is never freed
    /// here.
    /// </summary>
    internal static unsafe void ClearListNodes(std.to* list)
    {
        std.uq._Node* head = *(std.uq._Node**)list;
        // Captures the first real node before the head is relinked. Without this, the chain would
        // be lost.
        std.uq._Node* node = *NodeHeadLink(head);
        *NodeHeadLink(head) = head;
        *NodeNextLink(head) = head;
        *(int*)((nint)list + 4) = 0;
        // The walk ends when it comes back around to the head.
        while (node != head)
        {
            // The next pointer must be read before the node is freed, because DeallocateNode
            // deletes its memory.
            std.uq._Node* next = *NodeHeadLink(node);
            DestroyNode((std.uv*)((nint)list + 8), node);
            DeallocateNode((std.uv*)((nint)list + 8), node, 1u);
            node = next;
        }
    }

    /// <summary>
    /// Passes the caller's allocator to the helpers for offsets 8 and 9. Both shown helpers just
    /// return their first argument, so nothing is copied into the list here.
    /// </summary>
    internal static unsafe std.uq* InitListAllocator(std.uq* list, std.uw* _Al)
    {
        ReturnNodeAllocator((std.uv*)((nint)list + 8), _Al);
        AssignAllocator((std.uw*)((nint)list + 9), _Al);
        return list;
    }

    internal static unsafe void DestroyNode(std.uv* _Alval, std.uq._Node* _Pdest)
    {
        DestroyNodeValue(_Alval, _Pdest);
    }

    internal static unsafe std.uv* ReturnNodeAllocator(std.uv* allocator, std.uw* other)
    {
        return allocator;
    }

    /// <summary>
    /// Destroying a node's value is a no-op, so clearing releases only node memory.
    /// </summary>
    internal static unsafe void DestroyNodeValue(std.uv* allocator, std.uq._Node* _Ptr)
    {
        NoOpDestroy(_Ptr);
    }

    internal static unsafe void NoOpDestroy(std.uq._Node* _Ptr)
    {
    }

    /// <summary>
    /// Same layout as SetLongVariant, with a 4-byte float written at offset 8.
    /// </summary>
    internal static unsafe void SetFloatVariant(sbyte* sName, VARENUM type, float fVal, _OBJECT_PROPERTY* property)
    {
        *(sbyte**)property = sName;
        *(int*)((nint)property + 4) = (int)type;
        *(float*)((nint)property + 8) = fVal;
    }

    /// <summary>
    /// Same pattern as ConstructListFrom, for the second list type. The iterator stands on the head
    /// and is bound to the list.
    /// </summary>
    internal static unsafe std.FlagArray* ConstructOtherList(std.ama* list, std.FlagArray* result)
    {
        InitAmeList(result, *(std.amg._Node**)list, (std.amf*)list);
        std.FlagArray* flags = result;
        return flags;
    }

    internal static unsafe void ClearListFromAlloc(std.ama* list)
    {
        ClearAmaNodes(list);
    }

    internal static unsafe void DeallocateAmfHead(std.amf* list)
    {
        DeallocateAmgNode((std.amh*)((nint)list + 8), *(std.amg._Node**)list, 1u);
    }

    internal static unsafe std.IteratorTagHolder* ReturnAllocatorB(std.IteratorTagHolder* allocator)
    {
        return allocator;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.IteratorTagHolder* AssignAllocatorB(std.IteratorTagHolder* allocator, std.IteratorTagHolder* other)
    {
        return allocator;
    }

    /// <summary>
    /// Same detach-then-free walk as ClearListNodes. The head is relinked to itself and the count
    /// at offset 4 is zeroed before each old node is destroyed and freed.
    /// </summary>
    internal static unsafe void ClearAmaNodes(std.ama* list)
    {
        std.amg._Node* head = *(std.amg._Node**)list;
        std.amg._Node* node = *NodeLinkZero(head);
        *NodeLinkZero(head) = head;
        *NodeLinkFour(head) = head;
        *(int*)((nint)list + 4) = 0;
        while (node != head)
        {
            // Saved before deallocation, because the current node is deleted on the next line.
            std.amg._Node* next = *NodeLinkZero(node);
            DestroyAmgNode((std.amh*)((nint)list + 8), node);
            DeallocateAmgNode((std.amh*)((nint)list + 8), node, 1u);
            node = next;
        }
    }

    /// <summary>
    /// Offset-0 link of a node. ClearAmaNodes starts its walk from this slot.
    /// </summary>
    internal static unsafe std.amg._Node** NodeLinkZero(std.amg._Node* _Pnode)
    {
        std.amg._Node** link = (std.amg._Node**)_Pnode;
        return link;
    }

    /// <summary>
    /// Offset-4 link. It is reset to the head together with the offset-0 link when the list is
    /// emptied.
    /// </summary>
    internal static unsafe std.amg._Node** NodeLinkFour(std.amg._Node* _Pnode)
    {
        std.amg._Node** link = (std.amg._Node**)((nint)_Pnode + 4);
        return link;
    }

    internal static unsafe std.amg* InitAmgAllocator(std.amg* list, std.IteratorTagHolder* _Al)
    {
        ReturnAmhAllocator((std.amh*)((nint)list + 8), _Al);
        AssignAllocatorB((std.IteratorTagHolder*)((nint)list + 9), _Al);
        return list;
    }

    internal static unsafe void DeallocateAmgNode(std.amh* allocator, std.amg._Node* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    internal static unsafe std.amg._Node* AllocateAmgNodes(std.amh* allocator, uint _Count)
    {
        std.amg._Node* nodes = mvs(_Count, 0);
        return nodes;
    }

    internal static unsafe std.FlagArray* InitAmeList(std.FlagArray* flags, std.amg._Node* _Pnode, std.amf* _Plist)
    {
        InitAluBase((std.HandleBase*)flags, _Pnode, _Plist);
        return flags;
    }

    internal static unsafe std.HandleBase* InitAluBase(std.HandleBase* handle, std.amg._Node* _Pnode, std.amf* _Plist)
    {
        InitAmiIterator((std.ami*)handle, _Pnode, _Plist);
        return handle;
    }

    internal static unsafe std.ami* InitAmiIterator(std.ami* iterator, std.amg._Node* _Pnode, std.amf* _Plist)
    {
        *(std.amg._Node**)iterator = _Pnode;
        BindIteratorContainer((std._Iterator_base0*)iterator, (void*)_Plist);
        return iterator;
    }

    internal static unsafe void DestroyAmgNode(std.amh* _Alval, std.amg._Node* _Pdest)
    {
        DestroyAmgNodeValue(_Alval, _Pdest);
    }

    internal static unsafe std.amh* ReturnAmhAllocator(std.amh* allocator, std.IteratorTagHolder* other)
    {
        return allocator;
    }

    internal static unsafe void DestroyAmgNodeValue(std.amh* allocator, std.amg._Node* _Ptr)
    {
        NoOpDestroyAmg(_Ptr);
    }

    internal static unsafe std.amg._Node* GetAmiNode(std.ami* iterator)
    {
        std.amg._Node* node = *(std.amg._Node**)iterator;
        return node;
    }

    internal static unsafe uint GetAmaMaxSize(std.ama* list)
    {
        uint maxSize = GetAmbMaxCount((std.IteratorTagHolder*)((nint)list + 9));
        return maxSize;
    }

    /// <summary>
    /// The constant is uint.MaxValue, which is above zero, so the result is always 4294967295.
    /// </summary>
    internal static unsafe uint GetAmbMaxCount(std.IteratorTagHolder* allocator)
    {
        uint maxCount = uint.MaxValue;
        uint count;
        if (0u < maxCount)
        {
            count = maxCount;
        }
        else
        {
            count = 1u;
        }
        uint result = count;
        return result;
    }

    internal static unsafe void NoOpDestroyAmg(std.amg._Node* _Ptr)
    {
    }

    /// <summary>
    /// The bool payload of a node in this list lives at byte offset 8.
    /// </summary>
    internal static unsafe bool* GetNodeFlagPtr(std.amg._Node* _Pnode)
    {
        bool* flag = (bool*)((nint)_Pnode + 8);
        return flag;
    }

    internal static unsafe bool* ReturnBoolPointer(bool* _Val)
    {
        bool* value = _Val;
        return value;
    }

    /// <summary>
    /// The source pointer goes through kst before mwd writes the destination.
    /// </summary>
    internal static unsafe void AssignBoolValue(std.IteratorTagHolder* _Alval, bool* _Pdest, bool* _Src)
    {
        mwd(_Alval, _Pdest, kst(_Src));
    }

    /// <summary>
    /// Reinterprets the timestamped object pointer as an AlarmRuntimeObject and forwards the scope
    /// and property list to mph.
    /// </summary>
    internal static unsafe void ApplyPropertiesToRuntimeObject(JaldeMex.Alarm.DB.Server.TimestampedRuntimeObject* runtimeObject, short nScope, std.to* properties)
    {
        mph((JaldeMex.Alarm.DB.Server.AlarmRuntimeObject*)runtimeObject, nScope, properties);
    }

    /// <summary>
    /// Returns 0 for a null pointer. Otherwise it returns strnlen, which never exceeds _MaxCount.
    /// Example: "abcdef" with a limit of 4 gives 4.
    /// </summary>
    internal static unsafe uint SafeStringLength(sbyte* _Str, uint _MaxCount)
    {
        int length;
        if (_Str == null)
        {
            length = 0;
        }
        else
        {
            length = (int)strnlen(_Str, _MaxCount);
        }
        uint result = (uint)length;
        return result;
    }

    /// <summary>
    /// Wraps the Win32 ANSI DeleteFileA. A nonzero result means the file was deleted.
    /// </summary>
    internal static unsafe int DeleteFile(sbyte* lpFileName)
    {
        int result = DeleteFileA(lpFileName);
        return result;
    }

    /// <summary>
    /// Closes the other log file through ClotelviBexLogFile first, then the format handle in fza.
    /// </summary>
    internal static void AlmLoggingExit()
    {
        ClotelviBexLogFile();
        // Resetting fza to -1 after closing makes a second call skip FmtClose.
        if (fza != -1)
        {
            FmtClose(fza);
            fza = -1;
        }
    }

    /// <summary>
    /// Only a positive fyw counts as enabled. Zero and negative values give 0.
    /// </summary>
    internal static byte AlarmLoggingEnabled()
    {
        byte enabled;
        if (fyw > 0)
        {
            enabled = 1;
        }
        else
        {
            enabled = 0;
        }
        byte result = enabled;
        return result;
    }

    internal static short GetAlarmLogFmtHnd()
    {
        short handle = fza;
        return handle;
    }

    /// <summary>
    /// Returns 1 only when an open handle was actually closed. It returns 0 when fyx is already -1
    /// or when osClose returns nonzero.
    /// </summary>
    internal static byte ClotelviBexLogFile()
    {
        byte closed = 0;
        // fyx keeps its value when osClose fails, so a later call can try again.
        if (fyx != -1 && 0 == osClose(fyx))
        {
            fyx = -1;
            closed = 1;
        }
        byte result = closed;
        return result;
    }

    /// <summary>
    /// Copies the string with its terminator into sOutput and returns the number of bytes written.
    /// The caller's buffer must hold at least GetStringPackedLength(sString) bytes.
    /// </summary>
    internal static unsafe short StrPack(sbyte* sOutput, sbyte* sString)
    {
        short length;
        if (sString != null)
        {
            strcpy(sOutput, sString);
            // Example: "abc" gives strlen 3, so 4 bytes are written, counting the terminator.
            length = (short)((int)strlen(sString) + 1);
        }
        else
        {
            // A null string is packed as a single zero byte, so an empty string and a null string
            // produce the same output.
            length = 1;
            *sOutput = 0;
        }
        short result = length;
        return result;
    }

    /// <summary>
    /// Gives the size StrPack would write without copying anything: strlen plus 1, or 1 for null.
    /// </summary>
    internal static unsafe short GetStringPackedLength(sbyte* sString)
    {
        short length;
        if (sString != null)
        {
            length = (short)((int)strlen(sString) + 1);
        }
        else
        {
            length = 1;
        }
        short result = length;
        return result;
    }

    /// <summary>
    /// Places the alarm runtime record in the queue that AlmQue(0) returns.
    /// </summary>
    internal static unsafe void AlmAddOffAckQue(ALMRUNTIME* pAlarmRT)
    {
        short queue = AlmQue(0);
        Q_DATA* queueData;
        if (queue != -1)
        {
            // Queue entries are 107 bytes apart from GetQueBase. Queue 2, for example, is read at
            // byte offset 214. The Q_DATA pointer is taken from the start of that entry.
            queueData = *(Q_DATA**)((nint)GetQueBase() + queue * 107);
        }
        else
        {
            queueData = null;
        }
        // When no queue was found, QueInsert still runs, with -1 and a null queue data pointer.
        QueInsert(queue, (void*)queueData, (void*)pAlarmRT);
    }

    /// <summary>
    /// gko guards the shutdown. Clearing it afterwards makes repeated calls do nothing.
    /// </summary>
    internal static void AlarmServerStopListening()
    {
        if (gko != 0)
        {
            AlarmConnectorStopListening();
            ClusterCloseServer(hAlarmCluster, ClusterServiceType.Alarm);
            gko = 0;
        }
    }

    /// <summary>
    /// Bit 0 of flags decides whether the memory is also freed after nhi runs. The other bits are
    /// ignored. The same address is returned in both cases.
    /// </summary>
    internal static unsafe void* DestroyServerSettings(ServerSettings* settings, uint flags)
    {
        nhi(settings);
        if ((flags & 1u) != 0u)
        {
            delete(settings);
        }
        void* result = settings;
        return result;
    }

    /// <summary>
    /// Same pattern: clear the contents, then delete only when bit 0 of flags is set.
    /// </summary>
    internal static unsafe void* DestroySqObject(std.sq* obj, uint flags)
    {
        ClearSqObject(obj);
        if ((flags & 1u) != 0u)
        {
            delete(obj);
        }
        void* result = obj;
        return result;
    }

    internal static unsafe void* DestroyAsbObject(std.asb* obj, uint flags)
    {
        ClearAsbObject(obj);
        if ((flags & 1u) != 0u)
        {
            delete(obj);
        }
        void* result = obj;
        return result;
    }

    internal static unsafe void* DestroyAhpObject(std.ahp* obj, uint flags)
    {
        ClearAhpObject(obj);
        if ((flags & 1u) != 0u)
        {
            delete(obj);
        }
        void* result = obj;
        return result;
    }

    internal static unsafe void* DestroyAscObject(std.asc* obj, uint flags)
    {
        ClearAscObject(obj);
        if ((flags & 1u) != 0u)
        {
            delete(obj);
        }
        void* result = obj;
        return result;
    }

    internal static unsafe void* DestroyAsdObject(std.asd* obj, uint flags)
    {
        ClearAsdObject(obj);
        if ((flags & 1u) != 0u)
        {
            delete(obj);
        }
        void* result = obj;
        return result;
    }

    internal static unsafe void ClearSqObject(std.sq* obj)
    {
        nig((std.UintKeyedSet*)obj);
    }

    internal static unsafe void ClearAsbObject(std.asb* obj)
    {
        nii((std.RuntimeSet*)obj);
    }

    internal static unsafe void ClearAhpObject(std.ahp* obj)
    {
        nik((std.KeyedMapBase*)obj);
    }

    internal static unsafe void ClearAscObject(std.asc* obj)
    {
        nio((std.ash*)obj);
    }

    internal static unsafe void ClearAsdObject(std.asd* obj)
    {
        nim((std.asg*)obj);
    }

    /// <summary>
    /// The queue cleanup and the cluster redundancy close run only while hAlmServer is valid, and
    /// the handle is then reset to -1. The heartbeat, KerKill and nhk steps run on every call.
    /// </summary>
    internal static void ShutdownAlarmServer()
    {
        if (hAlmServer != -1)
        {
            ReleaseCommandQueueSingleton();
            CleanupPropertyQueue();
            ClusterCloseRedund(hAlarmCluster, ClusterServiceType.Alarm, hAlmServer);
            hAlmServer = -1;
        }
        StabPrimaryHeart();
        KerKill(gkh);
        nhk();
    }

    /// <summary>
    /// Each cycle runs the category actions inside a StatBegin/StatEnd pair on gkj, then sleeps for
    /// ScanTime.
    /// </summary>
    internal static void RunAlarmScanCycle(short hTask)
    {
        // While the system is aborting, the cycle returns at once, without running actions or
        // sleeping.
        if (IsSysAborting() == 0)
        {
            StatBegin(gkj);
            DoCategoryActions();
            StatEnd(gkj);
            KerSleepEx((uint)ScanTime);
        }
    }

    internal static int GetAlarmScanTime()
    {
        int scanTime = ScanTime;
        return scanTime;
    }

    /// <summary>
    /// Writes one state transition and, for a qualifying state, a second unacknowledged-action
    /// transition with the same timestamp.
    /// </summary>
    internal static void SetAlarmStateToDatabase(uint objectId, short state, long timestamp, string description, short acqError, System.Nullable<float> setpoint, System.Nullable<float> value, uint quality)
    {
        // Only bits in mask 2063 form the alarm state. Example: state 257 masks to 1.
        _ALARM_STATE alarmState = (_ALARM_STATE)(state & 2063);
        JaldeMex.Alarm.DB.Server.AlarmTransition.CreateTransition(objectId, alarmState, timestamp, description, acqError, setpoint, value, (int)quality);
        // An unack transition is added when the masked state is nonzero and bit 256 is clear.
        // State 1 gets one; state 257 does not, because bit 256 is set; state 0 never does.
        if ((state & 2063) != 0 && (state & 256) == 0)
        {
            JaldeMex.Alarm.DB.Server.AlarmTransition.CreateTransition(objectId, _ALARM_ACTION.ALARM_ACTION_UNACK, timestamp);
        }
    }

    /// <summary>
    /// Converts the native arguments into the managed overload's form. Each has-flag turns its
    /// value into a nullable, or into null when the flag is false.
    /// </summary>
    internal static unsafe void SetAlarmStateToDatabase(uint objectId, short state, long timestamp, sbyte* description, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool hasDesc, short acqError, float setpoint, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool hasSetpoint, float value, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool hasValue, uint quality)
    {
        string descriptionText;
        System.Nullable<float> setpointValue, currentValue;
        if (hasValue)
        {
            currentValue = new System.Nullable<float>(value);
        }
        else
        {
            currentValue = default(System.Nullable<float>);
        }
        if (hasSetpoint)
        {
            setpointValue = new System.Nullable<float>(setpoint);
        }
        else
        {
            setpointValue = default(System.Nullable<float>);
        }
        if (hasDesc)
        {
            // The description is read as a null-terminated byte string only when hasDesc is true.
            // Otherwise the pointer is not touched.
            descriptionText = new string(description);
        }
        else
        {
            descriptionText = null;
        }
        SetAlarmStateToDatabase(objectId, state, timestamp, descriptionText, acqError, setpointValue, currentValue, quality);
    }

    /// <summary>
    /// Converts the gkk flag to 1 or 0 for native callers.
    /// </summary>
    internal static byte IsAlarmDBInitialized()
    {
        byte initialized;
        if (gkk)
        {
            initialized = 1;
        }
        else
        {
            initialized = 0;
        }
        byte result = initialized;
        return result;
    }

    internal static unsafe std.ElementPointer* InitClFromString(std.ElementPointer* element, sbyte* _Ptr)
    {
        std.ElementPointer* result = lem(element, _Ptr);
        return result;
    }

    /// <summary>
    /// Allocates a normal GCHandle that keeps the scheduler alive. Its IntPtr is stored in the
    /// handle's first pointer slot, where the other scheduler helpers read it.
    /// </summary>
    internal static unsafe ArchivingSchedulerHandle* AllocSchedulerHandle(ArchivingSchedulerHandle* handle, JaldeMex.Alarm.DB.Server.AlarmArchivingScheduler scheduler)
    {
        System.IntPtr pointer = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(scheduler);
        *(void**)handle = pointer.ToPointer();
        return handle;
    }

    /// <summary>
    /// Frees the GCHandle and clears the slot. After this call the other scheduler helpers must not
    /// use the handle, because the slot is null.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void FreeSchedulerHandle(ArchivingSchedulerHandle* handle)
    {
        System.IntPtr pointer = new System.IntPtr(*(void**)handle);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)pointer;
        gcHandle.Free();
        *(void**)handle = null;
    }

    /// <summary>
    /// Replaces the scheduler referenced by an existing GCHandle without allocating a new handle.
    /// AllocSchedulerHandle must have run first.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough]
    [System.Security.SecurityCritical]
    internal static unsafe ArchivingSchedulerHandle* SetSchedulerHandleTarget(ArchivingSchedulerHandle* handle, JaldeMex.Alarm.DB.Server.AlarmArchivingScheduler scheduler)
    {
        ArchivingSchedulerHandle* result;
        System.IntPtr pointer = new System.IntPtr(*(void**)handle);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)pointer;
        gcHandle.Target = scheduler;
        result = handle;
        return result;
    }

    /// <summary>
    /// Rebuilds the GCHandle from the stored pointer and casts its target back to the scheduler
    /// type.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe JaldeMex.Alarm.DB.Server.AlarmArchivingScheduler GetSchedulerFromHandle(ArchivingSchedulerHandle* handle)
    {
        JaldeMex.Alarm.DB.Server.AlarmArchivingScheduler scheduler;
        System.IntPtr pointer = new System.IntPtr(*(void**)handle);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)pointer;
        scheduler = (JaldeMex.Alarm.DB.Server.AlarmArchivingScheduler)gcHandle.Target;
        return scheduler;
    }

    /// <summary>
    /// Performs the same lookup as GetSchedulerFromHandle.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe JaldeMex.Alarm.DB.Server.AlarmArchivingScheduler ReadSchedulerHandleTarget(ArchivingSchedulerHandle* handle)
    {
        JaldeMex.Alarm.DB.Server.AlarmArchivingScheduler scheduler;
        System.IntPtr pointer = new System.IntPtr(*(void**)handle);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)pointer;
        scheduler = (JaldeMex.Alarm.DB.Server.AlarmArchivingScheduler)gcHandle.Target;
        return scheduler;
    }

    /// <summary>
    /// The start iterator uses the node in the head's offset-0 slot. ClearSaList-style clearing
    /// points that slot back at the head, so an empty tree's start equals its end.
    /// </summary>
    internal static unsafe std.asi* InitAshFront(std.ash* tree, std.asi* result)
    {
        InitAsiList(result, *GetAshRootLink(tree), (std.atc*)tree);
        std.asi* iterator = result;
        return iterator;
    }

    /// <summary>
    /// The end iterator stands on the head node stored at byte offset 4 of the tree.
    /// </summary>
    internal static unsafe std.asi* InitAshBack(std.ash* tree, std.asi* result)
    {
        InitAsiList(result, *(std.atb._Node**)((nint)tree + 4), (std.atc*)tree);
        std.asi* iterator = result;
        return iterator;
    }

    internal static unsafe std.asj* GetAsiNextLink(std.asi* iterator)
    {
        std.asj* value = GetAsjFromAsi(iterator);
        return value;
    }

    /// <summary>
    /// Negates CompareAruIterators, which compares the first 4 bytes of the two iterators.
    /// </summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool NotEqualAruIterators(std.aru* iterator, std.aru* _Right)
    {
        int notEqual;
        if (!CompareAruIterators(iterator, _Right))
        {
            notEqual = 1;
        }
        else
        {
            notEqual = 0;
        }
        bool result = notEqual != 0;
        return result;
    }

    /// <summary>
    /// The head node is at byte offset 4 and the node allocator at offset 12. Only the head is
    /// deleted.
    /// </summary>
    internal static unsafe void DeallocateSf(std.sf* set)
    {
        DeallocateSeNode((std.atd*)((nint)set + 12), *(std.SetKeyNode._Node**)((nint)set + 4), 1u);
    }

    internal static unsafe std.ask* ReturnAskSelf(std.ask* allocator)
    {
        return allocator;
    }

    internal static unsafe void DeallocateAsq(std.asq* set)
    {
        DeallocateAtgNode((std.atf*)((nint)set + 12), *(std.RuntimeNode._Node**)((nint)set + 4), 1u);
    }

    internal static unsafe std.asn* ReturnAsnSelf(std.asn* allocator)
    {
        return allocator;
    }

    internal static unsafe void DeallocateAhm(std.ahm* map)
    {
        DeallocateAthNode((std.ath*)((nint)map + 12), *(std.HashKeyNode._Node**)((nint)map + 4), 1u);
    }

    internal static unsafe std.asr* ReturnAsrSelf(std.asr* allocator)
    {
        return allocator;
    }

    internal static unsafe void DeallocateAsx(std.asx* set)
    {
        DeallocateAtjNode((std.atj*)((nint)set + 12), *(std.atk._Node**)((nint)set + 4), 1u);
    }

    internal static unsafe std.asu* ReturnAsuSelf(std.asu* allocator)
    {
        return allocator;
    }

    /// <summary>
    /// Reads the head at offset 4 and returns its offset-0 slot, which InitAshFront uses as the
    /// first node.
    /// </summary>
    internal static unsafe std.atb._Node** GetAshRootLink(std.ash* tree)
    {
        std.atb._Node** link = GetAtbNodeLinks(*(std.atb._Node**)((nint)tree + 4));
        return link;
    }

    internal static unsafe void DeallocateAtc(std.atc* tree)
    {
        DeallocateAtlNode((std.atl*)((nint)tree + 12), *(std.atb._Node**)((nint)tree + 4), 1u);
    }

    internal static unsafe std.asy* ReturnAsySelf(std.asy* allocator)
    {
        return allocator;
    }

    internal static unsafe std.asi* InitAsiList(std.asi* iterator, std.atb._Node* _Pnode, std.atc* _Plist)
    {
        InitAruList((std.aru*)iterator, _Pnode, _Plist);
        return iterator;
    }

    internal static unsafe std.asj* GetAsjFromAsi(std.asi* iterator)
    {
        std.asj* value = GetAsjFromAru((std.aru*)iterator);
        return value;
    }

    internal static unsafe std.asi* ClearAsi(std.asi* iterator)
    {
        ClearAru((std.aru*)iterator);
        std.asi* result = iterator;
        return result;
    }

    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool CompareAruIterators(std.aru* iterator, std.aru* _Right)
    {
        int equal;
        if (*(int*)iterator == *(int*)_Right)
        {
            equal = 1;
        }
        else
        {
            equal = 0;
        }
        bool result = equal != 0;
        return result;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.ask* AssignAsk(std.ask* allocator, std.ask* other)
    {
        return allocator;
    }

    internal static unsafe void DeallocateSeNode(std.atd* allocator, std.SetKeyNode._Node* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    /// <summary>
    /// Start iterator over the set: the node in the head's offset-0 slot, bound to the set through
    /// nlz.
    /// </summary>
    internal static unsafe std.ate* InitAsfFrontIter(std.RuntimeSet* set, std.ate* result)
    {
        nlz(result, *GetAsfHeadLink(set), (std.asq*)set);
        std.ate* iterator = result;
        return iterator;
    }

    /// <summary>
    /// End iterator over the set: the head node stored at byte offset 4.
    /// </summary>
    internal static unsafe std.ate* InitAsfBackIter(std.RuntimeSet* set, std.ate* result)
    {
        nlz(result, *(std.RuntimeNode._Node**)((nint)set + 4), (std.asq*)set);
        std.ate* iterator = result;
        return iterator;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.asn* AssignAsn(std.asn* allocator, std.asn* other)
    {
        return allocator;
    }

    internal static unsafe void DeallocateAtgNode(std.atf* allocator, std.RuntimeNode._Node* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.asr* AssignAsr(std.asr* allocator, std.asr* other)
    {
        return allocator;
    }

    internal static unsafe void DeallocateAthNode(std.ath* allocator, std.HashKeyNode._Node* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    /// <summary>
    /// Same start/end pair for the asg set. nlh supplies the start slot and the head at offset 4 is
    /// the end.
    /// </summary>
    internal static unsafe std.ati* InitAsgFrontIter(std.asg* set, std.ati* result)
    {
        nmd(result, *nlh(set), (std.asx*)set);
        std.ati* iterator = result;
        return iterator;
    }

    internal static unsafe std.ati* InitAsgBackIter(std.asg* set, std.ati* result)
    {
        nmd(result, *(std.atk._Node**)((nint)set + 4), (std.asx*)set);
        std.ati* iterator = result;
        return iterator;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.asu* AssignAsu(std.asu* allocator, std.asu* other)
    {
        return allocator;
    }

    internal static unsafe void DeallocateAtjNode(std.atj* allocator, std.atk._Node* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    internal static unsafe std.atb._Node** GetAtbNodeLinks(std.atb._Node* _Pnode)
    {
        std.atb._Node** link = (std.atb._Node**)_Pnode;
        return link;
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal static unsafe std.asy* AssignAsy(std.asy* allocator, std.asy* other)
    {
        return allocator;
    }

    internal static unsafe void DeallocateAtlNode(std.atl* allocator, std.atb._Node* _Ptr, uint count)
    {
        delete(_Ptr);
    }

    internal static unsafe std.aru* InitAruList(std.aru* iterator, std.atb._Node* _Pnode, std.atc* _Plist)
    {
        nlx((std.atm*)iterator, _Pnode, _Plist);
        return iterator;
    }

    internal static unsafe std.asj* GetAsjFromAru(std.aru* iterator)
    {
        std.asj* value = nlu(*(std.atb._Node**)iterator);
        return value;
    }

    internal static unsafe std.aru* ClearAru(std.aru* iterator)
    {
        nly((std.atm*)iterator);
        std.aru* result = iterator;
        return result;
    }

    /// <summary>
    /// Resets the tree to empty. nmh receives the node from nmk's slot, then the three slots from
    /// nmk, kil and nmj are pointed back at the head from offset 4, and the count at offset 8 is
    /// zeroed. Pointers are copied as 32-bit ints, matching the 4-byte link layout used throughout.
    /// </summary>
    internal static unsafe void ClearSaList(std.UintKeyedSet* set)
    {
        nmh(set, *nmk(set));
        *(int*)nmk(set) = *(int*)((nint)set + 4);
        *(int*)kil(set) = *(int*)((nint)set + 4);
        *(int*)nmj(set) = *(int*)((nint)set + 4);
        *(int*)((nint)set + 8) = 0;
    }

    internal static unsafe sbyte* GetSeNodeValue(std.SetKeyNode._Node* _Pnode)
    {
        sbyte* value = (sbyte*)((nint)_Pnode + 20);
        return value;
    }

    /// <summary>
    /// The comparer is passed by value to nmn. The allocator slots at offsets 12 and 13 are then
    /// set up from _Al.
    /// </summary>
    internal static unsafe std.SetKeyNode* InitSeContainer(std.SetKeyNode* container, std.KeyComparer* _Parg, std.ask* _Al)
    {
        nmn((std.atn*)container, *_Parg);
        noi((std.atd*)((nint)container + 12), _Al);
        AssignAsk((std.ask*)((nint)container + 13), _Al);
        return container;
    }

    internal static unsafe std.SetKeyNode._Node* AllocateSeNodes(std.atd* allocator, uint _Count)
    {
        std.SetKeyNode._Node* nodes = noj(_Count, 0);
        return nodes;
    }

    /// <summary>
    /// Same reset as ClearSaList, applied to the RuntimeSet layout.
    /// </summary>
    internal static unsafe void ClearAsfList(std.RuntimeSet* set)
    {
        nmo(set, *nmr(set));
        *(int*)nmr(set) = *(int*)((nint)set + 4);
        *(int*)GetAsfHeadLink(set) = *(int*)((nint)set + 4);
        *(int*)nmq(set) = *(int*)((nint)set + 4);
        *(int*)((nint)set + 8) = 0;
    }

    internal static unsafe std.RuntimeNode._Node** GetAsfHeadLink(std.RuntimeSet* set)
    {
        std.RuntimeNode._Node** link = GetAtgNodeZeroLink(*(std.RuntimeNode._Node**)((nint)set + 4));
        return link;
    }

    /// <summary>
    /// Nodes of this set type keep two single-byte flags at offsets 20 and 21, right after their
    /// data.
    /// </summary>
    internal static unsafe sbyte* GetAtgFlagA(std.RuntimeNode._Node* _Pnode)
    {
        sbyte* flag = (sbyte*)((nint)_Pnode + 20);
        return flag;
    }

    internal static unsafe sbyte* GetAtgFlagB(std.RuntimeNode._Node* _Pnode)
    {
        sbyte* flag = (sbyte*)((nint)_Pnode + 21);
        return flag;
    }

    internal static unsafe std.RuntimeNode._Node** GetAtgNodeZeroLink(std.RuntimeNode._Node* _Pnode)
    {
        std.RuntimeNode._Node** link = (std.RuntimeNode._Node**)_Pnode;
        return link;
    }

    internal static unsafe std.RuntimeNode._Node** GetAtgNodeFourLink(std.RuntimeNode._Node* _Pnode)
    {
        std.RuntimeNode._Node** link = (std.RuntimeNode._Node**)((nint)_Pnode + 4);
        return link;
    }

    internal static unsafe std.RuntimeNode._Node** GetAtgNodeEightLink(std.RuntimeNode._Node* _Pnode)
    {
        std.RuntimeNode._Node** link = (std.RuntimeNode._Node**)((nint)_Pnode + 8);
        return link;
    }

    internal static unsafe std.RuntimeNode* InitAtgContainer(std.RuntimeNode* container, std.RuntimeComparer* _Parg, std.asn* _Al)
    {
        nmw((std.atp*)container, *_Parg);
        nom((std.atf*)((nint)container + 12), _Al);
        AssignAsn((std.asn*)((nint)container + 13), _Al);
        return container;
    }

    internal static unsafe std.RuntimeNode._Node* AllocateAtgNodes(std.atf* allocator, uint _Count)
    {
        std.RuntimeNode._Node* nodes = non(_Count, 0);
        return nodes;
    }

    /// <summary>
    /// Same reset as ClearSaList for the keyed map. The node from nna's slot is passed to nmx, then
    /// the head links are restored and the count is zeroed.
    /// </summary>
    internal static unsafe void ClearAhhList(std.KeyedMapBase* map)
    {
        nmx(map, *nna(map));
        *(int*)nna(map) = *(int*)((nint)map + 4);
        *(int*)mjc(map) = *(int*)((nint)map + 4);
        *(int*)nmz(map) = *(int*)((nint)map + 4);
        *(int*)((nint)map + 8) = 0;
    }

    /// <summary>
    /// Byte offset 28 of a HashKeyNode node. AdvanceTreeIterator reads the nil flag at 29.
    /// </summary>
    internal static unsafe sbyte* GetAhlNodeValue(std.HashKeyNode._Node* _Pnode)
    {
        sbyte* value = (sbyte*)((nint)_Pnode + 28);
        return value;
    }

    /// <summary>
    /// Copies the case-insensitive comparer into the container through nnd, then sets up the
    /// allocator slots at offsets 12 and 13.
    /// </summary>
    internal static unsafe std.HashKeyNode* InitAhlComparer(std.HashKeyNode* container, CiStringComparerNoCase* _Parg, std.asr* _Al)
    {
        nnd((std.atq*)container, *_Parg);
        noq((std.ath*)((nint)container + 12), _Al);
        AssignAsr((std.asr*)((nint)container + 13), _Al);
        return container;
    }

    internal static unsafe std.HashKeyNode._Node* AllocateAhlNodes(std.ath* allocator, uint _Count)
    {
        std.HashKeyNode._Node* nodes = nor(_Count, 0);
        return nodes;
    }
}
