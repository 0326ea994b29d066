/*
 * Moves alarm runtime records between native alarm queues as their state bits change, applies
 * threshold, delay and priority requests carried in ALM_SET records, looks up SPC alarm entries in
 * a native queue, and holds pointer-level container helpers used elsewhere in the partial class.
 * SetAlarmOn and SetAlarmOffEx each pick a queue and call SetAlarm. SetAlarmOffEx picks through
 * GetAlmQueUsingState. SetAlarm then unlinks the record, relinks it, stores the new state at byte
 * offset 26 and bumps the short at offset 24. The server handlers check the ID type against
 * bAlarmMakePrimary, find the runtime record, filter on the type short at offset 20, and then
 * apply and register the change. Every structure is reached through raw byte offsets, and pointers
 * are read and written as 32-bit ints. Shared statics that steer the results are
 * AlarmDisplayDisable, AlarmHoldAck, bAlarmMakePrimary, hAlarmFieldFmt and SpcAlarmQueueHandle.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

using std;
using c;

partial class Module1 {
    
    /// <summary>
    /// Native free used by FreePendingBuffer and FreeElementBuffer, which call it only when bit 0
    /// of their flags argument is set.
    /// </summary>
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* p0);
    
    /// <summary>
    /// Case-insensitive C string compare; FindSpcAlarm treats a return of zero as a name match.
    /// </summary>
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe int stricmp(sbyte* p0, sbyte* p1);
    
    /// <summary>
    /// Returns the base of the native queue table; FindSpcAlarm indexes it in 107-byte steps per
    /// queue handle.
    /// </summary>
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe QUETBL* GetQueBase();
    
    /// <summary>
    /// Appends a record to the queue whose handle is given; SetAlarm always calls QueDelete on the
    /// record first.
    /// </summary>
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void QueWrite(short p0, void* p1);
    
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void* QueDelete(void* p0);
    
    /// <summary>
    /// AlmPriority treats a nonzero result as permission for the two shorts read from the alarm's
    /// database record.
    /// </summary>
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern byte ClientCheckPriv(short p0, short p1);
    
    /// <summary>
    /// Formats one named field of an alarm runtime record into a caller buffer, using the format
    /// handle held in hAlarmFieldFmt.
    /// </summary>
    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl, SetLastError = true), SuppressUnmanagedCodeSecurity]
    internal static extern unsafe short AlmFmtGetField(short p0, void* p1, sbyte* p2, sbyte* p3);
    
    /// <summary>
    /// Stores the node pointer in the iterator's first slot, then binds the iterator to its owning
    /// list so later moves can be tied to that container.
    /// </summary>
    internal static unsafe ListNodeHead* InitIteratorAtNode(ListNodeHead* self, ListTree._Node* _Pnode, NodeList2* _Plist) {
        *(ListTree._Node**)self = _Pnode;
        BindIteratorContainer((_Iterator_base0*)self, (void*)_Plist);
        return self;
    }
    
    /// <summary>
    /// Only returns self: the argument is a tag, and no field of the iterator is written.
    /// </summary>
    internal static unsafe PairIterator* ConstructPairIterator(PairIterator* self, PairArgument _Parg) {
        return self;
    }
    
    /// <summary>
    /// Same as ConstructPairIterator: self is returned unchanged and the comparer argument is
    /// ignored.
    /// </summary>
    internal static unsafe RangeIterator* ConstructRangeIterator(RangeIterator* self, KeyComparer _Parg) {
        return self;
    }
    
    /// <summary>
    /// If the current node carries the nil flag, the iterator stays where it is; otherwise the node
    /// pointer is moved through the right and parent links shown below.
    /// </summary>
    internal static unsafe ListNodeHead* AdvanceIteratorToNext(ListNodeHead* self) {
        ListTree._Node* node;
        
        if (*GetTreeIsNilPtr(*(ListTree._Node**)self) != 0) {
        }
        else if (*GetTreeIsNilPtr(*(ListTree._Node**)GetListNodeRightSlot(*(ListTree._Node**)self)) == 0) {
            *(ListTree._Node**)self = FindListMaxNode(*(ListTree._Node**)GetListNodeRightSlot(*(ListTree._Node**)self));
        }
        else {
            // Climbs through parents while the current node is its parent's right child, stopping
            // at a nil parent.
            while (true) {
                node = *(ListTree._Node**)GetListNodeParentSlot(*(ListTree._Node**)self);
                if (*GetTreeIsNilPtr(node) != 0 || *(ListTree._Node**)self != *(ListTree._Node**)GetListNodeRightSlot(node)) {
                    break;
                }
                *(ListTree._Node**)self = node;
            }
            *(ListTree._Node**)self = node;
        }
        ListNodeHead* result = self;
        return result;
    }
    
    /// <summary>
    /// Returns the address 20 bytes into the array structure, not the pointer stored there, so
    /// callers get a slot they can read or write.
    /// </summary>
    internal static unsafe sbyte** GetArrayDataStart(awr* _Array) {
        sbyte** result = (sbyte**)((nint)_Array + 20);
        return result;
    }
    
    /// <summary>
    /// Builds the pending pair in place; the string pointer and pending-record pointer pass through
    /// identity forwarders first.
    /// </summary>
    internal static unsafe ListValue* AssignPendingPair(ListValue* self, sbyte** _Val1, _ALARM_PENDING** _Val2) {
        nzg((PendingAllocator*)self, ForwardStringPointer(_Val1), ForwardPendingPointer(_Val2));
        return self;
    }
    
    internal static unsafe RangeResult* CopyRangeToTarget(RangeSource* self, RangeResult* target, ListValue* _Val) {
        // The insert result from nzi is handed to nyi together with the target; the caller's
        // target pointer is what comes back.
        nyi(self, target, nzi((ListHost*)self, ForwardListValue(_Val)), false);
        RangeResult* result = target;
        return result;
    }
    
    internal static unsafe NodeValue* AssignPropSetPair(NodeValue* self, uint* _Val1, ALM_PROP_SET_STBY** _Val2) {
        AssignPropSetFields((PropSetAllocator*)self, krr(_Val1), ForwardPropSetPointer(_Val2));
        return self;
    }
    
    internal static unsafe PairResult* CopyPairToTarget(PairSource* self, PairResult* target, NodeValue* _Val) {
        nyk(self, target, nzm((NodeList2*)self, ForwardNodeValue(_Val)), false);
        PairResult* result = target;
        return result;
    }
    
    internal static unsafe ElementPointer* CopyIteratorRange(ElementContainer* self, VectorIterator _First, VectorIterator _Last, ElementPointer* _Ptr) {
        // The element allocator lives 12 bytes into the container; CopyElementRange and
        // CopyStringRange use the same offset.
        ElementPointer* result = nzp(_First, _Last, _Ptr, (ElementAllocator*)((nint)self + 12));
        return result;
    }
    
    /// <summary>
    /// Identity accessor that returns the value pointer unchanged.
    /// </summary>
    internal static unsafe ListValue* GetPendingValue(ListValue* _Val) {
        ListValue* result = _Val;
        return result;
    }
    
    /// <summary>
    /// Destroys the element through DestroyPendingElement without freeing its storage; see
    /// FreePendingBuffer with flags 0.
    /// </summary>
    internal static unsafe void DestroyPendingAt(AllocatorRef* _Alval, ListValue* _Pdest) {
        DestroyPendingElement(_Alval, _Pdest);
    }
    
    /// <summary>
    /// Reinterprets the pair's start as its string key; this works because the key is the first
    /// member of the pair.
    /// </summary>
    internal static unsafe CiString* CastToCiString(ListValue* _Val) {
        CiString* result = (CiString*)_Val;
        return result;
    }
    
    internal static unsafe NodeValue* GetPropSetValue(NodeValue* _Val) {
        NodeValue* result = _Val;
        return result;
    }
    
    internal static unsafe void DestroyPropSetAt(ListCoreAlt* _Alval, NodeValue* _Pdest) {
        DestroyPropSetElement(_Alval, _Pdest);
    }
    
    /// <summary>
    /// The uint key is the pair's first member at offset 0, so the value pointer doubles as the key
    /// pointer.
    /// </summary>
    internal static unsafe uint* CastToUintPtr(NodeValue* _Val) {
        uint* result = (uint*)_Val;
        return result;
    }
    
    internal static unsafe KeyedPair* AssignMemoryBlockPair(KeyedPair* self, MemoryBlock* _Val1, MemoryBlock* _Val2) {
        nzz((awx*)self, ForwardMemoryBlock(_Val1), ForwardMemoryBlock(_Val2));
        return self;
    }
    
    /// <summary>
    /// Picks the non-scalar overload through a default tag and forwards to the four-argument
    /// DestroyRange.
    /// </summary>
    internal static unsafe void DestroyRange(ElementPointer* _First, ElementPointer* _Last, ElementAllocator* _Al) {
        _Nonscalar_ptr_iterator_tag tag = SelectIteratorTag(_First, _Last);
        DestroyRange(_First, _Last, _Al, tag);
    }
    
    internal static unsafe UintMap* AssignSbPair(UintMap* self, sb* _Val1, sb* _Val2) {
        oac((awy*)self, ForwardSbPointer(_Val1), ForwardSbPointer(_Val2));
        return self;
    }
    
    internal static unsafe RuntimeMap* AssignAtePair(RuntimeMap* self, ate* _Val1, ate* _Val2) {
        oae((awz*)self, ForwardAteIterator(_Val1), ForwardAteIterator(_Val2));
        return self;
    }
    
    internal static unsafe SetResult* AssignNodeListPair(SetResult* self, NodeList* _Val1, NodeList* _Val2) {
        oag((axa*)self, ForwardAvfPointer(_Val1), ForwardAvfPointer(_Val2));
        return self;
    }
    
    internal static unsafe TreeResult* AssignHashListPair(TreeResult* self, HashList* _Val1, HashList* _Val2) {
        oai((axb*)self, ForwardAvgPointer(_Val1), ForwardAvgPointer(_Val2));
        return self;
    }
    
    internal static unsafe CiString* CastBlockToCiString(ahj* _Val) {
        CiString* result = (CiString*)_Val;
        return result;
    }
    
    internal static unsafe uint* CastKeyToUintPtr(sc* _Val) {
        uint* result = (uint*)_Val;
        return result;
    }
    
    internal static unsafe ALMRUNTIME** CastToRuntimePtr(ato* _Val) {
        ALMRUNTIME** result = (ALMRUNTIME**)_Val;
        return result;
    }
    
    /// <summary>
    /// Converting construction from another allocator: nothing is copied and self is returned as
    /// is.
    /// </summary>
    internal static unsafe TreeNodeHost* ConstructTreeNodeHost(TreeNodeHost* self, AllocatorRef* source) {
        return self;
    }
    
    internal static unsafe TreeNodeAllocator2* ConstructTreeNodeAllocator(TreeNodeAllocator2* self, ListCoreAlt* source) {
        return self;
    }
    
    internal static unsafe void DestroyPendingElement(AllocatorRef* self, ListValue* _Ptr) {
        DestroyPending(_Ptr);
    }
    
    internal static unsafe void DestroyPropSetElement(ListCoreAlt* self, NodeValue* _Ptr) {
        DestroyPropSetValue(_Ptr);
    }
    
    /// <summary>
    /// Fills the iterator and bool result pair; ksl forwards the bool flag.
    /// </summary>
    internal static unsafe RangeResult* AssignNodeListResult(RangeResult* self, NodeList* _Val1, bool* _Val2) {
        nyt((awu*)self, ForwardNodeList(_Val1), ksl(_Val2));
        return self;
    }
    
    /// <summary>
    /// Advances via IncrementListIterator, which reinterprets the same memory as a tree iterator.
    /// </summary>
    internal static unsafe NodeList* IncrementNodeList(NodeList* self) {
        IncrementListIterator((ListIterator*)self);
        NodeList* result = self;
        return result;
    }
    
    internal static unsafe PairResult* AssignHashListResult(PairResult* self, HashList* _Val1, bool* _Val2) {
        nyw((awv*)self, ForwardHashList(_Val1), ksl(_Val2));
        return self;
    }
    
    /// <summary>
    /// Unlike IncrementNodeList, this walks through AdvanceTreeIteratorBackward on the list-tree
    /// node layout.
    /// </summary>
    internal static unsafe HashList* IncrementHashList(HashList* self) {
        IncrementListCore((ListCore*)self);
        HashList* result = self;
        return result;
    }
    
    internal static unsafe uint GetMaxSizeSmall(RangeSource* self) {
        // Reads the allocator object 13 bytes into the source; the allocator ignores its argument
        // and returns a constant.
        uint result = GetMaxAllocSizeSmall((AllocatorRef*)((nint)self + 13));
        return result;
    }
    
    internal static unsafe ListIterator* IncrementListIterator(ListIterator* self) {
        AdvanceTreeIteratorForward((TreeIterator2*)self);
        ListIterator* result = self;
        return result;
    }
    
    internal static unsafe uint GetMaxSizeLarge(PairSource* self) {
        uint result = GetMaxAllocSizeLarge((ListCoreAlt*)((nint)self + 13));
        return result;
    }
    
    internal static unsafe ListCore* IncrementListCore(ListCore* self) {
        AdvanceTreeIteratorBackward((ListNodeHead*)self);
        ListCore* result = self;
        return result;
    }
    
    internal static unsafe uint GetMaxAllocSizeSmall(AllocatorRef* self) {
        // The constant is positive, so the comparison below always holds and the fallback of 1 is
        // never taken; the method always returns 268435455.
        uint maxCount = 268435455u;
        uint size;
        if (0u < maxCount) {
            size = maxCount;
        }
        else {
            size = 1u;
        }
        uint result = size;
        return result;
    }
    
    /// <summary>
    /// When the current node has its nil flag set, moves to the node in its left slot; otherwise
    /// follows the parent and right links below.
    /// </summary>
    internal static unsafe TreeIterator2* AdvanceTreeIteratorForward(TreeIterator2* self) {
        TreeMapHolder._Node* node;
        
        if (*GetNodeIsNilPtr(*(TreeMapHolder._Node**)self) != 0) {
            *(TreeMapHolder._Node**)self = *(TreeMapHolder._Node**)GetNodeLeftSlot2(*(TreeMapHolder._Node**)self);
        }
        else if (*GetNodeIsNilPtr(*(TreeMapHolder._Node**)GetNodeParentSlot(*(TreeMapHolder._Node**)self)) == 0) {
            *(TreeMapHolder._Node**)self = FindTreeMinNode(*(TreeMapHolder._Node**)GetNodeParentSlot(*(TreeMapHolder._Node**)self));
        }
        else {
            while (true) {
                node = *(TreeMapHolder._Node**)GetNodeRightSlot2(*(TreeMapHolder._Node**)self);
                if (*GetNodeIsNilPtr(node) != 0 || *(TreeMapHolder._Node**)self != *(TreeMapHolder._Node**)GetNodeParentSlot(node)) {
                    break;
                }
                *(TreeMapHolder._Node**)self = node;
            }
            // Takes the climbed-to node only if the current node is not flagged nil.
            if (*GetNodeIsNilPtr(*(TreeMapHolder._Node**)self) == 0) {
                *(TreeMapHolder._Node**)self = node;
            }
        }
        TreeIterator2* result = self;
        return result;
    }
    
    internal static unsafe uint GetMaxAllocSizeLarge(ListCoreAlt* self) {
        // Positive constant, so the method always returns 536870911 regardless of self.
        uint maxCount = 536870911u;
        uint size;
        if (0u < maxCount) {
            size = maxCount;
        }
        else {
            size = 1u;
        }
        uint result = size;
        return result;
    }
    
    /// <summary>
    /// Nil node: steps to the node in its right slot. A non-nil left child: moves to the minimum of
    /// that subtree. Otherwise: climbs while the node is its parent's left child.
    /// </summary>
    internal static unsafe ListNodeHead* AdvanceTreeIteratorBackward(ListNodeHead* self) {
        ListTree._Node* node;
        
        if (*GetTreeIsNilPtr(*(ListTree._Node**)self) != 0) {
            *(ListTree._Node**)self = *(ListTree._Node**)GetListNodeRightSlot(*(ListTree._Node**)self);
        }
        else if (*GetTreeIsNilPtr(*(ListTree._Node**)GetListNodeLeftSlot(*(ListTree._Node**)self)) == 0) {
            *(ListTree._Node**)self = FindListMinNode(*(ListTree._Node**)GetListNodeLeftSlot(*(ListTree._Node**)self));
        }
        else {
            while (true) {
                node = *(ListTree._Node**)GetListNodeParentSlot(*(ListTree._Node**)self);
                if (*GetTreeIsNilPtr(node) != 0 || *(ListTree._Node**)self != *(ListTree._Node**)GetListNodeLeftSlot(node)) {
                    break;
                }
                *(ListTree._Node**)self = node;
            }
            if (*GetTreeIsNilPtr(*(ListTree._Node**)self) == 0) {
                *(ListTree._Node**)self = node;
            }
        }
        ListNodeHead* result = self;
        return result;
    }
    
    /// <summary>
    /// Identity forwarders like this one pass pointer arguments through unchanged, so the value and
    /// constness of the argument are kept for the callee.
    /// </summary>
    internal static unsafe sbyte** ForwardStringPointer(sbyte** _Arg) {
        sbyte** result = _Arg;
        return result;
    }
    
    internal static unsafe _ALARM_PENDING** ForwardPendingPointer(_ALARM_PENDING** _Arg) {
        _ALARM_PENDING** result = _Arg;
        return result;
    }
    
    internal static unsafe ListValue* ForwardListValue(ListValue* _Arg) {
        ListValue* result = _Arg;
        return result;
    }
    
    internal static unsafe ALM_PROP_SET_STBY** ForwardPropSetPointer(ALM_PROP_SET_STBY** _Arg) {
        ALM_PROP_SET_STBY** result = _Arg;
        return result;
    }
    
    /// <summary>
    /// Writes an 8-byte pair: the 4-byte key at offset 0, and the 32-bit pointer value at offset 4.
    /// </summary>
    internal static unsafe PropSetAllocator* AssignPropSetFields(PropSetAllocator* self, uint* _Val1, ALM_PROP_SET_STBY** _Val2) {
        *(int*)self = *(int*)krr(_Val1);
        *(int*)((nint)self + 4) = *(int*)ForwardPropSetPointer(_Val2);
        return self;
    }
    
    internal static unsafe NodeValue* ForwardNodeValue(NodeValue* _Arg) {
        NodeValue* result = _Arg;
        return result;
    }
    
    internal static unsafe MemoryBlock* ForwardMemoryBlock(MemoryBlock* _Arg) {
        MemoryBlock* result = _Arg;
        return result;
    }
    
    /// <summary>
    /// Returns a default tag whose only use is choosing the DestroyRange and copy overloads that
    /// take it.
    /// </summary>
    internal static unsafe _Nonscalar_ptr_iterator_tag SelectIteratorTag(ElementPointer* first, ElementPointer* last) {
        _Nonscalar_ptr_iterator_tag tag = default(_Nonscalar_ptr_iterator_tag);
        _Nonscalar_ptr_iterator_tag result = tag;
        return result;
    }
    
    /// <summary>
    /// Destroys each 28-byte element in [_First, _Last) without freeing the block; _Last must be
    /// reachable from _First in 28-byte steps, or the loop never meets it.
    /// </summary>
    internal static unsafe void DestroyRange(ElementPointer* _First, ElementPointer* _Last, ElementAllocator* _Al, _Nonscalar_ptr_iterator_tag tag) {
        for (; (nint)_First != (nint)_Last; _First = (ElementPointer*)((nint)_First + 28)) {
            DestroyElementAt(_Al, _First);
        }
    }
    
    internal static unsafe sb* ForwardSbPointer(sb* _Arg) {
        sb* result = _Arg;
        return result;
    }
    
    internal static unsafe ate* ForwardAteIterator(ate* _Arg) {
        ate* result = _Arg;
        return result;
    }
    
    internal static unsafe NodeList* ForwardAvfPointer(NodeList* _Arg) {
        NodeList* result = _Arg;
        return result;
    }
    
    internal static unsafe HashList* ForwardAvgPointer(HashList* _Arg) {
        HashList* result = _Arg;
        return result;
    }
    
    internal static unsafe RangeResult* MakeNodeListResult(RangeResult* self, NodeList* _Val1, bool* _Val2) {
        obb((awu*)self, ForwardAvfPointer(_Val1), kst(_Val2));
        return self;
    }
    
    /// <summary>
    /// Passing flags 0 runs the element teardown in nrn but skips delete, so the caller keeps
    /// ownership of the storage.
    /// </summary>
    internal static unsafe void DestroyPending(ListValue* _Ptr) {
        FreePendingBuffer(_Ptr, 0u);
    }
    
    internal static unsafe PairResult* MakeHashListResult(PairResult* self, HashList* _Val1, bool* _Val2) {
        obc((awv*)self, ForwardAvgPointer(_Val1), kst(_Val2));
        return self;
    }
    
    internal static unsafe void DestroyPropSetValue(NodeValue* _Ptr) {
    }
    
    internal static unsafe NodeList* ForwardNodeList(NodeList* _Arg) {
        NodeList* result = _Arg;
        return result;
    }
    
    internal static unsafe HashList* ForwardHashList(HashList* _Arg) {
        HashList* result = _Arg;
        return result;
    }
    
    /// <summary>
    /// Bit 0 of flags decides whether the memory is freed after teardown; with flags 0, only nrn
    /// runs. Self is returned either way.
    /// </summary>
    internal static unsafe void* FreePendingBuffer(ListValue* self, uint flags) {
        nrn(self);
        if ((flags & 1u) != 0u) {
            delete((void*)self);
        }
        void* result = (void*)self;
        return result;
    }
    
    /// <summary>
    /// Builds a begin iterator from the first pointer stored at offset 0 of the container.
    /// </summary>
    internal static unsafe ContainerIterator* GetVectorBegin(ElementContainer* self, ContainerIterator* target) {
        ConstructContainerIterator(target, *(ElementPointer**)self, (_Container_base0*)self);
        ContainerIterator* result = target;
        return result;
    }
    
    /// <summary>
    /// Allocates one node from the allocator at self+12; parent, right and left all point at the
    /// pointer held at self+4, and color and nil flag start at 0.
    /// </summary>
    internal static unsafe TreeMapHolder._Node* CreateTreeHeadNode(ListHost* self) {
        TreeMapHolder._Node* node = AllocateTreeNodes((TreeNodeHost*)((nint)self + 12), 1u);
        *(int*)GetNodeParentSlot(node) = *(int*)((nint)self + 4);
        *(int*)GetNodeRightSlot2(node) = *(int*)((nint)self + 4);
        *(int*)GetNodeLeftSlot2(node) = *(int*)((nint)self + 4);
        *GetNodeColorPtr(node) = 0;
        *GetNodeIsNilPtr(node) = 0;
        TreeMapHolder._Node* result = node;
        return result;
    }
    
    /// <summary>
    /// Same set-up as CreateTreeHeadNode, for the list-tree node layout and its allocator at
    /// self+12.
    /// </summary>
    internal static unsafe ListTree._Node* CreateListHeadNode(NodeList2* self) {
        ListTree._Node* node = AllocateListNodes((TreeNodeAllocator2*)((nint)self + 12), 1u);
        *(int*)GetListNodeLeftSlot(node) = *(int*)((nint)self + 4);
        *(int*)GetListNodeParentSlot(node) = *(int*)((nint)self + 4);
        *(int*)GetListNodeRightSlot(node) = *(int*)((nint)self + 4);
        *GetListNodeColorPtr(node) = 0;
        *GetTreeIsNilPtr(node) = 0;
        ListTree._Node* result = node;
        return result;
    }
    
    internal static unsafe HashList* DisposeHashList(HashList* self) {
        DisposeListCore((ListCore*)self);
        HashList* result = self;
        return result;
    }
    
    internal static unsafe ate* DisposeAteIterator(ate* self) {
        nma((ars*)self);
        ate* result = self;
        return result;
    }
    
    internal static unsafe ContainerIterator* ConstructContainerIterator(ContainerIterator* self, ElementPointer* _Parg, _Container_base0* _Pvector) {
        InitVectorIterator((VectorIterator*)self, _Parg, _Pvector);
        return self;
    }
    
    /// <summary>
    /// Copy-constructs a pending pair at _Pdest from _Src through obe; _Pdest must point to raw
    /// storage.
    /// </summary>
    internal static unsafe void ConstructPendingCopy(AllocatorRef* _Alval, ListValue* _Pdest, ListValue* _Src) {
        obe(_Alval, _Pdest, ForwardListValue(_Src));
    }
    
    internal static unsafe void ConstructPropSetCopy(ListCoreAlt* _Alval, NodeValue* _Pdest, NodeValue* _Src) {
        obf(_Alval, _Pdest, ForwardNodeValue(_Src));
    }
    
    /// <summary>
    /// Default tag only; neither argument is read.
    /// </summary>
    internal static unsafe _Nonscalar_ptr_iterator_tag SelectVectorIteratorTag(VectorIterator* self, ElementPointer** position) {
        _Nonscalar_ptr_iterator_tag tag = default(_Nonscalar_ptr_iterator_tag);
        _Nonscalar_ptr_iterator_tag result = tag;
        return result;
    }
    
    internal static unsafe void DestroyElementAt(ElementAllocator* _Alval, ElementPointer* _Pdest) {
        DestroyElementWith(_Alval, _Pdest);
    }
    
    internal static unsafe void DestroyElementWith(ElementAllocator* self, ElementPointer* _Ptr) {
        DestroyElement(_Ptr);
    }
    
    /// <summary>
    /// The element pointer is the iterator's first field.
    /// </summary>
    internal static unsafe ElementPointer* GetIteratorTarget(VectorIterator* self) {
        ElementPointer* result = *(ElementPointer**)self;
        return result;
    }
    
    /// <summary>
    /// Moves the iterator one element forward: the stored 32-bit address grows by the 28-byte
    /// element size.
    /// </summary>
    internal static unsafe VectorIterator* IncrementIterator(VectorIterator* self) {
        *(int*)self = *(int*)self + 28;
        VectorIterator* result = self;
        return result;
    }
    
    /// <summary>
    /// Negation of IsEqualIterator, so the container check there also runs here.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsNotEqualIterator(VectorIterator* self, VectorIterator* _Right) {
        int flag;
        if (!IsEqualIterator(self, _Right)) {
            flag = 1;
        }
        else {
            flag = 0;
        }
        bool result = flag != 0;
        return result;
    }
    
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEqualIterator(VectorIterator* self, VectorIterator* _Right) {
        CompareIteratorContainers(self, _Right);
        int flag;
        if (*(int*)self == *(int*)_Right) {
            flag = 1;
        }
        else {
            flag = 0;
        }
        bool result = flag != 0;
        return result;
    }
    
    internal static unsafe void CompareIteratorContainers(VectorIterator* self, VectorIterator* other) {
    }
    
    internal static unsafe void DestroyElement(ElementPointer* _Ptr) {
        FreeElementBuffer(_Ptr, 0u);
    }
    
    /// <summary>
    /// The pending pair keeps its string key at offset 0 and the pending pointer at offset 12, so
    /// the key takes 12 bytes.
    /// </summary>
    internal static unsafe ListValue* CopyPendingValue(ListValue* self, ListValue* _Right) {
        obu((PendingAllocator*)self, ForwardCiStringArg((CiString*)_Right), ForwardPendingArg((_ALARM_PENDING**)((nint)_Right + 12)));
        return self;
    }
    
    /// <summary>
    /// The uint key is at offset 0 and the prop-set pointer at offset 4, matching
    /// AssignPropSetFields.
    /// </summary>
    internal static unsafe NodeValue* CopyPropSetValue(NodeValue* self, NodeValue* _Right) {
        AssignPropSetFieldsCopy((PropSetAllocator*)self, ksy((uint*)_Right), ForwardPropSetArg((ALM_PROP_SET_STBY**)((nint)_Right + 4)));
        return self;
    }
    
    /// <summary>
    /// Same scheme as FreePendingBuffer: jqi tears the element down, and delete runs only when
    /// flags bit 0 is set.
    /// </summary>
    internal static unsafe void* FreeElementBuffer(ElementPointer* self, uint flags) {
        jqi(self);
        if ((flags & 1u) != 0u) {
            delete((void*)self);
        }
        void* result = (void*)self;
        return result;
    }
    
    /// <summary>
    /// Element count is the byte span between the pointer at offset 0 and the pointer at offset 8,
    /// divided by 28; for example, addresses 1000 and 1084 give 3.
    /// </summary>
    internal static unsafe uint GetVectorSize(ElementContainer* self) {
        uint result = (uint)((*(int*)((nint)self + 8) - *(int*)self) / 28);
        return result;
    }
    
    internal static unsafe uint CalculateVectorGrowth(ElementContainer* self, uint _Count) {
        uint capacity = GetVectorSize(self);
        int grown;
        if (GetVectorCapacity(self) - capacity / 2u < capacity) {
            grown = 0;
        }
        else {
            grown = (int)(capacity + capacity / 2u);
        }
        capacity = (uint)grown;
        if (capacity < _Count) {
            capacity = _Count;
        }
        uint result = capacity;
        return result;
    }
    
    internal static unsafe void ReallocateVectorBuffer(ElementContainer* self, ElementPointer* first, ElementPointer* last) {
    }
    
    internal static unsafe PropSetAllocator* AssignPropSetFieldsCopy(PropSetAllocator* self, uint* _Val1, ALM_PROP_SET_STBY** _Val2) {
        *(int*)self = *(int*)ksz(_Val1);
        *(int*)((nint)self + 4) = *(int*)ForwardPropSetMove(_Val2);
        return self;
    }
    
    /// <summary>
    /// Copies [_First, _Last) into raw storage at _Ptr using the container's allocator; the pointer
    /// returned comes from UninitializedCopyRange.
    /// </summary>
    internal static unsafe ElementPointer* CopyElementRange(ElementContainer* self, ElementPointer* _First, ElementPointer* _Last, ElementPointer* _Ptr) {
        ElementPointer* result = UninitializedCopyRange(_First, _Last, _Ptr, (ElementAllocator*)((nint)self + 12));
        return result;
    }
    
    internal static unsafe ElementPointer* CopyStringRange(ElementContainer* self, sbyte** _First, sbyte** _Last, ElementPointer* _Ptr) {
        ElementPointer* result = UninitializedCopyStrings(_First, _Last, _Ptr, (ElementAllocator*)((nint)self + 12));
        return result;
    }
    
    internal static unsafe CiString* ForwardCiStringArg(CiString* _Arg) {
        CiString* result = _Arg;
        return result;
    }
    
    internal static unsafe _ALARM_PENDING** ForwardPendingArg(_ALARM_PENDING** _Arg) {
        _ALARM_PENDING** result = _Arg;
        return result;
    }
    
    internal static unsafe ALM_PROP_SET_STBY** ForwardPropSetArg(ALM_PROP_SET_STBY** _Arg) {
        ALM_PROP_SET_STBY** result = _Arg;
        return result;
    }
    
    internal static unsafe CiString* ForwardCiStringMove(CiString* _Arg) {
        CiString* result = _Arg;
        return result;
    }
    
    internal static unsafe _ALARM_PENDING** ForwardPendingMove(_ALARM_PENDING** _Arg) {
        _ALARM_PENDING** result = _Arg;
        return result;
    }
    
    internal static unsafe ALM_PROP_SET_STBY** ForwardPropSetMove(ALM_PROP_SET_STBY** _Arg) {
        ALM_PROP_SET_STBY** result = _Arg;
        return result;
    }
    
    /// <summary>
    /// Adds the element distance between two string-pointer iterators to *_Off, at 4 bytes per
    /// element; for example, a 12-byte span adds 3.
    /// </summary>
    internal static unsafe void AddStringRangeDistance(sbyte** _First, sbyte** _Last, uint* _Off, random_access_iterator_tag tag) {
        *(int*)_Off = (int)(*(int*)_Off + (((nint)_Last - (nint)_First) >> 2));
    }
    
    /// <summary>
    /// A null element pointer and a default tag steer ocp to the overload used for 28-byte
    /// elements.
    /// </summary>
    internal static unsafe ElementPointer* UninitializedCopyRange(ElementPointer* _First, ElementPointer* _Last, ElementPointer* _Dest, ElementAllocator* _Al) {
        ElementPointer* result;
        
        _Nonscalar_ptr_iterator_tag _Nonscalar = SelectIteratorTag(_First, _Dest);
        result = ocp(_First, _Last, _Dest, _Al, GetNullElementPointer(_First), _Nonscalar);
        return result;
    }
    
    internal static unsafe ElementPointer* UninitializedCopyStrings(sbyte** _First, sbyte** _Last, ElementPointer* _Dest, ElementAllocator* _Al) {
        ElementPointer* result;
        
        _Nonscalar_ptr_iterator_tag _Nonscalar = SelectStringIteratorTag(_First, _Dest);
        result = ocr(_First, _Last, _Dest, _Al, _Nonscalar);
        return result;
    }
    
    internal static unsafe ElementPointer* ForwardElementSource(ElementPointer* _Src) {
        ElementPointer* result = _Src;
        return result;
    }
    
    /// <summary>
    /// Forwards with two null pointers whose only role is to choose the RotateRange overload by
    /// type.
    /// </summary>
    internal static unsafe void RotateElements(ElementPointer* _First, ElementPointer* _Mid, ElementPointer* _Last, random_access_iterator_tag tag) {
        RotateRange(_First, _Mid, _Last, GetNullIntPointer(_First), GetNullElementPointer(_First));
    }
    
    internal static unsafe ElementPointer* GetNullElementPointer(ElementPointer* first) {
        ElementPointer* result = null;
        return result;
    }
    
    internal static unsafe _Nonscalar_ptr_iterator_tag SelectStringIteratorTag(sbyte** first, ElementPointer* dest) {
        _Nonscalar_ptr_iterator_tag tag = default(_Nonscalar_ptr_iterator_tag);
        _Nonscalar_ptr_iterator_tag result = tag;
        return result;
    }
    
    internal static unsafe int* GetNullIntPointer(ElementPointer* first) {
        int* result = null;
        return result;
    }
    
    /// <summary>
    /// Rotates [_First, _Last) so _Mid becomes first, by moving elements along cycles. Each cycle
    /// uses SwapElements and a step of shift elements.
    /// </summary>
    internal static unsafe void RotateRange(ElementPointer* _First, ElementPointer* _Mid, ElementPointer* _Last, int* distanceTag, ElementPointer* valueTag) {
        ElementPointer* next;
        int shift = (int)(((nint)_Mid - (nint)_First) / 28);
        int count = (int)(((nint)_Last - (nint)_First) / 28);
        int divisor = shift;
        
        // Euclid's loop leaves count equal to gcd(total, shift); that many cycles cover every
        // element. For 6 elements with shift 2 it gives 2.
        while (divisor != 0) {
            int remainder = count % divisor;
            count = divisor;
            divisor = remainder;
        }
        // When count still equals the total, no rotation is needed. That covers shift 0, where the
        // loop never runs, and _Mid == _Last, where the gcd equals the total.
        if (!(count >= ((nint)_Last - (nint)_First) / 28)) {
            // Cycles start at offsets count, count-1, down to 1. With 6 elements and shift 2, they
            // start at index 2, then index 1.
            for (; 0 < count; count = count - 1) {
                ElementPointer* start = (ElementPointer*)((nint)_First + count * 28);
                ElementPointer* hole = start;
                // The first jump wraps to _First when it would land exactly on _Last.
                if ((nint)hole + shift * 28 == (nint)_Last) {
                    next = _First;
                }
                else {
                    next = (ElementPointer*)((nint)hole + shift * 28);
                }
                while (true) {
                    SwapElements(hole, next);
                    hole = next;
                    nint following;
                    // Steps shift elements ahead. When fewer than shift elements remain before
                    // _Last, it wraps around from _First. Example: 6 elements, shift 2, next at
                    // index 4: 2 >= 2, so the step wraps to index 0.
                    if (!(shift >= ((nint)_Last - (nint)next) / 28)) {
                        following = (nint)next + shift * 28;
                    }
                    else {
                        following = (nint)_First + (shift - ((nint)_Last - (nint)next) / 28) * 28;
                    }
                    next = (ElementPointer*)following;
                    // Tracing 6 elements with shift 2 from start index 2: swaps (2,4), then (4,0),
                    // then next returns to 2 and the cycle ends.
                    if ((nint)next == (nint)start) {
                        break;
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Adds the number of 28-byte elements between the two pointers to *_Off; for example, an
    /// 84-byte gap adds 3.
    /// </summary>
    internal static unsafe void AddRangeDistance(ElementPointer* _First, ElementPointer* _Last, int* _Off, random_access_iterator_tag tag) {
        *_Off = (int)(*_Off + ((nint)_Last - (nint)_First) / 28);
    }
    
    /// <summary>
    /// Moves the stored 32-bit address by _Off whole elements; a negative _Off moves it backward.
    /// </summary>
    internal static unsafe void AdvanceIteratorByOffset(ElementPointer** _Where, int _Off, random_access_iterator_tag tag) {
        *(int*)_Where = *(int*)_Where + _Off * 28;
    }
    
    internal static unsafe void ConstructElementFrom(ElementAllocator* _Alval, ElementPointer* _Pdest, ElementPointer* _Src) {
        qvk(_Alval, _Pdest, lie(_Src));
    }
    
    internal static unsafe void ConstructElementFromString(ElementAllocator* _Alval, ElementPointer* _Pdest, sbyte** _Src) {
        oda(_Alval, _Pdest, ForwardStringArg(_Src));
    }
    
    /// <summary>
    /// Swap is delegated through SwapElementsImpl to odc.
    /// </summary>
    internal static unsafe void SwapElements(ElementPointer* _Left, ElementPointer* _Right) {
        SwapElementsImpl(_Left, _Right);
    }
    
    internal static unsafe sbyte** ForwardStringArg(sbyte** _Arg) {
        sbyte** result = _Arg;
        return result;
    }
    
    internal static unsafe void SwapElementsImpl(ElementPointer* _Left, ElementPointer* _Right) {
        odc(_Left, _Right);
    }
    
    internal static unsafe fy.BoxedType* ForwardBoxedType(fy.BoxedType* _Arg) {
        fy.BoxedType* result = _Arg;
        return result;
    }
    
    /// <summary>
    /// Moves an alarm runtime record to a new queue and records the new state. QueDelete unlinks
    /// the record before QueWrite links it, so the record is written to just one queue here.
    /// </summary>
    internal static unsafe void SetAlarm(ALMRUNTIME* pAlarmRT, short hQueue, short State) {
        QueDelete(((void*)(pAlarmRT)));
        // When bit 32768 is set in the new state, AlmQue(5) is used and the hQueue argument is
        // ignored.
        if ((State & 32768) != 0) {
            QueWrite(AlmQue(5), ((void*)(pAlarmRT)));
        }
        else {
            QueWrite(hQueue, ((void*)(pAlarmRT)));
        }
        *((short*)(((nint)(pAlarmRT) + 26))) = State;
        *((short*)(((nint)(pAlarmRT) + 24))) = (short)(*((short*)(((nint)(pAlarmRT) + 24))) + 1);
        // By this point the new state sits at offset 26 and the short at offset 24 has gone up by
        // one. The record is then passed to lth with the alarm IO device.
        lth(GetAlarmIODevice(), pAlarmRT);
    }
    
    /// <summary>
    /// Maps a state word to a queue handle and returns -1 only if no branch assigns one. The
    /// if/else chain below assigns one in every case, so AlmQue is always consulted.
    /// </summary>
    internal static short GetAlmQueUsingState(short nState) {
        short queue = -1;
        
        // With bit 1024 set, the -64 mask clears the low six bits and keeps the higher ones. If
        // bit 2048 is also set, bit 0 is forced on. Example: 3077 (1024|2048|5) becomes 3073.
        if ((nState & 1024) != 0) {
            int masked;
            if ((nState & 2048) != 0) {
                masked = nState & -64 | 1;
            }
            else {
                masked = nState & -64;
            }
            nState = ((short)(masked));
        }
        // The checks run in order. Bit 512 with AlarmDisplayDisable zero wins first. Next is bit
        // 32768 with AlarmDisplayDisable nonzero, then bit 32.
        if ((nState & 512) != 0 && AlarmDisplayDisable == 0) {
            queue = AlmQue(4);
        }
        else if ((nState & 32768) != 0 && AlarmDisplayDisable != 0) {
            queue = AlmQue(5);
        }
        else if ((nState & 32) != 0) {
            queue = AlmQue(0);
        }
        else {
            int activeBits;
            // With bit 1024, only bit 2048 counts as active. Otherwise the low four bits do.
            // Example: 3073 yields activeBits 2048, so the queue is AlmQue(2), or AlmQue(3) if bit
            // 256 is also set.
            if ((nState & 1024) != 0) {
                activeBits = nState & 2048;
            }
            else {
                activeBits = nState & 15;
            }
            if (activeBits != 0) {
                if ((nState & 256) != 0) {
                    queue = AlmQue(3);
                }
                else {
                    queue = AlmQue(2);
                }
            }
            else if ((nState & 256) != 0) {
                queue = AlmQue(1);
            }
            else if ((nState & 64) != 0) {
                queue = AlmQue(0);
            }
            else if (AlarmHoldAck != 0) {
                queue = AlmQue(1);
            }
            else {
                queue = AlmQue(0);
            }
        }
        short result = queue;
        return result;
    }
    
    /// <summary>
    /// Bit 256 picks AlmQue(3), otherwise AlmQue(2). If nNewState has bit 32768, SetAlarm overrides
    /// both with AlmQue(5).
    /// </summary>
    internal static unsafe void SetAlarmOn(ALMRUNTIME* pAlarmRT, short nNewState) {
        if ((nNewState & 256) != 0) {
            SetAlarm(pAlarmRT, AlmQue(3), nNewState);
        }
        else {
            SetAlarm(pAlarmRT, AlmQue(2), nNewState);
        }
    }
    
    internal static unsafe void SetAlarmOffEx(ALMRUNTIME* pAlarmRT, short nStateMaskBits) {
        short nState;
        // Keeps only bits 32768, 1024, 512, 256 and 64 of the old state (34624), clearing the low
        // six bits among others.
        short oldState = *((short*)(((nint)(pAlarmRT) + 26)));
        nState = ((short)(oldState & 34624));
        // A positive mask adds back only its low six bits. A zero or negative mask adds nothing.
        if (nStateMaskBits > 0) {
            nState = ((short)(nState | nStateMaskBits & 63));
        }
        // If the old state had bit 256, bit 64 is cleared. Example: old 261 (256|5) with mask 0
        // gives 256, which GetAlmQueUsingState sends to AlmQue(1).
        if ((oldState & 256) != 0) {
            nState = ((short)(nState & -65));
        }
        SetAlarm(pAlarmRT, GetAlmQueUsingState(nState), nState);
    }
    
    /// <summary>
    /// Clears to the preserved bits only; no low bits are added back.
    /// </summary>
    internal static unsafe void SetAlarmOff(ALMRUNTIME* pAlarmRT) {
        SetAlarmOffEx(pAlarmRT, 0);
    }
    
    /// <summary>
    /// Looks up the runtime record by the 32-bit ID at offset 2 and the peer version. The short at
    /// offset 8 and the double at offset 10 go to AlmThresholdSet. Returns 0 if no record is found.
    /// </summary>
    internal static unsafe short AlmThreshold(ALM_SET* pSet, short nPeerVer) {
        ALMRUNTIME* pRT;
        short h_Result;
        
        h_Result = 0;
        pRT = AlmGetRTByVer(nPeerVer, *((int*)(((nint)(pSet) + 2))));
        if (pRT != null) {
            h_Result = AlmThresholdSet(pRT, *((short*)(((nint)(pSet) + 8))), *((double*)(((nint)(pSet) + 10))));
        }
        short h = h_Result;
        return h;
    }
    
    /// <summary>
    /// Server side of a threshold change, which also registers the new value as a property set.
    /// nSize is not read.
    /// </summary>
    internal static unsafe short AlarmSetThresholdSrv(ALM_SET* pRec, int nSize) {
        ALMRUNTIME* pRT;
        short type;
        short h_Result;
        
        h_Result = 0;
        ushort expectedType;
        // The ID's local type must be 2 when bAlarmMakePrimary is set and 3 otherwise. Any other
        // type returns 419 without touching a record.
        if (bAlarmMakePrimary != 0) {
            expectedType = 2;
        }
        else {
            expectedType = 3;
        }
        ushort lType = expectedType;
        if (AlmLocalIDGetType(*((int*)(((nint)(pRec) + 2)))) == lType) {
            pRT = AlmMapGetRTBySSID(((uint)(*((int*)(((nint)(pRec) + 2))))));
            if (pRT != null) {
                type = *((short*)(((nint)(pRT) + 20)));
                // Only runtime types 1, 4 and 9 are changed. A missing record or another type
                // returns 0 and changes nothing.
                switch (type) {
                case 1: 
                case 4: 
                case 9: 
                    h_Result = AlmThresholdSet(pRT, *((short*)(((nint)(pRec) + 8))), *((double*)(((nint)(pRec) + 10))));
                    // Registers the 8-byte double at offset 10 under code 55, along with the short
                    // at offset 8, the record and the request's first short.
                    RegisterPropSet(55, ((void*)(((nint)(pRec) + 10))), 8, *((short*)(((nint)(pRec) + 8))), pRT, *((short*)(pRec)));
                    break;
                }
            }
        }
        else {
            h_Result = 419;
        }
        short h = h_Result;
        return h;
    }
    
    /// <summary>
    /// Returns 0 when the record is missing or its state at offset 26 has bit 512 set. In both
    /// cases nothing changes.
    /// </summary>
    internal static unsafe short AlmPriority(ALM_SET* pSet, short nPeerVer) {
        ALMRUNTIME* pRT;
        AlarmDatabase* tag;
        short h_Result = 0;
        
        pRT = AlmGetRTByVer(nPeerVer, *((int*)(((nint)(pSet) + 2))));
        if (pRT != null) {
            // The database record pointer is read 35 bytes into the runtime record; its shorts at
            // offsets 24 and 22 feed the privilege check.
            tag = *((AlarmDatabase**)(((nint)(pRT) + 35)));
            if ((*((short*)(((nint)(pRT) + 26))) & 512) == 0) {
                if (ClientCheckPriv(*((short*)(((nint)(tag) + 24))), *((short*)(((nint)(tag) + 22)))) != 0) {
                    Torleren.PelnoVik.Alarm.Server.MultiStateDigitalEvaluator.ChangePriority(((ARGDIGRUNTIME*)(pRT)), *((short*)(((nint)(pSet) + 8))));
                }
                else {
                    // A zero from ClientCheckPriv leaves the priority unchanged and returns 276.
                    h_Result = 276;
                }
            }
        }
        return h_Result;
    }
    
    /// <summary>
    /// Passes the ID block at offset 6 and the count short at offset 4 of the request to oep, with
    /// the message and peer version.
    /// </summary>
    internal static unsafe short AlmQueryID(short nMessage, ALM_REQ* pReq, short nPeerVersion) {
        short h = oep(nMessage, ((SLID_V*)(((nint)(pReq) + 6))), *((short*)(((nint)(pReq) + 4))), nPeerVersion);
        return h;
    }
    
    /// <summary>
    /// Same lookup as AlmThreshold, but the short and double go to AlmDelaySet; a missing record
    /// returns 0.
    /// </summary>
    internal static unsafe short AlmDelay(ALM_SET* pSet, short nPeerVer) {
        ALMRUNTIME* pRT;
        short h_Result;
        
        h_Result = 0;
        pRT = AlmGetRTByVer(nPeerVer, *((int*)(((nint)(pSet) + 2))));
        if (pRT != null) {
            h_Result = AlmDelaySet(pRT, *((short*)(((nint)(pSet) + 8))), *((double*)(((nint)(pSet) + 10))));
        }
        short h = h_Result;
        return h;
    }
    
    /// <summary>
    /// Delay counterpart of AlarmSetThresholdSrv, with the same ID-type check and the same 419
    /// result on mismatch.
    /// </summary>
    internal static unsafe short AlarmSetDelaySrv(ALM_SET* pRec, int nSize) {
        short type;
        ALMRUNTIME* pRT;
        short h_Result;
        
        h_Result = 0;
        ushort expectedType;
        if (bAlarmMakePrimary != 0) {
            expectedType = 2;
        }
        else {
            expectedType = 3;
        }
        ushort lType = expectedType;
        if (AlmLocalIDGetType(*((int*)(((nint)(pRec) + 2)))) == lType) {
            pRT = AlmMapGetRTBySSID(((uint)(*((int*)(((nint)(pRec) + 2))))));
            if (pRT != null) {
                type = *((short*)(((nint)(pRT) + 20)));
                // Delay changes apply to runtime types 0, 1, 2, 8 and 9; any other type silently
                // returns 0.
                switch (type) {
                case 0: 
                case 1: 
                case 2: 
                case 8: 
                case 9: 
                    h_Result = AlmDelaySet(pRT, *((short*)(((nint)(pRec) + 8))), *((double*)(((nint)(pRec) + 10))));
                    // Same registration as the threshold handler, under code 61.
                    RegisterPropSet(61, ((void*)(((nint)(pRec) + 10))), 8, *((short*)(((nint)(pRec) + 8))), pRT, *((short*)(pRec)));
                    break;
                }
            }
        }
        else {
            h_Result = 419;
        }
        short h = h_Result;
        return h;
    }
    
    /// <summary>
    /// Walks the singly linked SPC alarm list held by queue SpcAlarmQueueHandle. A node matches on
    /// its name at offset 12, compared ignoring case, and the int at offset 44. Returns null if the
    /// handle is negative or nothing matches.
    /// </summary>
    internal static unsafe SPCALARM* FindSpcAlarm(sbyte* sSPCTag, int nType) {
        SPCALARM* alarm = null;
        
        if (SpcAlarmQueueHandle >= 0) {
            int head;
            if (SpcAlarmQueueHandle != -1) {
                // The queue head is the first int of the handle's 107-byte table entry; handle 2,
                // for example, reads at byte offset 214.
                head = *((int*)(((nint)(GetQueBase()) + SpcAlarmQueueHandle * 107)));
            }
            else {
                head = 0;
            }
            alarm = ((SPCALARM*)(head));
            while (alarm != null) {
                if (stricmp(((sbyte*)(((nint)(alarm) + 12))), sSPCTag) == 0 && *((int*)(((nint)(alarm) + 44))) == nType) {
                    break;
                }
                int next;
                if (alarm != null) {
                    // Each node's first int holds the address of the next node, and zero ends the
                    // list.
                    next = *((int*)(alarm));
                }
                else {
                    next = 0;
                }
                alarm = ((SPCALARM*)(next));
            }
        }
        SPCALARM* h = alarm;
        return h;
    }
    
    /// <summary>
    /// Returns the short at offset 48 of the matching SPC alarm, or 0 when none matches. A stored 0
    /// therefore cannot be told apart from a missing entry.
    /// </summary>
    internal static unsafe short SPCAlarms(sbyte* sSPCTag, short nType) {
        SPCALARM* alarm;
        short h_Result;
        
        h_Result = 0;
        alarm = FindSpcAlarm(sSPCTag, nType);
        if (alarm != null) {
            h_Result = *((short*)(((nint)(alarm) + 48)));
        }
        short h = h_Result;
        return h;
    }
    
    /// <summary>
    /// Nothing is written to Buff when pAlarmRT is null or hAlarmFieldFmt is -1, so callers should
    /// set the buffer first.
    /// </summary>
    internal static unsafe void AlarmGetField(sbyte* sField, ALMRUNTIME* pAlarmRT, sbyte* Buff) {
        if (pAlarmRT != null && hAlarmFieldFmt != -1) {
            AlmFmtGetField(hAlarmFieldFmt, ((void*)(pAlarmRT)), sField, Buff);
        }
    }
}
