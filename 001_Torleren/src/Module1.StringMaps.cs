/*
 * Provides the low-level pieces behind several tree-based maps and two inline-buffered string
 * types, all reached through raw pointers and fixed byte offsets. The tree iterators step to a
 * predecessor or successor by walking child and parent links, and they treat the head node stored
 * at offset 4 of each tree as the end position. The string map also supplies rotations, subtree
 * erasure and clearing, which reset the head's links and the count at offset 8. Narrow and wide
 * strings keep short contents inside the object and longer contents in a heap buffer, with the
 * size at offset 16 and the capacity at offset 20; the assign, grow, erase and tidy routines keep
 * those two fields consistent. Destruction runs through Delete* helpers, where bit 1 of a flag
 * decides whether the storage is freed after the destructor runs. Small helpers tear down the
 * shared alarm property map and the reload-error table, or test whether an alarm runtime record
 * belongs to the current reload.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// Ignores its argument and returns 536870911. The constant limit is positive, so the fallback
	/// of 1 is never taken, because it only guards against a zero limit. PolledItemAllocatorMaxSize
	/// and StringMapAllocatorMaxSize use the same shape with other constants.
	/// </summary>
	internal static unsafe uint RuntimeAllocatorMaxSize(std.RuntimeSizeInfo* a)
	{
		uint limit = 536870911u;
		uint result;
		if (0u < limit)
		{
			result = limit;
		}
		else
		{
			result = 1u;
		}
		return result;
	}

	/// <summary>
	/// Moves the iterator's node pointer to its in-order predecessor. From a nil node it steps to
	/// the node in that node's right link. If the left child is non-nil, it takes the maximum of
	/// the left subtree. Otherwise it climbs while the current node is its parent's left child.
	/// DecrementTagIterator, DecrementRuntimeIterator and DecrementAlarmMapIterator follow the same
	/// steps over their own node types.
	/// </summary>
	internal static unsafe std.OpResetBase* DecrementOpIterator(std.OpResetBase* a)
	{
		// The iterator's first field is the node pointer, so this cast lets the walk update the
		// iterator in place.
		std.OpTree._Node** current = (std.OpTree._Node**)a;
		if (*OpNodeIsNil(*current) != 0)
		{
			*current = *OpNodeRight(*current);
		}
		else if (*OpNodeIsNil(*OpNodeLeft(*current)) == 0)
		{
			*current = OpNodeMax(*OpNodeLeft(*current));
		}
		else
		{
			// Declared outside the loop because its final value, the ancestor that stopped the
			// climb, becomes the result.
			std.OpTree._Node* parent;
			while (true)
			{
				parent = *OpNodeParent(*current);
				if (*OpNodeIsNil(parent) != 0 || *current != *OpNodeLeft(parent))
				{
					break;
				}
				*current = parent;
			}
			// A non-nil current moves onto the parent that stopped the climb. Example: for a node
			// that is the right child of X, the loop breaks at once and the iterator moves to X.
			// From the leftmost node, the climb stops when the parent is nil, and the iterator
			// moves onto that nil node.
			if (*OpNodeIsNil(*current) == 0)
			{
				*current = parent;
			}
		}
		return a;
	}

	/// <summary>
	/// Same predecessor walk as DecrementOpIterator, applied to DeviceTagTree nodes.
	/// </summary>
	internal static unsafe std.TagResetBase* DecrementTagIterator(std.TagResetBase* a)
	{
		std.DeviceTagTree._Node** current = (std.DeviceTagTree._Node**)a;
		if (*TagNodeIsNil(*current) != 0)
		{
			*current = *TagNodeRight(*current);
		}
		else if (*TagNodeIsNil(*TagNodeLeft(*current)) == 0)
		{
			*current = TagNodeMax(*TagNodeLeft(*current));
		}
		else
		{
			std.DeviceTagTree._Node* parent;
			while (true)
			{
				parent = *TagNodeParent(*current);
				if (*TagNodeIsNil(parent) != 0 || *current != *TagNodeLeft(parent))
				{
					break;
				}
				*current = parent;
			}
			if (*TagNodeIsNil(*current) == 0)
			{
				*current = parent;
			}
		}
		return a;
	}

	/// <summary>
	/// Same predecessor walk as DecrementOpIterator, applied to RuntimeTree nodes.
	/// </summary>
	internal static unsafe std.RuntimeResetBase* DecrementRuntimeIterator(std.RuntimeResetBase* a)
	{
		std.RuntimeTree._Node** current = (std.RuntimeTree._Node**)a;
		if (*RuntimeNodeIsNil(*current) != 0)
		{
			*current = *RuntimeNodeRight(*current);
		}
		else if (*RuntimeNodeIsNil(*RuntimeNodeLeft(*current)) == 0)
		{
			*current = RuntimeNodeMax(*RuntimeNodeLeft(*current));
		}
		else
		{
			std.RuntimeTree._Node* parent;
			while (true)
			{
				parent = *RuntimeNodeParent(*current);
				if (*RuntimeNodeIsNil(parent) != 0 || *current != *RuntimeNodeLeft(parent))
				{
					break;
				}
				*current = parent;
			}
			if (*RuntimeNodeIsNil(*current) == 0)
			{
				*current = parent;
			}
		}
		return a;
	}

	/// <summary>
	/// Returns its argument unchanged; each Forward* helper in this class only passes a pointer
	/// through.
	/// </summary>
	internal static unsafe AlarmDevicePropTag** ForwardDevicePropTag(AlarmDevicePropTag** _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.AlarmPropKey* ForwardAlarmPropKey(std.AlarmPropKey* _Arg)
	{
		return _Arg;
	}

	internal static unsafe AlarmDevicePolledItem** ForwardPolledItem(AlarmDevicePolledItem** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Builds a node holding the pointed-to value with PolledItemBuyNode, then inserts it with
	/// PolledItemInsertNoHint, which writes the outcome into b. b is returned so the caller reads
	/// the result from its own storage.
	/// </summary>
	internal static unsafe std.PolledItemInsertResult* InsertPolledItem(std.PolledItemTree* a, std.PolledItemInsertResult* b, AlarmDevicePolledItem** _Val)
	{
		PolledItemInsertNoHint(a, b, PolledItemBuyNode((std.PolledItemTreeBase*)a, ForwardPolledItem(_Val)), false);
		return b;
	}

	internal static unsafe ALMRUNTIME** ForwardRuntime(ALMRUNTIME** _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Fills a two-slot pair: the four bytes at _Val1 go to offset 0 and the four bytes at _Val2 go
	/// to offset 4, so the layout assumes 4-byte slots. InitTagPolledPair, InitDeviceTagPair and
	/// InitRuntimeItemPair write their pairs the same way.
	/// </summary>
	internal static unsafe std.AlarmRuntimePairBase* InitRuntimePolledPair(std.AlarmRuntimePairBase* a, ALMRUNTIME** _Val1, AlarmDevicePolledItem** _Val2)
	{
		*(int*)a = *(int*)ForwardRuntime(_Val1);
		*(int*)((nint)a + 4) = *(int*)ForwardPolledItem(_Val2);
		return a;
	}

	internal static unsafe std.AlarmRuntimeKey* ForwardRuntimeKey(std.AlarmRuntimeKey* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.AlarmTagPairBase* InitTagPolledPair(std.AlarmTagPairBase* a, AlarmDevicePropTag** _Val1, AlarmDevicePolledItem** _Val2)
	{
		*(int*)a = *(int*)ForwardDevicePropTag(_Val1);
		*(int*)((nint)a + 4) = *(int*)ForwardPolledItem(_Val2);
		return a;
	}

	internal static unsafe std.AlarmTagKey* ForwardTagKey(std.AlarmTagKey* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.OpValue* ForwardOpValue(std.OpValue* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.AlarmMapRange* ForwardAlarmMapRange(std.AlarmMapRange* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.DeviceTagSlot* ForwardDeviceTagSlot(std.DeviceTagSlot* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.RuntimeSlot* ForwardRuntimeSlot(std.RuntimeSlot* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Treats a as an AlarmPropOpAssign and hands the value and the flag to InitAlarmPropOpPair.
	/// InitAlarmDeviceSet and InitAlarmRuntimeSet do the same with their slot types.
	/// </summary>
	internal static unsafe std.AlarmPropSet* InitAlarmPropSet(std.AlarmPropSet* a, std.OpValue* _Val1, bool* _Val2)
	{
		InitAlarmPropOpPair((std.AlarmPropOpAssign*)a, ForwardOpValue(_Val1), ForwardBool(_Val2));
		return a;
	}

	internal static unsafe std.AlarmDeviceSet* InitAlarmDeviceSet(std.AlarmDeviceSet* a, std.DeviceTagSlot* _Val1, bool* _Val2)
	{
		InitAlarmDeviceSlotPair((std.AlarmDeviceSlotAssign*)a, ForwardDeviceTagSlot(_Val1), ForwardBool(_Val2));
		return a;
	}

	internal static unsafe std.AlarmRuntimeSet* InitAlarmRuntimeSet(std.AlarmRuntimeSet* a, std.RuntimeSlot* _Val1, bool* _Val2)
	{
		InitAlarmRuntimeSlotPair((std.AlarmRuntimeSlotAssign*)a, ForwardRuntimeSlot(_Val1), ForwardBool(_Val2));
		return a;
	}

	/// <summary>
	/// Runs the destructor chain in place through DeleteTreeValue with flag 0, so the memory itself
	/// stays allocated.
	/// </summary>
	internal static unsafe void DestroyTreeValue(std.TreeValueRef* _Ptr)
	{
		DeleteTreeValue(_Ptr, 0u);
	}

	internal static unsafe std.OpValue* ForwardOpValueRef(std.OpValue* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.RuntimeSlot* ForwardRuntimeSlotRef(std.RuntimeSlot* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.DeviceTagSlot* ForwardDeviceTagSlotRef(std.DeviceTagSlot* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// Bit 1 of b decides whether the storage is deleted after destruction, and every Delete*
	/// helper here follows this rule. The pointer is returned either way, so it must not be
	/// dereferenced after a call that frees it.
	/// </summary>
	internal static unsafe void* DeleteTreeValue(std.TreeValueRef* a, uint b)
	{
		DestructTreeValue(a);
		if ((b & 1u) != 0u)
		{
			delete((void*)a);
		}
		return (void*)a;
	}

	internal static unsafe void DestructTreeValue(std.TreeValueRef* a)
	{
		DestructTreeValuePair((std.TreeValuePair*)a);
	}

	/// <summary>
	/// The pair's teardown consists of destroying the string buffer at its start.
	/// </summary>
	internal static unsafe void DestructTreeValuePair(std.TreeValuePair* a)
	{
		DestroyStringBuffer((std.StringBuffer*)a);
	}

	internal static unsafe std.DeviceTagSlot* AdvanceDeviceTagSlot(std.DeviceTagSlot* a)
	{
		AdvanceTagIterator((std.TagIteratorBase*)a);
		return a;
	}

	internal static unsafe std.AlarmMapRange* RetreatAlarmMapRange(std.AlarmMapRange* a)
	{
		DecrementAlarmMapIterator((std.AlarmMapIterator*)a);
		return a;
	}

	internal static unsafe std.PolledItemInsertResult* InitPolledItemInsertResult(std.PolledItemInsertResult* a, std.AlarmMapRange* _Val1, bool* _Val2)
	{
		InitPolledItemInsertPair((std.PolledItemInsertPair*)a, ForwardAlarmMapRangeRef(_Val1), MoveBool(_Val2));
		return a;
	}

	/// <summary>
	/// Reads the allocator at byte offset 13 of the tree; PolledItemAllocatorMaxSize ignores it and
	/// returns the constant 1073741823.
	/// </summary>
	internal static unsafe uint PolledItemTreeMaxSize(std.PolledItemTree* a)
	{
		return PolledItemAllocatorMaxSize((std.PolledItemAllocator*)((nint)a + 13));
	}

	internal static unsafe std.AlarmMapIterator* DecrementAlarmMapIterator(std.AlarmMapIterator* a)
	{
		std.AlarmMapTree._Node** current = (std.AlarmMapTree._Node**)a;
		if (*AlarmNodeIsNil(*current) != 0)
		{
			*current = *AlarmNodeRight(*current);
		}
		else if (*AlarmNodeIsNil(*AlarmNodeLeft(*current)) == 0)
		{
			*current = AlarmNodeMax(*AlarmNodeLeft(*current));
		}
		else
		{
			std.AlarmMapTree._Node* parent;
			while (true)
			{
				parent = *AlarmNodeParent(*current);
				if (*AlarmNodeIsNil(parent) != 0 || *current != *AlarmNodeLeft(parent))
				{
					break;
				}
				*current = parent;
			}
			if (*AlarmNodeIsNil(*current) == 0)
			{
				*current = parent;
			}
		}
		return a;
	}

	internal static unsafe uint PolledItemAllocatorMaxSize(std.PolledItemAllocator* a)
	{
		uint limit = 1073741823u;
		uint result;
		if (0u < limit)
		{
			result = limit;
		}
		else
		{
			result = 1u;
		}
		return result;
	}

	/// <summary>
	/// Copy-constructs a key at _Pdest from _Src through ConstructAlarmPropKeyCore, passing the
	/// allocator argument along unchanged; ConstructRuntimeKey and ConstructTagKey do the same for
	/// their key types.
	/// </summary>
	internal static unsafe void ConstructAlarmPropKey(std.OpTreeSizeInfo* _Alval, std.AlarmPropKey* _Pdest, std.AlarmPropKey* _Src)
	{
		ConstructAlarmPropKeyCore(_Alval, _Pdest, ForwardAlarmPropKey(_Src));
	}

	internal static unsafe void ConstructRuntimeKey(std.RuntimeSizeInfo* _Alval, std.AlarmRuntimeKey* _Pdest, std.AlarmRuntimeKey* _Src)
	{
		ConstructRuntimeKeyCore(_Alval, _Pdest, ForwardRuntimeKey(_Src));
	}

	internal static unsafe void ConstructTagKey(std.DeviceTagSizeInfo* _Alval, std.AlarmTagKey* _Pdest, std.AlarmTagKey* _Src)
	{
		ConstructTagKeyCore(_Alval, _Pdest, ForwardTagKey(_Src));
	}

	internal static unsafe std.PolledItemInsertResult* InitPolledItemInsertResultFrom(std.PolledItemInsertResult* a, std.AlarmMapRange* _Val1, bool* _Val2)
	{
		InitPolledItemInsertPairFrom((std.PolledItemInsertPair*)a, ForwardAlarmMapRange(_Val1), ForwardBool(_Val2));
		return a;
	}

	internal static unsafe std.AlarmMapRange* ForwardAlarmMapRangeRef(std.AlarmMapRange* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void ConstructPolledItem(std.PolledItemAllocator* _Alval, PolledItem** _Pdest, AlarmDevicePolledItem** _Src)
	{
		ConstructPolledItemCore(_Alval, _Pdest, ForwardPolledItem(_Src));
	}

	/// <summary>
	/// The source key holds a string buffer at offset 0 and a DeviceTag pointer at offset 28, and
	/// both are handed to InitAlarmPropPair.
	/// </summary>
	internal static unsafe std.AlarmPropKey* CopyAlarmPropKey(std.AlarmPropKey* a, std.AlarmPropKey* _Right)
	{
		InitAlarmPropPair((std.AlarmPropPairBase*)a, ForwardStringBuffer((std.StringBuffer*)_Right), ForwardDeviceTag((DeviceTag**)((nint)_Right + 28)));
		return a;
	}

	/// <summary>
	/// The source key holds a DeviceTag pointer at offset 0 and a PolledItem pointer at offset 4.
	/// CopyRuntimeKey uses the same layout, with an ALMRUNTIME pointer first.
	/// </summary>
	internal static unsafe std.AlarmTagKey* CopyTagKey(std.AlarmTagKey* a, std.AlarmTagKey* _Right)
	{
		InitDeviceTagPair((std.AlarmTagPairBase*)a, ForwardDeviceTagKey((DeviceTag**)_Right), ForwardPolledItemPtr((PolledItem**)((nint)_Right + 4)));
		return a;
	}

	internal static unsafe std.AlarmRuntimeKey* CopyRuntimeKey(std.AlarmRuntimeKey* a, std.AlarmRuntimeKey* _Right)
	{
		InitRuntimeItemPair((std.AlarmRuntimePairBase*)a, ForwardRuntimePtr((ALMRUNTIME**)_Right), ForwardPolledItemPtr((PolledItem**)((nint)_Right + 4)));
		return a;
	}

	internal static unsafe std.AlarmTagPairBase* InitDeviceTagPair(std.AlarmTagPairBase* a, DeviceTag** _Val1, PolledItem** _Val2)
	{
		*(int*)a = *(int*)ForwardDeviceTagValue(_Val1);
		*(int*)((nint)a + 4) = *(int*)ForwardPolledItemValue(_Val2);
		return a;
	}

	internal static unsafe std.AlarmRuntimePairBase* InitRuntimeItemPair(std.AlarmRuntimePairBase* a, ALMRUNTIME** _Val1, PolledItem** _Val2)
	{
		*(int*)a = *(int*)ForwardRuntimeValue(_Val1);
		*(int*)((nint)a + 4) = *(int*)ForwardPolledItemValue(_Val2);
		return a;
	}

	internal static unsafe DeviceTag** ForwardDeviceTag(DeviceTag** _Arg)
	{
		return _Arg;
	}

	internal static unsafe DeviceTag** ForwardDeviceTagKey(DeviceTag** _Arg)
	{
		return _Arg;
	}

	internal static unsafe PolledItem** ForwardPolledItemPtr(PolledItem** _Arg)
	{
		return _Arg;
	}

	internal static unsafe ALMRUNTIME** ForwardRuntimePtr(ALMRUNTIME** _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.StringBuffer* ForwardStringBufferRef(std.StringBuffer* _Arg)
	{
		return _Arg;
	}

	internal static unsafe DeviceTag** ForwardDeviceTagRef(DeviceTag** _Arg)
	{
		return _Arg;
	}

	internal static unsafe DeviceTag** ForwardDeviceTagValue(DeviceTag** _Arg)
	{
		return _Arg;
	}

	internal static unsafe PolledItem** ForwardPolledItemValue(PolledItem** _Arg)
	{
		return _Arg;
	}

	internal static unsafe ALMRUNTIME** ForwardRuntimeValue(ALMRUNTIME** _Arg)
	{
		return _Arg;
	}

	internal static unsafe AlarmPropMap* GetAlarmPropMap()
	{
		return AlarmPropMapInstance;
	}

	/// <summary>
	/// Destroys the shared map with flag 1, which destructs it and then deletes it. It then clears
	/// the static field, so a second call finds null and does nothing, and GetAlarmPropMap returns
	/// null afterwards unless the field is set again.
	/// </summary>
	internal static unsafe void DestroyAlarmPropMap()
	{
		AlarmPropMap* map = AlarmPropMapInstance;
		if (map != null)
		{
			DeleteAlarmPropMap(map, 1u);
		}
		AlarmPropMapInstance = null;
	}

	internal static unsafe void* DeleteAlarmPropMap(AlarmPropMap* a, uint b)
	{
		DestructAlarmPropMap(a);
		if ((b & 1u) != 0u)
		{
			delete((void*)a);
		}
		return (void*)a;
	}

	internal static unsafe void DestructAlarmPropMap(AlarmPropMap* a)
	{
		DestructAlarmPropMapBase((std.AlarmPropMapBase*)a);
	}

	/// <summary>
	/// The whole teardown is delegated to DestructStringMapBase, which treats the map as a string
	/// map.
	/// </summary>
	internal static unsafe void DestructAlarmPropMapBase(std.AlarmPropMapBase* a)
	{
		DestructStringMapBase((std.StringMapBase*)a);
	}

	internal static unsafe void DestructStringMapValue(std.StringMapValue* a)
	{
		DestructStringMapValuePair((std.StringMapValuePair*)a);
	}

	internal static unsafe void DestructStringMapValuePair(std.StringMapValuePair* a)
	{
		DestroyStringBuffer((std.StringBuffer*)a);
	}

	/// <summary>
	/// Builds the begin iterator in b by attaching it to the node that GetStringMapLeftmost reads
	/// from the head node, with the map itself as the owning list.
	/// </summary>
	internal static unsafe std.StringMapHandle* GetStringMapBegin(std.StringMapBase* a, std.StringMapHandle* b)
	{
		AttachStringNodeToList(b, *GetStringMapLeftmost(a), (std.StringMapList*)a);
		return b;
	}

	internal static unsafe char* GetWideStringPointer(std.CStringBuffer* a)
	{
		return GetWideStringData(a);
	}

	/// <summary>
	/// Returns the address of the head node's GetLeftLinkSlot link, which holds the first node used
	/// by GetStringMapBegin. Returning the address lets ClearStringMap overwrite the link directly.
	/// </summary>
	internal static unsafe std.StringNodeTree._Node** GetStringMapLeftmost(std.StringMapBase* a)
	{
		return GetLeftLinkSlot(*(std.StringNodeTree._Node**)((nint)a + 4));
	}

	/// <summary>
	/// Releases the head node stored at offset 4 through the node allocator at offset 12. After
	/// this call the map's root, end and first-node links point at freed memory.
	/// </summary>
	internal static unsafe void FreeStringMapHead(std.StringMapList* a)
	{
		DeallocateStringNode((std.StringNodeAllocator*)((nint)a + 12), *(std.StringNodeTree._Node**)((nint)a + 4), 1u);
	}

	internal static unsafe std.StringMapAllocator* InitStringMapAllocator(std.StringMapAllocator* a)
	{
		return a;
	}

	/// <summary>
	/// Returns the wide string to its inline state. If _Built is set and the capacity at offset 20
	/// is 8 or more, the characters live in a heap buffer whose pointer is at offset 0. The first
	/// _Newsize characters are copied into the object's own storage, and then the buffer of
	/// capacity + 1 characters is freed. Example: capacity 15 and _Newsize 3 copy 3 characters
	/// inline, free 16, and leave capacity 7 and length 3.
	/// </summary>
	internal static unsafe void TidyWideString(std.CStringBuffer* a, [MarshalAs(UnmanagedType.U1)] bool _Built, uint _Newsize)
	{
		if (_Built)
		{
			if (8u <= (uint)(*(int*)((nint)a + 20)))
			{
				char* buffer = *(char**)a;
				if (0u < _Newsize)
				{
					// The copy has to come before the free, because its source is the heap buffer
					// being released.
					CopyWideRange((char*)a, buffer, _Newsize);
				}
				DeallocateWideChars((Torleren.TorlerenAllocator*)((nint)a + 24), buffer, (uint)(*(int*)((nint)a + 20) + 1));
			}
		}
		*(int*)((nint)a + 20) = 7;
		// Because the capacity is now 7, _Newsize must fit the inline storage.
		SetWideStringLength(a, _Newsize);
	}

	internal static unsafe void DestructAllocatorHolder(std.AllocatorHolder* a)
	{
		DestructTorlerenAllocator((Torleren.TorlerenAllocator*)((nint)a + 24));
	}

	/// <summary>
	/// Measures the terminated byte string with GetNarrowLength and assigns that many bytes through
	/// the pointer-and-count overload.
	/// </summary>
	internal static unsafe std.NarrowString* AssignNarrowString(std.NarrowString* a, sbyte* _Ptr)
	{
		return AssignNarrowString(a, _Ptr, GetNarrowLength(_Ptr));
	}

	/// <summary>
	/// Narrow counterpart of TidyWideString, with a heap threshold of 16 and an inline capacity of
	/// 15 bytes. GrowNarrowString only calls it with a size already below 16.
	/// </summary>
	internal static unsafe void TidyNarrowString(std.NarrowString* a, [MarshalAs(UnmanagedType.U1)] bool _Built, uint _Newsize)
	{
		if (_Built)
		{
			if (16u <= (uint)(*(int*)((nint)a + 20)))
			{
				sbyte* buffer = *(sbyte**)a;
				if (0u < _Newsize)
				{
					CopyBytes((sbyte*)a, buffer, _Newsize);
				}
				DeallocateNarrowChars((Torleren.ByteAllocator*)((nint)a + 24), buffer, (uint)(*(int*)((nint)a + 20) + 1));
			}
		}
		*(int*)((nint)a + 20) = 15;
		SetNarrowStringLength(a, _Newsize);
	}

	internal static unsafe void DestructNarrowAllocatorHolder(std.NarrowAllocatorHolder* a)
	{
		DestructByteAllocator((Torleren.ByteAllocator*)((nint)a + 24));
	}

	internal static unsafe Torleren.ByteAllocator* InitByteAllocator(Torleren.ByteAllocator* a)
	{
		return a;
	}

	[SpecialName]
	internal static unsafe Torleren.ByteAllocator* InitByteAllocator(Torleren.ByteAllocator* a, Torleren.ByteAllocator* b)
	{
		return a;
	}

	internal static unsafe void DestructByteAllocator(Torleren.ByteAllocator* a)
	{
	}

	/// <summary>
	/// Copies the allocator held at offset 24 of the string into b and returns b.
	/// </summary>
	internal static unsafe std.StringAllocator* GetStringAllocator(std.StringBuffer* a, std.StringAllocator* b)
	{
		AssignAllocator(b, (std.StringAllocator*)((nint)a + 24));
		return b;
	}

	[SpecialName]
	internal static unsafe std.StringMapAllocator* InitStringMapAllocator(std.StringMapAllocator* a, std.StringMapAllocator* b)
	{
		return a;
	}

	/// <summary>
	/// Ignores the allocator and the count, and releases the single node with delete.
	/// </summary>
	internal static unsafe void DeallocateStringNode(std.StringNodeAllocator* a, std.StringNodeTree._Node* _Ptr, uint count)
	{
		delete((void*)_Ptr);
	}

	internal static unsafe void DestructTorlerenAllocator(Torleren.TorlerenAllocator* a)
	{
	}

	/// <summary>
	/// Ignores the allocator and the character count, and frees p with FreeBlock.
	/// DeallocateNarrowChars does the same for byte buffers.
	/// </summary>
	internal static unsafe void DeallocateWideChars(Torleren.TorlerenAllocator* a, char* p, uint n)
	{
		FreeBlock((void*)p);
	}

	internal static unsafe void DeallocateNarrowChars(Torleren.ByteAllocator* a, sbyte* p, uint n)
	{
		FreeBlock((void*)p);
	}

	/// <summary>
	/// Erases every node reachable from the root, then points the root, first-node and last-node
	/// links back at the head node and zeroes the element count at offset 8, which is the empty-map
	/// state. The erase must come first, because afterwards the root link no longer reaches the old
	/// nodes.
	/// </summary>
	internal static unsafe void ClearStringMap(std.StringMapBase* a)
	{
		EraseStringSubtree(a, *GetHeadLinkSlot(a));
		*GetHeadLinkSlot(a) = *(std.StringNodeTree._Node**)((nint)a + 4);
		*GetStringMapLeftmost(a) = *(std.StringNodeTree._Node**)((nint)a + 4);
		*GetStringMapRightmost(a) = *(std.StringNodeTree._Node**)((nint)a + 4);
		*(int*)((nint)a + 8) = 0;
	}

	/// <summary>
	/// Each node keeps its colour byte at offset 48.
	/// </summary>
	internal static unsafe sbyte* GetStringNodeColor(std.StringNodeTree._Node* _Pnode)
	{
		return (sbyte*)((nint)_Pnode + 48);
	}

	/// <summary>
	/// Sets up the comparer at offset 0 and the two allocators at offsets 12 and 13 from the same
	/// _Al. The comparer init and both allocator inits only return their target, so nothing is
	/// copied into the tree here.
	/// </summary>
	internal static unsafe std.StringMapNodeTree* InitStringMapNodeTree(std.StringMapNodeTree* a, WStringComparerNoCase* _Parg, std.StringMapAllocator* _Al)
	{
		InitStringMapCompare((std.StringMapCompareHolder*)a, *_Parg);
		InitStringNodeAllocator((std.StringNodeAllocator*)((nint)a + 12), _Al);
		InitStringMapAllocator((std.StringMapAllocator*)((nint)a + 13), _Al);
		return a;
	}

	/// <summary>
	/// The allocator argument is unused; the request goes to AllocateStringNodesCore with a null
	/// second argument.
	/// </summary>
	internal static unsafe std.StringNodeTree._Node* AllocateStringNodes(std.StringNodeAllocator* a, uint _Count)
	{
		return AllocateStringNodesCore(_Count, null);
	}

	/// <summary>
	/// Assigns up to _Count bytes of _Right, starting at _Roff. An offset past the end throws, and
	/// the count is clipped to the bytes that remain. Example: size 10, _Roff 3 and _Count 100 give
	/// num 7.
	/// </summary>
	internal static unsafe std.NarrowString* AssignNarrowString(std.NarrowString* a, std.NarrowString* _Right, uint _Roff, uint _Count)
	{
		if (GetNarrowSize(_Right) < _Roff)
		{
			ThrowNarrowOutOfRange(a);
		}
		uint num = GetNarrowSize(_Right) - _Roff;
		if (_Count < num)
		{
			num = _Count;
		}
		// When a string is assigned from itself, the bytes after the range are erased first and
		// then the bytes before it, all in place. The tail goes first so that _Roff still marks
		// the start of the kept bytes during the second erase.
		if ((nint)a == (nint)_Right)
		{
			EraseNarrowString(a, _Roff + num, NarrowStringNpos);
			EraseNarrowString(a, 0u, _Roff);
		}
		else if (GrowNarrowString(a, num, false))
		{
			CopyBytes(GetNarrowBuffer(a), (sbyte*)((nint)GetNarrowBufferConst(_Right) + (int)_Roff), num);
			SetNarrowStringLength(a, num);
		}
		return a;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool GrowNarrowString(std.NarrowString* a, uint _Newsize, [MarshalAs(UnmanagedType.U1)] bool _Trim)
	{
		if (GetNarrowMaxSize(a) < _Newsize)
		{
			ThrowNarrowLengthError(a);
		}
		if ((uint)(*(int*)((nint)a + 20)) < _Newsize)
		{
			CopyNarrowString(a, _Newsize, (uint)(*(int*)((nint)a + 16)));
		}
		else if (_Trim && _Newsize < 16u)
		{
			uint num;
			if (_Newsize < (uint)(*(int*)((nint)a + 16)))
			{
				num = _Newsize;
			}
			else
			{
				num = (uint)(*(int*)((nint)a + 16));
			}
			TidyNarrowString(a, true, num);
		}
		else if (_Newsize == 0u)
		{
			SetNarrowStringLength(a, 0u);
		}
		return 0u < _Newsize;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsInsideNarrowString(std.NarrowString* a, sbyte* _Ptr)
	{
		if (_Ptr == null || (nuint)(nint)_Ptr < (nuint)(nint)GetNarrowBuffer(a) || (nuint)((nint)GetNarrowBuffer(a) + *(int*)((nint)a + 16)) <= (nuint)(nint)_Ptr)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Frees a subtree without rebalancing, stopping at nodes whose nil flag is set. Each pass
	/// recurses into the child in the GetStringNodeLeftSlot link and then moves along the
	/// GetLeftLinkSlot link, so recursion depth grows along one direction only while the loop
	/// handles the other.
	/// </summary>
	internal static unsafe void EraseStringSubtree(std.StringMapBase* a, std.StringNodeTree._Node* _Rootnode)
	{
		std.StringNodeTree._Node* node = _Rootnode;
		while (*GetStringNodeNilFlag(node) == 0)
		{
			EraseStringSubtree(a, *GetStringNodeLeftSlot(node));
			// The next node is read before _Rootnode is destroyed, because its links are gone once
			// that node is deallocated.
			node = *GetLeftLinkSlot(node);
			// The value is destroyed in place first, and the node memory is released separately on
			// the next line.
			DestroyStringMapValue((std.StringMapAllocator*)((nint)a + 13), ForwardStringMapValue(GetStringValueFromNode(_Rootnode)));
			DeallocateStringNode((std.StringNodeAllocator*)((nint)a + 12), _Rootnode, 1u);
			_Rootnode = node;
		}
	}

	/// <summary>
	/// Rotates around _Wherenode, lifting its child from the GetStringNodeLeftSlot link into its
	/// place. The pivot's GetLeftLinkSlot subtree moves across to _Wherenode.
	/// GetStringNodeRightSlot acts as the parent link and is updated for the moved subtree, the
	/// pivot and _Wherenode. Ordering is preserved, and colours are not touched.
	/// </summary>
	internal static unsafe void RotateStringMapLeft(std.StringMapBase* a, std.StringNodeTree._Node* _Wherenode)
	{
		std.StringNodeTree._Node* pivot = *GetStringNodeLeftSlot(_Wherenode);
		*GetStringNodeLeftSlot(_Wherenode) = *GetLeftLinkSlot(pivot);
		if (*GetStringNodeNilFlag(*GetLeftLinkSlot(pivot)) == 0)
		{
			*GetStringNodeRightSlot(*GetLeftLinkSlot(pivot)) = _Wherenode;
		}
		*GetStringNodeRightSlot(pivot) = *GetStringNodeRightSlot(_Wherenode);
		// Whichever link pointed at _Wherenode gets the pivot: the root slot if _Wherenode was the
		// root, otherwise the parent's child link on _Wherenode's side.
		if (_Wherenode == *GetHeadLinkSlot(a))
		{
			*GetHeadLinkSlot(a) = pivot;
		}
		else if (_Wherenode == *GetLeftLinkSlot(*GetStringNodeRightSlot(_Wherenode)))
		{
			*GetLeftLinkSlot(*GetStringNodeRightSlot(_Wherenode)) = pivot;
		}
		else
		{
			*GetStringNodeLeftSlot(*GetStringNodeRightSlot(_Wherenode)) = pivot;
		}
		*GetLeftLinkSlot(pivot) = _Wherenode;
		*GetStringNodeRightSlot(_Wherenode) = pivot;
	}

	/// <summary>
	/// Returns the address of the head node's GetStringNodeLeftSlot link, the counterpart of
	/// GetStringMapLeftmost; ClearStringMap resets it to the head.
	/// </summary>
	internal static unsafe std.StringNodeTree._Node** GetStringMapRightmost(std.StringMapBase* a)
	{
		return GetStringNodeLeftSlot(*(std.StringNodeTree._Node**)((nint)a + 4));
	}

	/// <summary>
	/// Mirror of RotateStringMapLeft: the child in the GetLeftLinkSlot link is lifted, and the two
	/// child links swap roles throughout.
	/// </summary>
	internal static unsafe void RotateStringMapRight(std.StringMapBase* a, std.StringNodeTree._Node* _Wherenode)
	{
		std.StringNodeTree._Node* pivot = *GetLeftLinkSlot(_Wherenode);
		*GetLeftLinkSlot(_Wherenode) = *GetStringNodeLeftSlot(pivot);
		if (*GetStringNodeNilFlag(*GetStringNodeLeftSlot(pivot)) == 0)
		{
			*GetStringNodeRightSlot(*GetStringNodeLeftSlot(pivot)) = _Wherenode;
		}
		*GetStringNodeRightSlot(pivot) = *GetStringNodeRightSlot(_Wherenode);
		if (_Wherenode == *GetHeadLinkSlot(a))
		{
			*GetHeadLinkSlot(a) = pivot;
		}
		else if (_Wherenode == *GetStringNodeLeftSlot(*GetStringNodeRightSlot(_Wherenode)))
		{
			*GetStringNodeLeftSlot(*GetStringNodeRightSlot(_Wherenode)) = pivot;
		}
		else
		{
			*GetLeftLinkSlot(*GetStringNodeRightSlot(_Wherenode)) = pivot;
		}
		*GetStringNodeLeftSlot(pivot) = _Wherenode;
		*GetStringNodeRightSlot(_Wherenode) = pivot;
	}

	/// <summary>
	/// Follows GetStringNodeLeftSlot links until the next one is nil. GetStringSubtreeMin does the
	/// same along GetLeftLinkSlot, and the iterators use these two walks to find successors and
	/// predecessors.
	/// </summary>
	internal static unsafe std.StringNodeTree._Node* GetStringSubtreeMax(std.StringNodeTree._Node* _Pnode)
	{
		while (*GetStringNodeNilFlag(*GetStringNodeLeftSlot(_Pnode)) == 0)
		{
			_Pnode = *GetStringNodeLeftSlot(_Pnode);
		}
		return _Pnode;
	}

	internal static unsafe std.StringNodeTree._Node* GetStringSubtreeMin(std.StringNodeTree._Node* _Pnode)
	{
		while (*GetStringNodeNilFlag(*GetLeftLinkSlot(_Pnode)) == 0)
		{
			_Pnode = *GetLeftLinkSlot(_Pnode);
		}
		return _Pnode;
	}

	internal static unsafe std.StringMapCompareHolder* InitStringMapCompare(std.StringMapCompareHolder* a, WStringComparerNoCase _Parg)
	{
		return a;
	}

	internal static unsafe std.StringMapTree* IncrementStringMapTree(std.StringMapTree* a)
	{
		IncrementStringIterator((std.StringMapIterator*)a);
		return a;
	}

	/// <summary>
	/// Removes up to _Count bytes at _Off. An offset past the size at offset 16 throws, and the
	/// count is clipped to the bytes after _Off. The tail is shifted down with MoveBytes, and its
	/// source and destination can overlap. Example: size 10, _Off 2 and _Count 5 move the 3 bytes
	/// at 7..9 to 2..4 and set the size to 5.
	/// </summary>
	internal static unsafe std.NarrowString* EraseNarrowString(std.NarrowString* a, uint _Off, uint _Count)
	{
		if ((uint)(*(int*)((nint)a + 16)) < _Off)
		{
			ThrowNarrowOutOfRange(a);
		}
		if ((uint)(*(int*)((nint)a + 16) - (int)_Off) < _Count)
		{
			_Count = (uint)(*(int*)((nint)a + 16)) - _Off;
		}
		if (0u < _Count)
		{
			MoveBytes((sbyte*)((nint)GetNarrowBuffer(a) + (int)_Off), (sbyte*)((nint)GetNarrowBuffer(a) + (int)_Off + (int)_Count), (uint)(*(int*)((nint)a + 16)) - _Off - _Count);
			uint newSize = (uint)(*(int*)((nint)a + 16)) - _Count;
			SetNarrowStringLength(a, newSize);
		}
		return a;
	}

	internal static unsafe uint GetNarrowSize(std.NarrowString* a)
	{
		return (uint)(*(int*)((nint)a + 16));
	}

	/// <summary>
	/// Returns one less than the allocator limit, but at least 1. Because GetByteAllocatorMaxSize
	/// returns uint.MaxValue, the result is 4294967294.
	/// </summary>
	internal static unsafe uint GetNarrowMaxSize(std.NarrowString* a)
	{
		uint num = GetByteAllocatorMaxSize((Torleren.ByteAllocator*)((nint)a + 24));
		int result;
		if (num <= 1u)
		{
			result = 1;
		}
		else
		{
			result = (int)num - 1;
		}
		return (uint)result;
	}

	/// <summary>
	/// Moves to the in-order successor. If there is a child in the GetStringNodeLeftSlot link, it
	/// takes that subtree's minimum. Otherwise it climbs through GetStringNodeRightSlot parents
	/// while arriving from that same link, then lands on the parent that stopped the climb, which
	/// may be a nil node. A nil starting position is left unchanged.
	/// </summary>
	internal static unsafe std.StringMapIterator* IncrementStringIterator(std.StringMapIterator* a)
	{
		std.StringNodeTree._Node** current = (std.StringNodeTree._Node**)a;
		if (*GetStringNodeNilFlag(*current) == 0)
		{
			if (*GetStringNodeNilFlag(*GetStringNodeLeftSlot(*current)) == 0)
			{
				*current = GetStringSubtreeMin(*GetStringNodeLeftSlot(*current));
			}
			else
			{
				std.StringNodeTree._Node* parent;
				while (true)
				{
					parent = *GetStringNodeRightSlot(*current);
					if (*GetStringNodeNilFlag(parent) != 0 || *current != *GetStringNodeLeftSlot(parent))
					{
						break;
					}
					*current = parent;
				}
				*current = parent;
			}
		}
		return a;
	}

	internal static unsafe uint GetByteAllocatorMaxSize(Torleren.ByteAllocator* a)
	{
		return uint.MaxValue;
	}

	internal static unsafe std.StringMapValue* InitStringMapValue(std.StringMapValue* a, std.StringBuffer* _Val1, ALM_PROP_TAG_INFO* _Val2)
	{
		InitStringMapValuePair((std.StringMapValuePair*)a, ForwardStringKey(_Val1), ForwardPropTagInfo(_Val2));
		return a;
	}

	/// <summary>
	/// Builds a node from the value with BuyStringNode and inserts it through
	/// InsertStringNodeNoHint, which writes the iterator-and-flag result into b.
	/// </summary>
	internal static unsafe std.StringMapInsertResult* InsertStringMapValue(std.StringMapBase* a, std.StringMapInsertResult* b, std.StringMapValue* _Val)
	{
		InsertStringNodeNoHint(a, b, BuyStringNode((std.StringMapList*)a, ForwardStringMapValueRef(_Val)), false);
		return b;
	}

	/// <summary>
	/// AllocatorsEqual always returns true, so this always returns false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool AllocatorsDiffer(std.StringAllocator* _Left, std.StringAllocator* _Right)
	{
		return !AllocatorsEqual(_Left, _Right);
	}

	internal static unsafe std.StringAllocator* ForwardStringAllocator(std.StringAllocator* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.StringBuffer* ForwardStringKey(std.StringBuffer* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.StringMapValue* ForwardStringMapValue(std.StringMapValue* _Val)
	{
		return _Val;
	}

	internal static unsafe void DestroyStringMapValue(std.StringMapAllocator* _Alval, std.StringMapValue* _Pdest)
	{
		DestroyStringMapValueCore(_Alval, _Pdest);
	}

	internal static unsafe std.StringNodeAllocator* InitStringNodeAllocator(std.StringNodeAllocator* a, std.StringMapAllocator* b)
	{
		return a;
	}

	internal static unsafe void DestroyStringMapValueCore(std.StringMapAllocator* a, std.StringMapValue* _Ptr)
	{
		DisposeStringMapValue(_Ptr);
	}

	internal static unsafe std.StringMapHandle* DecrementStringMapHandle(std.StringMapHandle* a)
	{
		DecrementStringMapTree((std.StringMapTree*)a);
		return a;
	}

	internal static unsafe std.StringMapInsertResult* InitStringMapInsertResult(std.StringMapInsertResult* a, std.StringMapHandle* _Val1, bool* _Val2)
	{
		InitStringMapInsertPair((std.StringMapInsertPair*)a, ForwardStringMapHandle(_Val1), MoveBool(_Val2));
		return a;
	}

	/// <summary>
	/// Reads the allocator at offset 13; StringMapAllocatorMaxSize ignores it and returns
	/// 119304647.
	/// </summary>
	internal static unsafe uint GetStringMapMaxSize(std.StringMapBase* a)
	{
		return StringMapAllocatorMaxSize((std.StringMapAllocator*)((nint)a + 13));
	}

	internal static unsafe std.StringMapTree* DecrementStringMapTree(std.StringMapTree* a)
	{
		DecrementStringIterator((std.StringMapIterator*)a);
		return a;
	}

	internal static unsafe uint StringMapAllocatorMaxSize(std.StringMapAllocator* a)
	{
		uint limit = 119304647u;
		uint result;
		if (0u < limit)
		{
			result = limit;
		}
		else
		{
			result = 1u;
		}
		return result;
	}

	/// <summary>
	/// Predecessor step for the string map. From a nil node it moves to the node in that node's
	/// GetStringNodeLeftSlot link, the same link GetStringMapRightmost reads on the head. If the
	/// GetLeftLinkSlot child is non-nil, it takes that subtree's maximum. Otherwise it climbs while
	/// arriving from that link, and a non-nil current moves onto the parent that stopped the climb.
	/// </summary>
	internal static unsafe std.StringMapIterator* DecrementStringIterator(std.StringMapIterator* a)
	{
		std.StringNodeTree._Node** current = (std.StringNodeTree._Node**)a;
		if (*GetStringNodeNilFlag(*current) != 0)
		{
			*current = *GetStringNodeLeftSlot(*current);
		}
		else if (*GetStringNodeNilFlag(*GetLeftLinkSlot(*current)) == 0)
		{
			*current = GetStringSubtreeMax(*GetLeftLinkSlot(*current));
		}
		else
		{
			std.StringNodeTree._Node* parent;
			while (true)
			{
				parent = *GetStringNodeRightSlot(*current);
				if (*GetStringNodeNilFlag(parent) != 0 || *current != *GetLeftLinkSlot(parent))
				{
					break;
				}
				*current = parent;
			}
			if (*GetStringNodeNilFlag(*current) == 0)
			{
				*current = parent;
			}
		}
		return a;
	}

	internal static unsafe ALM_PROP_TAG_INFO* ForwardPropTagInfo(ALM_PROP_TAG_INFO* _Arg)
	{
		return _Arg;
	}

	internal static unsafe std.StringMapValue* ForwardStringMapValueRef(std.StringMapValue* _Arg)
	{
		return _Arg;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool AllocatorsEqual(std.StringAllocator* a, std.StringAllocator* b)
	{
		return true;
	}

	internal static unsafe std.StringMapInsertResult* InitStringMapInsertResultFrom(std.StringMapInsertResult* a, std.StringMapHandle* _Val1, bool* _Val2)
	{
		InitStringMapInsertPairFrom((std.StringMapInsertPair*)a, ForwardStringMapHandleRef(_Val1), ForwardBool(_Val2));
		return a;
	}

	/// <summary>
	/// Destroys the value in place with flag 0, leaving the node memory for DeallocateStringNode.
	/// </summary>
	internal static unsafe void DisposeStringMapValue(std.StringMapValue* _Ptr)
	{
		DeleteStringMapValue(_Ptr, 0u);
	}

	internal static unsafe std.StringMapHandle* ForwardStringMapHandle(std.StringMapHandle* _Arg)
	{
		return _Arg;
	}

	internal static unsafe void* DeleteStringMapValue(std.StringMapValue* a, uint b)
	{
		DestructStringMapValue(a);
		if ((b & 1u) != 0u)
		{
			delete((void*)a);
		}
		return (void*)a;
	}

	/// <summary>
	/// Allocates one node and points its three links at the node stored at offset 4 of the map,
	/// with the colour byte and nil flag both set to 0.
	/// </summary>
	internal static unsafe std.StringNodeTree._Node* BuyStringHeadNode(std.StringMapList* a)
	{
		std.StringNodeTree._Node* node = AllocateStringNodes((std.StringNodeAllocator*)((nint)a + 12), 1u);
		*GetLeftLinkSlot(node) = *(std.StringNodeTree._Node**)((nint)a + 4);
		*GetStringNodeRightSlot(node) = *(std.StringNodeTree._Node**)((nint)a + 4);
		*GetStringNodeLeftSlot(node) = *(std.StringNodeTree._Node**)((nint)a + 4);
		*GetStringNodeColor(node) = 0;
		*GetStringNodeNilFlag(node) = 0;
		return node;
	}

	internal static unsafe void ConstructStringMapValue(std.StringMapAllocator* _Alval, std.StringMapValue* _Pdest, std.StringMapValue* _Src)
	{
		ConstructStringMapValueCore(_Alval, _Pdest, ForwardStringMapValueRef(_Src));
	}

	internal static unsafe std.StringMapHandle* ForwardStringMapHandleRef(std.StringMapHandle* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// The source holds a string buffer at offset 0 and an ALM_PROP_TAG_INFO at offset 28, and both
	/// are passed to InitStringMapValuePairFrom.
	/// </summary>
	internal static unsafe std.StringMapValue* CopyStringMapValue(std.StringMapValue* a, std.StringMapValue* _Right)
	{
		InitStringMapValuePairFrom((std.StringMapValuePair*)a, ForwardStringBuffer((std.StringBuffer*)_Right), ForwardPropTagInfoValue((ALM_PROP_TAG_INFO*)((nint)_Right + 28)));
		return a;
	}

	internal static unsafe ALM_PROP_TAG_INFO* ForwardPropTagInfoValue(ALM_PROP_TAG_INFO* _Arg)
	{
		return _Arg;
	}

	internal static unsafe ALM_PROP_TAG_INFO* ForwardPropTagInfoRef(ALM_PROP_TAG_INFO* _Arg)
	{
		return _Arg;
	}

	/// <summary>
	/// A negative handle marks the table as absent. Resetting the handle to -1 after TblDestroy
	/// makes repeated calls do nothing.
	/// </summary>
	internal static void TblAlarmReloadErrorDestroy()
	{
		if (ReloadErrorTable >= 0)
		{
			TblDestroy(ReloadErrorTable);
			ReloadErrorTable = -1;
		}
	}

	/// <summary>
	/// Returns 1 only when the int at offset 64 is nonzero and equals
	/// AlmServerGetReloadGeneration(), and at least one of the shorts at offsets 62 and 48 is
	/// nonzero; every other case returns 0. A zero at offset 64 never matches, even when the
	/// generation is 0.
	/// </summary>
	internal static unsafe byte IsAlarmActiveInCurrentReload(ALMRUNTIME* pAlarmRT)
	{
		if (*(int*)((nint)pAlarmRT + 64) != 0 && *(int*)((nint)pAlarmRT + 64) == (int)AlmServerGetReloadGeneration())
		{
			if (*(short*)((nint)pAlarmRT + 62) != 0 || *(short*)((nint)pAlarmRT + 48) != 0)
			{
				return 1;
			}
		}
		return 0;
	}

	/// <summary>
	/// Places the iterator in b on the node reached through NodeAsLink from the head at offset 4.
	/// GetKeyedMapEnd places it on the head itself.
	/// </summary>
	internal static unsafe std.MemoryBlock* GetKeyedMapBegin(std.KeyedMapBase* a, std.MemoryBlock* b)
	{
		ResetMemoryBlock(b, *GetKeyedMapLeftmost(a), (std.KeyedMapList*)a);
		return b;
	}

	internal static unsafe std.MemoryBlock* GetKeyedMapEnd(std.KeyedMapBase* a, std.MemoryBlock* b)
	{
		ResetMemoryBlock(b, *(std.HashKeyNode._Node**)((nint)a + 4), (std.KeyedMapList*)a);
		return b;
	}

	internal static unsafe std.KeyedMapValue* GetMemoryBlockValue(std.MemoryBlock* a)
	{
		return GetMemoryBlockValueCore(a);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IteratorsDiffer(std.Allocator* a, std.Allocator* _Right)
	{
		return !IteratorsEqual(a, _Right);
	}

	internal static unsafe std.HashKeyNode._Node** GetKeyedMapLeftmost(std.KeyedMapBase* a)
	{
		return NodeAsLink(*(std.HashKeyNode._Node**)((nint)a + 4));
	}

	internal static unsafe std.MemoryBlock* ResetMemoryBlock(std.MemoryBlock* a, std.HashKeyNode._Node* _Pnode, std.KeyedMapList* _Plist)
	{
		InitIteratorAt((std.Allocator*)a, _Pnode, _Plist);
		return a;
	}

	/// <summary>
	/// Treats whatever GetIteratorHead returns for the iterator as the pointer to the map value.
	/// </summary>
	internal static unsafe std.KeyedMapValue* GetMemoryBlockValueCore(std.MemoryBlock* a)
	{
		return (std.KeyedMapValue*)GetIteratorHead((std.Allocator*)a);
	}
}
