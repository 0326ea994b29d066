/*
 * Low-level helpers that act on raw native object layouts through fixed byte offsets. They cover
 * wide and narrow string buffers with an inline small buffer, a node-based list of device tags, an
 * ordered tree iterator, and COM, ATL, handle and registry-key value holders. Alarm device and tag
 * accessors also read or return fixed fields. Most methods are thin wrappers that forward to one
 * another, so a copy or erase passes through several layers before reaching a memory primitive.
 * Objects share layout rules, not state: string length sits at offset 16, capacity at 20 and
 * allocator at 24, and a list keeps its head at 0, count at 4 and allocator at 8.
 */
using Torleren.Platform.PSI.Interfaces;

internal partial class Module1
{
    /// <summary>
    /// Copies the exception pointer from source into target through the runtime copy routine and
    /// returns target, so assignments can be chained.
    /// </summary>
    internal static unsafe std._Exception_ptr* AssignExceptionPtr(std._Exception_ptr* target, std._Exception_ptr* source)
    {
        __ExceptionPtrCopy(target, source);
        return target;
    }

    /// <summary>
    /// Placement helper: it allocates nothing and returns the caller's storage unchanged, so the
    /// object is built in memory the caller already owns.
    /// </summary>
    internal static unsafe void* PlaceObject(uint size, void* where)
    {
        return where;
    }

    /// <summary>
    /// Matching release for placement construction; the storage stays owned by the caller, so
    /// nothing is freed here.
    /// </summary>
    internal static unsafe void delete(void* pointer, void* where)
    {
    }

    /// <summary>
    /// Count is in wide characters, so it is doubled to a byte count before the raw copy; for
    /// example, 5 characters copy 10 bytes. The ranges must not overlap; use wmemmove when they
    /// might.
    /// </summary>
    internal static unsafe char* wmemcpy(char* destination, char* source, uint count)
    {
        return (char*)CopyMemory(destination, source, count * 2u);
    }

    /// <summary>
    /// Overlap-tolerant version of wmemcpy with the same character-to-byte doubling, used when
    /// shifting text inside one buffer.
    /// </summary>
    internal static unsafe char* wmemmove(char* destination, char* source, uint count)
    {
        return (char*)memmove(destination, source, count * 2u);
    }

    internal static unsafe char* CopyWideRange(char* destination, char* source, uint count)
    {
        return wmemcpy(destination, source, count);
    }

    internal static unsafe char* MoveWideRange(char* destination, char* source, uint count)
    {
        return wmemmove(destination, source, count);
    }

    internal static unsafe void AssignWideChar(char* left, char* right)
    {
        *left = *right;
    }

    internal static unsafe void BindIteratorContainer(std._Iterator_base0* iterator, void* container)
    {
    }

    /// <summary>
    /// Both 4-byte words of the target are zeroed first, so the state adoption that follows never
    /// sees leftover data in them.
    /// </summary>
    internal static unsafe std._Iterator_base12* CopyIteratorState(std._Iterator_base12* target, std._Iterator_base12* source)
    {
        *(int*)target = 0;
        *(int*)((byte*)target + 4) = 0;
        AdoptIteratorState(target, source);
        return target;
    }

    /// <summary>
    /// With a null parent the iterator is left unchanged; otherwise it takes the proxy pointer
    /// stored in the container's first word.
    /// </summary>
    internal static unsafe void AttachIteratorProxy(std._Iterator_base12* iterator, std._Container_base12* parent)
    {
        if (parent != null)
        {
            std._Container_proxy* proxy = *(std._Container_proxy**)parent;
            *(std._Container_proxy**)iterator = proxy;
        }
    }

    internal static unsafe std.IdentityHolder* CopyAssignIdentity(std.IdentityHolder* target, std.IdentityHolder* source)
    {
        return target;
    }

    internal static unsafe void DestroyRuntimeError(std.runtime_error* error)
    {
        ReleaseException((std.exception*)error);
    }

    /// <summary>
    /// The facet pointer in the source's first word is copied into the target's first word before
    /// the target's facet is passed to DestroyLocale.
    /// </summary>
    internal static unsafe std.locale* AssignLocale(std.locale* target, std.locale* source)
    {
        *(std.locale.facet**)target = *(std.locale.facet**)source;
        DestroyLocale(*(std.locale.facet**)target);
        return target;
    }

    internal static unsafe void DestroySystemError(std.system_error* error)
    {
        DestroyRuntimeError((std.runtime_error*)error);
    }

    internal static unsafe void DestroyIosFailure(std.ios_base.failure* failure)
    {
        DestroySystemError((std.system_error*)failure);
    }

    /// <summary>
    /// Stores the HRESULT in the exception's first 4 bytes, its only field here, and returns the
    /// same object.
    /// </summary>
    internal static unsafe ATL.CAtlException* InitAtlException(ATL.CAtlException* exception, int hr)
    {
        *(int*)exception = hr;
        return exception;
    }

    /// <summary>
    /// Deletes the Win32 critical section embedded at the start of the wrapper and always reports
    /// 0.
    /// </summary>
    internal static unsafe int ReleaseCriticalSection(ATL.CComCriticalSection* section)
    {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)section);
        return 0;
    }

    /// <summary>
    /// Hands the source's first pointer-sized word to SetComValue on the target; the target's
    /// holder logic decides what happens to any value it held before.
    /// </summary>
    internal static unsafe ATL.ComValueHolder* AssignFromValue(ATL.ComValueHolder* target, ATL.ComValueHolder* source)
    {
        SetComValue((ATL.ComValueBase*)target, *(void**)source);
        return target;
    }

    /// <summary>
    /// Reads the source's interface pointer and assigns it through AssignComPointer, so reference
    /// handling follows SetComPointer.
    /// </summary>
    internal static unsafe ATL.ComHandleHolder* AssignFromHandle(ATL.ComHandleHolder* target, ATL.ComHandleHolder* source)
    {
        AssignComPointer((ATL.ComPointerHolder*)target, *(IUnknown**)source);
        return target;
    }

    internal static unsafe void DestroyComPointer(ATL.ComPointerHolder* holder)
    {
        ReleaseComPointerBase((ATL.ComPointerBase*)holder);
    }

    /// <summary>
    /// The copy is made before the check: a null result is a failure only when the source held a
    /// string. An empty source legally gives a null copy, while a non-empty source giving null
    /// means the allocation failed, and the out-of-memory error is raised.
    /// </summary>
    internal static unsafe ATL.BstrWrapper* AssignBstr(ATL.BstrWrapper* target, ATL.BstrWrapper* source)
    {
        const int OutOfMemory = -2147024882;
        *(char**)target = CloneBstr(source);
        if (!IsBstrEmpty(source) && IsBstrEmpty(target))
        {
            ThrowComError(OutOfMemory);
        }
        return target;
    }

    /// <summary>
    /// Uses the byte-length allocator with the source's byte length, so the copy keeps the exact
    /// bytes, including any embedded nulls. An empty wrapper yields null without calling the
    /// allocator.
    /// </summary>
    internal static unsafe char* CloneBstr(ATL.BstrWrapper* bstr)
    {
        if (IsBstrEmpty(bstr))
        {
            return null;
        }
        char* text = *(char**)bstr;
        return SysAllocStringByteLen((sbyte*)text, SysStringByteLen(text));
    }

    internal static unsafe bool IsBstrEmpty(ATL.BstrWrapper* bstr)
    {
        return *(char**)bstr == null;
    }

    /// <summary>
    /// The type field is zeroed before copying so that VariantCopy, which first clears its
    /// destination, finds an empty variant instead of leftover memory.
    /// </summary>
    internal static unsafe ATL.CComVariant* AssignVariant(ATL.CComVariant* target, ATL.CComVariant* source)
    {
        *(short*)target = 0;
        CopyVariantOrError(target, (tagVARIANT*)source);
        return target;
    }

    internal static unsafe int CopyVariantValue(ATL.CComVariant* variant, tagVARIANT* source)
    {
        return VariantCopy((tagVARIANT*)variant, source);
    }

    /// <summary>
    /// When the copy fails, the variant is rewritten to hold the failure before the throw: type
    /// code 10 goes into the type field and the negative HRESULT into the value field at offset 8.
    /// The caller is then never left with a half-copied variant.
    /// </summary>
    internal static unsafe void CopyVariantOrError(ATL.CComVariant* variant, tagVARIANT* source)
    {
        int hr = CopyVariantValue(variant, source);
        if (hr < 0)
        {
            *(short*)variant = 10;
            *(int*)((byte*)variant + 8) = hr;
            ThrowComError(hr);
        }
    }

    /// <summary>
    /// Ownership moves rather than being shared. The target is nulled and then takes the source's
    /// value, and DetachHandle leaves the source null, so only one wrapper owns the handle
    /// afterwards.
    /// </summary>
    internal static unsafe ATL.CHandle* AssignHandle(ATL.CHandle* target, ATL.CHandle* source)
    {
        *(void**)target = null;
        SetHandleValue(target, DetachHandle(source));
        return target;
    }

    internal static unsafe void SetHandleValue(ATL.CHandle* handle, void* value)
    {
        *(void**)handle = value;
    }

    /// <summary>
    /// Reads the stored handle, then clears the slot so this wrapper no longer refers to it; the
    /// caller becomes responsible for the returned value.
    /// </summary>
    internal static unsafe void* DetachHandle(ATL.CHandle* handle)
    {
        void* value = *(void**)handle;
        *(void**)handle = null;
        return value;
    }

    internal static unsafe ATL.CAtlReleaseManagedClassFactories* ClassFactoryReleaser(ATL.CAtlReleaseManagedClassFactories* releaser)
    {
        return releaser;
    }

    /// <summary>
    /// Moves the key from source to target. DetachRegKey clears the source's key and its two 4-byte
    /// fields at offsets 4 and 8, and AttachRegKey then stores the key in the target and resets the
    /// same two fields to zero.
    /// </summary>
    internal static unsafe ATL.CRegKey* AssignRegKey(ATL.CRegKey* target, ATL.CRegKey* source)
    {
        *(HKEY__**)target = null;
        *(int*)((byte*)target + 4) = *(int*)((byte*)source + 4);
        *(int*)((byte*)target + 8) = *(int*)((byte*)source + 8);
        AttachRegKey(target, DetachRegKey(source));
        return target;
    }

    /// <summary>
    /// Leaves the wrapper fully empty: key null and both following 4-byte fields zero.
    /// </summary>
    internal static unsafe HKEY__* DetachRegKey(ATL.CRegKey* regKey)
    {
        HKEY__* key = *(HKEY__**)regKey;
        *(HKEY__**)regKey = null;
        *(int*)((byte*)regKey + 4) = 0;
        *(int*)((byte*)regKey + 8) = 0;
        return key;
    }

    internal static unsafe void AttachRegKey(ATL.CRegKey* regKey, HKEY__* key)
    {
        *(HKEY__**)regKey = key;
        *(int*)((byte*)regKey + 4) = 0;
        *(int*)((byte*)regKey + 8) = 0;
    }

    internal static unsafe void UpdatePolledTimestamp(AlarmDevicePolledItem* item, long timeNow)
    {
    }

    /// <summary>
    /// The element count of a wide string buffer is stored as a 32-bit value at byte offset 16.
    /// </summary>
    internal static unsafe uint GetStringSize(std.StringBuffer* text)
    {
        return (uint)*(int*)((byte*)text + 16);
    }

    internal static unsafe ATL.ComPointerHolder* AssignComPointer(ATL.ComPointerHolder* holder, IUnknown* pointer)
    {
        SetComPointer((ATL.ComPointerBase*)holder, pointer);
        return holder;
    }

    /// <summary>
    /// Both list-start builders read the node pointer at offset 4. This one follows that node's
    /// offset-0 slot and starts there, while InitListFromOffset starts at the node itself.
    /// </summary>
    internal static unsafe std.ListIterator2* InitListFromHead(std.ListHeadHolder* list, std.ListIterator2* result)
    {
        InitIteratorFromNode(result, *GetHeadNodeSlot(list), (std.ListIteratorBase*)list);
        return result;
    }

    internal static unsafe std.ListIterator2* InitListFromOffset(std.ListHeadHolder* list, std.ListIterator2* result)
    {
        InitIteratorFromNode(result, *(std.SubscriptionTree._Node**)((byte*)list + 4), (std.ListIteratorBase*)list);
        return result;
    }

    internal static unsafe uint GetListSize(std.FpSourceValue* list)
    {
        return (uint)*(int*)((byte*)list + 4);
    }

    /// <summary>
    /// The head sentinel is relinked to itself and the count zeroed before any node is freed, so
    /// the list is already a valid empty list during the loop. The first real node is saved
    /// beforehand because relinking overwrites the head's forward link. Each node's next pointer is
    /// read before the node is freed.
    /// </summary>
    internal static unsafe void ClearList(std.FpSourceValue* list)
    {
        std.ListBase._Node* head = *(std.ListBase._Node**)list;
        std.ListBase._Node* node = *GetNodeForwardLink(head);
        *GetNodeForwardLink(head) = head;
        *GetNodePrevLink(head) = head;
        *(int*)((byte*)list + 4) = 0;
        while (node != head)
        {
            std.ListBase._Node* next = *GetNodeForwardLink(node);
            DestroyNodeAt((std.NodeAllocator2*)((byte*)list + 8), node);
            FreeListNodeStorage((std.NodeAllocator2*)((byte*)list + 8), node, 1u);
            node = next;
        }
    }

    /// <summary>
    /// Removes every node whose stored tag equals the given one, not just the first match, and
    /// decrements the count stored at offset 4 once per removal. The next node is fetched before
    /// unlinking so the walk continues safely; a tag that is absent leaves the list unchanged.
    /// </summary>
    internal static unsafe void RemoveDeviceTag(std.FpSourceValue* list, DeviceTag** value)
    {
        DeviceTag* device = *value;
        std.ListBase._Node* head = *(std.ListBase._Node**)list;
        std.ListBase._Node* node = *GetNodeForwardLink(head);
        while (node != head)
        {
            if (*GetNodeDeviceSlot(node) == device)
            {
                std.ListBase._Node* previous = *GetNodePrevLink(node);
                std.ListBase._Node* removed = node;
                node = *GetNodeForwardLink(node);
                *GetNodeForwardLink(previous) = node;
                *GetNodePrevLink(node) = previous;
                DestroyNodeAt((std.NodeAllocator2*)((byte*)list + 8), removed);
                FreeListNodeStorage((std.NodeAllocator2*)((byte*)list + 8), removed, 1u);
                *(int*)((byte*)list + 4) = *(int*)((byte*)list + 4) - 1;
            }
            else
            {
                node = *GetNodeForwardLink(node);
            }
        }
    }

    /// <summary>
    /// The subscription pointer lives at byte offset 12 of the tree node that the iterator's first
    /// word points to.
    /// </summary>
    internal static unsafe PolledDeviceSubscription** GetSubscriptionSlot(std.ListIterator2* iterator)
    {
        return GetNodeValueSlot(*(std.SubscriptionTree._Node**)iterator);
    }

    /// <summary>
    /// Advancing is done by NormalizeIterator, which moves the stored node pointer in place.
    /// </summary>
    internal static unsafe std.ListIterator2* IncrementIterator(std.ListIterator2* iterator)
    {
        NormalizeIterator((std.TreeIterator5*)iterator);
        return iterator;
    }

    internal static unsafe bool IteratorNotEqual(std.ListIterator2* left, std.ListIterator2* right)
    {
        return !IteratorEquals(left, right);
    }

    internal static unsafe std.PlaceholderType* CopyAssignPlaceholder(std.PlaceholderType* target, std.PlaceholderType* source)
    {
        return target;
    }

    /// <summary>
    /// Clamps the requested count to what remains after offset. For example, a 10-character source
    /// with offset 3 and count 100 gives length 7, and an offset past the end throws before
    /// anything changes. Self-assignment cannot copy from a buffer it is overwriting, so it erases
    /// the tail after offset+length and then the first offset characters.
    /// </summary>
    internal static unsafe std.StringBuffer* AssignSubstring(std.StringBuffer* target, std.StringBuffer* source, uint offset, uint count)
    {
        if (GetStringSize(source) < offset)
        {
            ThrowWideOutOfRange(target);
        }

        uint length = GetStringSize(source) - offset;
        if (count < length)
        {
            length = count;
        }

        if (target == source)
        {
            EraseRange(target, offset + length, WideNpos);
            EraseRange(target, 0u, offset);
        }
        else if (ReserveCapacity(target, length, false))
        {
            CopyWideRange(GetWideBuffer(target), GetWideData(source) + offset, length);
            SetWideLength(target, length);
        }

        return target;
    }

    /// <summary>
    /// A capacity of 8 or more means the text lives on the heap and the object's first word is a
    /// pointer to it. The pointer is saved first because copying the kept characters into the
    /// inline storage at offset 0 overwrites that word. The heap block (capacity + 1 characters) is
    /// freed only after the copy. Capacity is then reset to 7, the inline limit.
    /// </summary>
    internal static unsafe void ResizeStringBuffer(std.StringBuffer* text, bool built, uint newSize)
    {
        if (built && 8u <= (uint)*(int*)((byte*)text + 20))
        {
            char* heapBuffer = *(char**)text;
            if (0u < newSize)
            {
                CopyWideRange((char*)text, heapBuffer, newSize);
            }

            FreeStringBuffer((std.StringAllocator*)((byte*)text + 24), heapBuffer, (uint)(*(int*)((byte*)text + 20) + 1));
        }

        *(int*)((byte*)text + 20) = 7;
        SetWideLength(text, newSize);
    }

    internal static unsafe std.BufferBase* InitWithAllocator(std.BufferBase* buffer, std.StringAllocator* allocator)
    {
        AssignAllocator((std.StringAllocator*)((byte*)buffer + 24), allocator);
        return buffer;
    }

    internal static unsafe void DisposeEmptyBase(std.BufferBase* buffer)
    {
    }

    internal static unsafe std.StringAllocator* AssignAllocator(std.StringAllocator* target, std.StringAllocator* source)
    {
        return target;
    }

    internal static unsafe std.SubscriptionTree._Node** GetHeadNodeSlot(std.ListHeadHolder* list)
    {
        // Reads the node stored at the list object's offset 4 and returns that node's offset-0
        // slot.
        return GetNodeHeadSlot(*(std.SubscriptionTree._Node**)((byte*)list + 4));
    }

    /// <summary>
    /// Subscription pointers are stored at byte offset 12 in each tree node.
    /// </summary>
    internal static unsafe PolledDeviceSubscription** GetNodeValueSlot(std.SubscriptionTree._Node* node)
    {
        return (PolledDeviceSubscription**)((byte*)node + 12);
    }

    internal static unsafe std.CopyTarget* MakeListIterator(std.FpSourceValue* list, std.CopyTarget* result)
    {
        // Builds an iterator positioned at the head sentinel stored in the list's first word.
        InitTreeIteratorFrom(result, *(std.ListBase._Node**)list, (std.FpSource*)list);
        return result;
    }

    internal static unsafe void ClearListAll(std.FpSourceValue* list)
    {
        ClearList(list);
    }

    internal static unsafe void FreeListNode(std.FpSource* source)
    {
        // Frees the node whose pointer is in the first word of the list object, using the
        // allocator at offset 8.
        FreeListNodeStorage((std.NodeAllocator2*)((byte*)source + 8), *(std.ListBase._Node**)source, 1u);
    }

    /// <summary>
    /// Offset 0 of a list node holds the forward link and offset 4 the backward link; all unlinking
    /// code relies on this layout.
    /// </summary>
    internal static unsafe std.ListBase._Node** GetNodeForwardLink(std.ListBase._Node* node)
    {
        return (std.ListBase._Node**)node;
    }

    internal static unsafe std.ListBase._Node** GetNodePrevLink(std.ListBase._Node* node)
    {
        return (std.ListBase._Node**)((byte*)node + 4);
    }

    internal static unsafe std.TreeAllocator* CopyAllocator(std.TreeAllocator* allocator)
    {
        return allocator;
    }

    internal static unsafe std.TreeAllocator* CopyAllocator(std.TreeAllocator* target, std.TreeAllocator* source)
    {
        return target;
    }

    /// <summary>
    /// Storage goes back through delete regardless of count or allocator.
    /// </summary>
    internal static unsafe void FreeListNodeStorage(std.NodeAllocator2* allocator, std.ListBase._Node* node, uint count)
    {
        delete(node);
    }

    internal static unsafe std.ListIterator2* InitIteratorFromNode(std.ListIterator2* iterator, std.SubscriptionTree._Node* node, std.ListIteratorBase* list)
    {
        InitTreeIterator((std.TreeIterator5*)iterator, node, list);
        return iterator;
    }

    /// <summary>
    /// Two iterators are equal when their first pointer-sized words, the current node, match; the
    /// container binding is not compared.
    /// </summary>
    internal static unsafe bool IteratorEquals(std.ListIterator2* left, std.ListIterator2* right)
    {
        return *(void**)left == *(void**)right;
    }

    /// <summary>
    /// Moves the iterator to the next node in order. On a node whose flag at offset 17 is zero, it
    /// first tries the slot at offset 8: if that node is real, it descends to the leftmost node
    /// beneath it via FindMinNode. Otherwise it climbs through the slot at offset 4 while the
    /// current node is the offset-8 child of the node above it, and stops at the first ancestor
    /// reached from the other side, or at a flagged node. On a node already flagged nonzero, the
    /// iterator does not move.
    /// </summary>
    internal static unsafe std.TreeIterator5* NormalizeIterator(std.TreeIterator5* iterator)
    {
        std.SubscriptionTree._Node** current = (std.SubscriptionTree._Node**)iterator;
        if (*GetNodeIsNilFlag(*current) == 0)
        {
            if (*GetNodeIsNilFlag(*GetNodeRightSlot(*current)) == 0)
            {
                *current = FindMinNode(*GetNodeRightSlot(*current));
            }
            else
            {
                std.SubscriptionTree._Node* parent;
                while (true)
                {
                    parent = *GetNodeLeftSlot(*current);
                    if (*GetNodeIsNilFlag(parent) != 0 || *current != *GetNodeRightSlot(parent))
                    {
                        break;
                    }

                    *current = parent;
                }

                *current = parent;
            }
        }

        return iterator;
    }

    /// <summary>
    /// Count is clamped to the characters after offset, and the tail is shifted down over the
    /// removed part. For example, size 10, offset 2 and count 3 move 5 characters from position 5
    /// to 2 and leave length 7; count 100 at offset 2 moves nothing and leaves length 2. An offset
    /// beyond size throws.
    /// </summary>
    internal static unsafe std.StringBuffer* EraseRange(std.StringBuffer* text, uint offset, uint count)
    {
        uint size = GetStringSize(text);
        if (size < offset)
        {
            ThrowWideOutOfRange(text);
        }

        if (size - offset < count)
        {
            count = size - offset;
        }

        if (0u < count)
        {
            char* data = GetWideBuffer(text);
            MoveWideRange(data + offset, data + offset + count, size - offset - count);
            SetWideLength(text, size - count);
        }

        return text;
    }

    /// <summary>
    /// Checks the size limit first, then either grows the buffer when newSize exceeds the capacity
    /// at offset 20, or, when trimming is requested and newSize is under 8, moves the text back
    /// inline. The result tells callers whether there is anything to copy: asking for 0 sets the
    /// length to 0 and returns false.
    /// </summary>
    internal static unsafe bool ReserveCapacity(std.StringBuffer* text, uint newSize, bool trim)
    {
        if (GetMaxStringSize(text) < newSize)
        {
            ThrowWideLengthError(text);
        }

        if ((uint)*(int*)((byte*)text + 20) < newSize)
        {
            GrowStringBuffer(text, newSize, GetStringSize(text));
        }
        else if (trim && newSize < 8u)
        {
            uint size = GetStringSize(text);
            ResizeStringBuffer(text, true, newSize < size ? newSize : size);
        }
        else if (newSize == 0u)
        {
            SetWideLength(text, 0u);
        }

        return 0u < newSize;
    }

    internal static unsafe void FreeStringBuffer(std.StringAllocator* allocator, char* buffer, uint count)
    {
        delete(buffer);
    }

    /// <summary>
    /// A nonzero byte at offset 17 marks a node as not holding a value; traversal stops at such
    /// nodes.
    /// </summary>
    internal static unsafe sbyte* GetNodeIsNilFlag(std.SubscriptionTree._Node* node)
    {
        return (sbyte*)((byte*)node + 17);
    }

    internal static unsafe std.SubscriptionTree._Node** GetNodeHeadSlot(std.SubscriptionTree._Node* node)
    {
        return (std.SubscriptionTree._Node**)node;
    }

    internal static unsafe std.SubscriptionTree._Node** GetNodeLeftSlot(std.SubscriptionTree._Node* node)
    {
        return (std.SubscriptionTree._Node**)((byte*)node + 4);
    }

    internal static unsafe std.SubscriptionTree._Node** GetNodeRightSlot(std.SubscriptionTree._Node* node)
    {
        return (std.SubscriptionTree._Node**)((byte*)node + 8);
    }

    /// <summary>
    /// Follows each node's offset-0 slot until the node found there is flagged at offset 17, and
    /// returns the last real node on that path.
    /// </summary>
    internal static unsafe std.SubscriptionTree._Node* FindMinNode(std.SubscriptionTree._Node* node)
    {
        while (*GetNodeIsNilFlag(*GetNodeHeadSlot(node)) == 0)
        {
            node = *GetNodeHeadSlot(node);
        }

        return node;
    }

    /// <summary>
    /// The node allocator sits at offset 8 of the list and the element allocator at offset 9; both
    /// are initialised from the same source allocator.
    /// </summary>
    internal static unsafe std.ListBase* InitTreeWithAllocator(std.ListBase* list, std.TreeAllocator* allocator)
    {
        CopyNodeAllocator((std.NodeAllocator2*)((byte*)list + 8), allocator);
        CopyAllocator((std.TreeAllocator*)((byte*)list + 9), allocator);
        return list;
    }

    internal static unsafe std.ListBase._Node* AllocateHeadNode(std.NodeAllocator2* allocator, uint count)
    {
        return AllocateNodes(count, null);
    }

    internal static unsafe std.TreeIterator5* InitTreeIterator(std.TreeIterator5* iterator, std.SubscriptionTree._Node* node, std.ListIteratorBase* list)
    {
        *(std.SubscriptionTree._Node**)iterator = node;
        BindIteratorContainer((std._Iterator_base0*)iterator, list);
        return iterator;
    }

    internal static unsafe std.CopyTarget* InitTreeIteratorFrom(std.CopyTarget* iterator, std.ListBase._Node* node, std.FpSource* list)
    {
        InitTreeIteratorBase((std.DeviceTagIterator*)iterator, node, list);
        return iterator;
    }

    internal static unsafe std.ListBase._Node* GetIteratorNode(std.TreeIteratorNode* iterator)
    {
        return *(std.ListBase._Node**)iterator;
    }

    /// <summary>
    /// One element is held back from the allocator maximum: 2147483647 gives a limit of 2147483646
    /// characters, and a maximum of 0 or 1 yields 1.
    /// </summary>
    internal static unsafe uint GetMaxStringSize(std.StringBuffer* text)
    {
        uint maxCount = GetMaxAllocCount((std.StringAllocator*)((byte*)text + 24));
        return maxCount <= 1u ? 1u : maxCount - 1u;
    }

    internal static unsafe uint GetMaxListSize(std.FpSourceValue* list)
    {
        // Reads the list's element limit from the allocator at offset 9; the limit used is
        // 1073741823.
        return GetMaxElementCount((std.TreeAllocator*)((byte*)list + 9));
    }

    /// <summary>
    /// Each list node stores its device tag pointer at byte offset 8, after the two links.
    /// </summary>
    internal static unsafe DeviceTag** GetNodeDeviceSlot(std.ListBase._Node* node)
    {
        return (DeviceTag**)((byte*)node + 8);
    }

    internal static unsafe std.DeviceTagIterator* InitTreeIteratorBase(std.DeviceTagIterator* iterator, std.ListBase._Node* node, std.FpSource* list)
    {
        InitTreeIteratorNode((std.TreeIteratorNode*)iterator, node, list);
        return iterator;
    }

    internal static unsafe char* AllocateStringBuffer(std.StringAllocator* allocator, uint count)
    {
        return AllocateChars(count, null);
    }

    /// <summary>
    /// The guard maps a zero maximum to 1, so callers never see a zero limit.
    /// </summary>
    internal static unsafe uint GetMaxAllocCount(std.StringAllocator* allocator)
    {
        uint count = 2147483647u;
        return 0u < count ? count : 1u;
    }

    internal static unsafe uint GetMaxElementCount(std.TreeAllocator* allocator)
    {
        uint count = 1073741823u;
        return 0u < count ? count : 1u;
    }

    internal static unsafe std.TreeIteratorNode* InitTreeIteratorNode(std.TreeIteratorNode* iterator, std.ListBase._Node* node, std.FpSource* list)
    {
        *(std.ListBase._Node**)iterator = node;
        BindIteratorContainer((std._Iterator_base0*)iterator, list);
        return iterator;
    }

    internal static unsafe void DestroyNodeAt(std.NodeAllocator2* allocator, std.ListBase._Node* node)
    {
        DestroyNodeStorage(allocator, node);
    }

    internal static unsafe DeviceTag** ReturnDeviceTagSlot(DeviceTag** value)
    {
        return value;
    }

    /// <summary>
    /// The source slot passes unchanged through ForwardDeviceTagSlot and ConstructDeviceTagAt
    /// before ConstructDeviceTagValue writes the destination.
    /// </summary>
    internal static unsafe void ConstructDeviceTag(std.TreeAllocator* allocator, DeviceTag** destination, DeviceTag** source)
    {
        ConstructDeviceTagAt(allocator, destination, ForwardDeviceTagSlot(source));
    }

    internal static unsafe std.NodeAllocator2* CopyNodeAllocator(std.NodeAllocator2* target, std.TreeAllocator* source)
    {
        return target;
    }

    internal static unsafe void ConstructDeviceTagAt(std.TreeAllocator* allocator, DeviceTag** slot, DeviceTag** value)
    {
        ConstructDeviceTagValue(slot, value);
    }

    internal static unsafe void DestroyNodeStorage(std.NodeAllocator2* allocator, std.ListBase._Node* node)
    {
        DestroyNodeNoOp(node);
    }

    internal static unsafe DeviceTag** ForwardDeviceTagSlot(DeviceTag** value)
    {
        return value;
    }

    internal static unsafe void DestroyNodeNoOp(std.ListBase._Node* node)
    {
    }

    /// <summary>
    /// Each of these wrappers forwards directly to the named C runtime or memory routine with the
    /// same arguments.
    /// </summary>
    internal static unsafe uint GetWideLength(char* text)
    {
        return wcslen(text);
    }

    internal static unsafe int CompareBytes(sbyte* first, sbyte* second, uint count)
    {
        return memcmp(first, second, count);
    }

    internal static unsafe uint GetNarrowLength(sbyte* text)
    {
        return strlen(text);
    }

    internal static unsafe sbyte* CopyBytes(sbyte* destination, sbyte* source, uint count)
    {
        return (sbyte*)CopyMemory(destination, source, count);
    }

    internal static unsafe sbyte* MoveBytes(sbyte* destination, sbyte* source, uint count)
    {
        return (sbyte*)memmove(destination, source, count);
    }

    internal static unsafe void AssignByte(sbyte* left, sbyte* right)
    {
        *left = *right;
    }

    internal static unsafe void ShutdownIODevice(AlarmIODevice* device)
    {
    }

    /// <summary>
    /// These device state queries return fixed answers regardless of the device: not online,
    /// writable, not suspended and enabled.
    /// </summary>
    internal static unsafe bool IsDeviceOnline(AlarmIODevice* device)
    {
        return false;
    }

    internal static unsafe bool IsDeviceWritable(AlarmIODevice* device)
    {
        return true;
    }

    internal static unsafe bool IsDeviceSuspended(AlarmIODevice* device)
    {
        return false;
    }

    internal static unsafe bool IsDeviceEnabled(AlarmIODevice* device)
    {
        return true;
    }

    /// <summary>
    /// Assigns the device in three parts: the PolledDevice portion first, then the tracked buffer
    /// at offset 113 and the wide string at offset 129.
    /// </summary>
    internal static unsafe AlarmIODevice* AssignAlarmIODevice(AlarmIODevice* target, AlarmIODevice* source)
    {
        AssignPolledDeviceCopy((PolledDevice*)target, (PolledDevice*)source);
        CopyTrackedBuffer((std.TrackedBufferBase*)((byte*)target + 113), (std.TrackedBufferBase*)((byte*)source + 113));
        AssignStringValue((std.StringBuffer*)((byte*)target + 129), (std.StringBuffer*)((byte*)source + 129));
        return target;
    }

    /// <summary>
    /// Runs the destructor every time, but frees the object's memory only when bit 0 of flags is
    /// set, so the same routine serves objects that the caller frees itself.
    /// </summary>
    internal static unsafe void* DestroyAlarmIODevice(AlarmIODevice* device, uint flags)
    {
        DestructIODevice(device);
        if ((flags & 1u) != 0u)
        {
            delete(device);
        }

        return device;
    }

    internal static unsafe void DestroyTrackedBuffer(std.TrackedBufferBase* buffer)
    {
        DestroyRuntimeTree((std.RuntimeTree*)buffer);
    }

    internal static unsafe void DestroyLeafHandle(std.FacetHolderBase* holder)
    {
        DestroyFacetHolder((std.FacetHolder*)holder);
    }

    internal static unsafe void DestroySequenceHolder(std.LeafHolderBase* holder)
    {
        DestroyLeafHolder((std.LeafHolder*)holder);
    }

    internal static unsafe void DestroyQueueHandle(std.PairHolderBase* holder)
    {
        DestroyPairHolder((std.PairHolder*)holder);
    }

    internal static unsafe void DestroyDequeHandle(std.SequenceHolderBase* holder)
    {
        DestroyPolledItemTree((std.PolledItemTree*)holder);
    }

    internal static unsafe void DestroyStackHandle(std.DequeHolderBase* holder)
    {
        DestroyDequeHolder((std.DequeHolder*)holder);
    }

    /// <summary>
    /// The tag's own address, widened to 64 bits, is used as its identifier.
    /// </summary>
    internal static unsafe long GetTagAddress(AlarmDevicePropTag* tag)
    {
        return (long)tag;
    }

    internal static unsafe ITagDefinition.DataType* GetTagDataType(AlarmDevicePropTag* tag)
    {
        return (ITagDefinition.DataType*)((byte*)tag + 64);
    }

    /// <summary>
    /// The stored size at offset 24 is multiplied by 8 and truncated to 16 bits; for example, a
    /// stored 4 gives 32.
    /// </summary>
    internal static unsafe short GetTagBitWidth(AlarmDevicePropTag* tag)
    {
        return (short)(*(int*)((byte*)tag + 24) * 8);
    }

    internal static unsafe ushort GetTagFlags(AlarmDevicePropTag* tag)
    {
        return 0;
    }

    /// <summary>
    /// Maps one stored type value to another: a 5 at offset 64 gives 518, and anything else gives
    /// 6.
    /// </summary>
    internal static unsafe int GetTagTypeCode(AlarmDevicePropTag* tag)
    {
        return 5 == *(int*)((byte*)tag + 64) ? 518 : 6;
    }

    internal static unsafe float GetTagDefault(AlarmDevicePropTag* tag)
    {
        return 0f;
    }

    internal static unsafe bool IsTagCached(AlarmDevicePropTag* tag)
    {
        return false;
    }

    internal static unsafe long GetTagTimestamp(AlarmDevicePropTag* tag)
    {
        // Reads the 64-bit timestamp at offset 28, followed by the runtime pointer at 14 and the
        // 16-bit quality value at 18.
        return *(long*)((byte*)tag + 28);
    }

    internal static unsafe ALMRUNTIME* GetTagRuntime(AlarmDevicePropTag* tag)
    {
        return *(ALMRUNTIME**)((byte*)tag + 14);
    }

    internal static unsafe ushort GetTagQuality(AlarmDevicePropTag* tag)
    {
        return *(ushort*)((byte*)tag + 18);
    }

    /// <summary>
    /// The read-only flag is a single byte at offset 76; any nonzero byte reads back as true.
    /// </summary>
    internal static unsafe void SetTagReadOnly(AlarmDevicePropTag* tag, bool readOnly)
    {
        *(bool*)((byte*)tag + 76) = readOnly;
    }

    internal static unsafe bool IsTagReadOnly(AlarmDevicePropTag* tag)
    {
        return *((byte*)tag + 76) != 0;
    }

    /// <summary>
    /// Moves the runtime pointer from offset 14 to offset 84 and clears offset 14, so
    /// IsTagHandleNull then returns true. A null pointer leaves both fields untouched.
    /// </summary>
    internal static unsafe void ReleaseTagHandle(AlarmDevicePropTag* tag)
    {
        if (*(ALMRUNTIME**)((byte*)tag + 14) != null)
        {
            *(ALMRUNTIME**)((byte*)tag + 84) = *(ALMRUNTIME**)((byte*)tag + 14);
            *(ALMRUNTIME**)((byte*)tag + 14) = null;
        }
    }

    internal static unsafe bool IsTagHandleNull(AlarmDevicePropTag* tag)
    {
        return *(ALMRUNTIME**)((byte*)tag + 14) == null;
    }

    /// <summary>
    /// Passes the values at offsets 80 and 84 with the tag to UnsubscribeTag, then zeroes offset 84
    /// so the stored value is not passed again by a later call.
    /// </summary>
    internal static unsafe void ReleaseTagSubscription(AlarmDevicePropTag* tag)
    {
        UnsubscribeTag(*(int*)((byte*)tag + 80), *(int*)((byte*)tag + 84), tag);
        *(int*)((byte*)tag + 84) = 0;
    }

    /// <summary>
    /// These tag queries return constants, ignoring the tag: -1 for both indexes, 255 for the
    /// maximum priority and false for the alarm state.
    /// </summary>
    internal static unsafe short GetTagInvalidIndex(AlarmDevicePropTag* tag)
    {
        return -1;
    }

    internal static unsafe ushort GetTagMaxPriority(AlarmDevicePropTag* tag)
    {
        return 255;
    }

    internal static unsafe short GetTagDefaultIndex(AlarmDevicePropTag* tag)
    {
        return -1;
    }

    internal static unsafe bool IsTagAlarmed(AlarmDevicePropTag* tag)
    {
        return false;
    }

    internal static unsafe std.ElementPointer* AssignString(std.ElementPointer* target, std.ElementPointer* source)
    {
        return AssignStringFrom(target, source);
    }

    internal static unsafe std.ElementPointer* AssignString(std.ElementPointer* target, sbyte* text)
    {
        return AssignCString(target, text);
    }

    /// <summary>
    /// Narrow strings keep their length at byte offset 16, the same layout as the wide buffer.
    /// </summary>
    internal static unsafe uint GetStringLength(std.ElementPointer* text)
    {
        return (uint)*(int*)((byte*)text + 16);
    }

    /// <summary>
    /// Compares the whole of this string with the whole of the other, so a shared prefix is broken
    /// by length.
    /// </summary>
    internal static unsafe int CompareString(std.ElementPointer* text, std.ElementPointer* other)
    {
        return CompareStringRange(text, 0u, GetStringLength(text), GetNarrowData(other), GetStringLength(other));
    }

    internal static unsafe std.StringBuffer* AssignStringValue(std.StringBuffer* target, std.StringBuffer* source)
    {
        return AssignWideString(target, source);
    }

    internal static unsafe std.FacetHolderBase* AssignFacetHolder(std.FacetHolderBase* target, std.FacetHolderBase* source)
    {
        CopyFacetHolder((std.FacetHolder*)target, (std.FacetHolder*)source);
        return target;
    }

    internal static unsafe std.LeafHolderBase* AssignLeafHolder(std.LeafHolderBase* target, std.LeafHolderBase* source)
    {
        CopyLeafHolder((std.LeafHolder*)target, (std.LeafHolder*)source);
        return target;
    }

    internal static unsafe std.PairHolderBase* AssignPairHolder(std.PairHolderBase* target, std.PairHolderBase* source)
    {
        CopyPairHolder((std.PairHolder*)target, (std.PairHolder*)source);
        return target;
    }

    internal static unsafe std.SequenceHolderBase* AssignSequenceHolder(std.SequenceHolderBase* target, std.SequenceHolderBase* source)
    {
        CopyPolledItemTree((std.PolledItemTree*)target, (std.PolledItemTree*)source);
        return target;
    }

    internal static unsafe std.DequeHolderBase* AssignDequeHolder(std.DequeHolderBase* target, std.DequeHolderBase* source)
    {
        CopyDequeHolder((std.DequeHolder*)target, (std.DequeHolder*)source);
        return target;
    }

    internal static unsafe std.TrackedBufferBase* AssignTrackedBuffer(std.TrackedBufferBase* target, std.TrackedBufferBase* source)
    {
        AssignRuntimeTree((std.RuntimeTree*)target, (std.RuntimeTree*)source);
        return target;
    }

    internal static unsafe std.TrackedBufferBase* CopyTrackedBuffer(std.TrackedBufferBase* target, std.TrackedBufferBase* source)
    {
        CopyRuntimeTree((std.RuntimeTree*)target, (std.RuntimeTree*)source);
        return target;
    }

    /// <summary>
    /// Assigns the full source by passing offset 0 and the largest count, which AssignStringRange
    /// clamps to the source length.
    /// </summary>
    internal static unsafe std.ElementPointer* AssignStringFrom(std.ElementPointer* target, std.ElementPointer* source)
    {
        return AssignStringRange(target, source, 0u, NarrowNpos);
    }

    /// <summary>
    /// Narrow twin of AssignSubstring, with the same clamping and the same two-step erase when a
    /// string is assigned to itself.
    /// </summary>
    internal static unsafe std.ElementPointer* AssignStringRange(std.ElementPointer* target, std.ElementPointer* source, uint offset, uint count)
    {
        if (GetStringLength(source) < offset)
        {
            ThrowNarrowOutOfRange(target);
        }

        uint length = GetStringLength(source) - offset;
        if (count < length)
        {
            length = count;
        }

        if (target == source)
        {
            EraseNarrowRange(target, offset + length, NarrowNpos);
            EraseNarrowRange(target, 0u, offset);
        }
        else if (ReserveNarrowCapacity(target, length, false))
        {
            CopyBytes(GetNarrowBuffer(target), GetNarrowData(source) + offset, length);
            SetNarrowLength(target, length);
        }

        return target;
    }

    /// <summary>
    /// The length comes from the terminating null, so embedded null bytes cut the copy short.
    /// </summary>
    internal static unsafe std.ElementPointer* AssignCString(std.ElementPointer* target, sbyte* text)
    {
        return AssignCharacters(target, text, GetNarrowLength(text));
    }

    /// <summary>
    /// Compares the overlapping prefix byte by byte, and any difference decides the result. On a
    /// tie the shorter string sorts first: text "abc" against "ab" matches for 2 bytes, and because
    /// 3 &gt; 2 the result is 1.
    /// </summary>
    internal static unsafe int CompareStringRange(std.ElementPointer* text, uint offset, uint length, sbyte* other, uint count)
    {
        uint size = GetStringLength(text);
        if (size < offset)
        {
            ThrowNarrowOutOfRange(text);
        }

        if (size - offset < length)
        {
            length = size - offset;
        }

        int result = CompareBytes(GetNarrowData(text) + offset, other, length < count ? length : count);
        if (result != 0)
        {
            return result;
        }

        if (length < count)
        {
            return -1;
        }

        return length == count ? 0 : 1;
    }
}
