/*
 * Provides Module1's low-level helpers over native alarm-server memory. It keeps a managed
 * AlarmInputCicode reachable from native code by storing a GCHandle in a native slot. It reads
 * AlarmIODevice fields at fixed byte offsets. It also runs ordered-tree and list containers over
 * raw node pointers: lower-bound search, in-order advance, rotations, clearing and pair
 * construction. The keyed lookups chain from an Insert…ByKey wrapper to FindLowerBound…, then to
 * an IsLess… comparer that compares either wide strings through CompareWideStringsNoCase or raw
 * 32-bit slot values, and the node found is wrapped in an iterator bound to its container. The
 * GCHandle helpers share one slot and must run in the order alloc, set, get, free.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;


internal partial class Module1
{
	/// <summary>
	/// Treats the start of the wrapper as a handle slot and fills it with a new GCHandle whose
	/// target is still null. SetGcHandleTarget must run on the same pointer before
	/// RefreshAlarmInputFromHandle can reach an object. Returns the same pointer so the call can be
	/// chained.
	/// </summary>
	unsafe internal static Torleren.PelnoVik.Alarm.Server.AlarmInputCicodeSubscribedWrapper* ReturnWrapperAfterAllocHandle(Torleren.PelnoVik.Alarm.Server.AlarmInputCicodeSubscribedWrapper* wrapper)
	{
		AllocGcHandleIntoSlot((NativeHandleSlot*)wrapper);
		return wrapper;
	}

	/// <summary>
	/// Refreshes the AlarmInputCicode whose GCHandle sits in the first four bytes at pInst. If no
	/// target was ever set, GetGcHandleTarget returns null and the Refresh call throws
	/// NullReferenceException.
	/// </summary>
	unsafe internal static void RefreshAlarmInputFromHandle(void* pInst, int hSubs, short status)
	{
		Torleren.PelnoVik.Alarm.Server.AlarmInputCicode alarmInputCicode = null;

		alarmInputCicode = GetGcHandleTarget((NativeHandleSlot*)pInst);
		alarmInputCicode.Refresh();
	}

	[System.Security.SecuritySafeCritical]
	[System.Diagnostics.DebuggerStepThrough]
	unsafe internal static NativeHandleSlot* AllocGcHandleIntoSlot(NativeHandleSlot* inst)
	{
		// GCHandle.Alloc(null) makes a Normal handle with no target yet. Its value is written as a
		// 32-bit int into the slot's first four bytes, which the free, set and get helpers read
		// back the same way. The slot's previous contents are overwritten without being read.
		IntPtr handle = (IntPtr)GCHandle.Alloc(null);
		*(int*)inst = (int)handle.ToPointer();
		return inst;
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	unsafe internal static void FreeGcHandleInSlot(NativeHandleSlot* inst)
	{
		// Rebuilds the GCHandle from the slot's 32-bit value, frees it, and then zeroes the slot.
		// Converting a zero IntPtr back to a GCHandle throws InvalidOperationException, so any
		// later get, set or free on this slot throws until AllocGcHandleIntoSlot fills it again.
		var handle = new IntPtr(*(int*)inst);
		GCHandle gch = (GCHandle)handle;

		gch.Free();
		*(int*)inst = 0;
	}

	[System.Security.SecurityCritical]
	[System.Diagnostics.DebuggerStepThrough]
	unsafe internal static NativeHandleSlot* SetGcHandleTarget(NativeHandleSlot* gch, Torleren.PelnoVik.Alarm.Server.AlarmInputCicode value)
	{
		// Replaces the handle's target, so the handle keeps the new object alive and no longer
		// holds the previous one. Returns the slot pointer for chaining.
		var handle = new IntPtr(*(int*)gch);
		GCHandle g = (GCHandle)handle;

		g.Target = value;
		return gch;
	}

	[System.Security.SecuritySafeCritical]
	unsafe internal static Torleren.PelnoVik.Alarm.Server.AlarmInputCicode GetGcHandleTarget(NativeHandleSlot* gch)
	{
		// Returns the handle's current target. A null target comes back as null, and a target of
		// any other type makes the cast throw InvalidCastException.
		var handle = new IntPtr(*(int*)gch);
		GCHandle g = (GCHandle)handle;

		return (Torleren.PelnoVik.Alarm.Server.AlarmInputCicode)g.Target;
	}

	/// <summary>
	/// Delegates the search for the first occurrence of _Ch in _Str to FindWideChar and returns its
	/// pointer unchanged.
	/// </summary>
	unsafe internal static char* FindFirstWideChar(char* _Str, [MarshalAs(UnmanagedType.U2)] char _Ch)
	{
		var local = FindWideChar(_Str, _Ch);
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsLessCaseInsensitiveWide(PolledDevice.CaseInsensitiveComparator* comparator, std.StringBuffer* left, std.StringBuffer* right)
	{
		bool flag;

		if (CompareWideStringsNoCase(GetWideStringChars(left), GetWideStringChars(right)) >= 0)
		{
			flag = false;
		}
		else
		{
			flag = true;
		}
		bool local = flag;
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsLessNoCaseWide(WStringComparerNoCase* comparer, std.StringBuffer* s1, std.StringBuffer* s2)
	{
		bool flag;

		if (CompareWideStringsNoCase(GetWideStringChars(s1), GetWideStringChars(s2)) >= 0)
		{
			flag = false;
		}
		else
		{
			flag = true;
		}
		bool local = flag;
		return local;
	}

	/// <summary>
	/// Builds in result an iterator to the node pointer stored at offset 4 of the map, through
	/// InitStringMapFromBase. That node is the head, which the lookups here return as the not-found
	/// position. Returns result.
	/// </summary>
	unsafe internal static std.StringMapHandle* ClearAlarmPropMap(AlarmPropMap* map, std.StringMapHandle* result)
	{
		InitStringMapFromBase((std.StringMapBase*)map, result);
		std.StringMapHandle* local = result;
		return local;
	}

	/// <summary>
	/// Fills result through FindStringMapByKey with almPropName as the key and returns the same
	/// result pointer.
	/// </summary>
	unsafe internal static std.StringMapHandle* SetAlarmPropMapEntry(AlarmPropMap* map, std.StringMapHandle* result, std.StringBuffer* almPropName)
	{
		FindStringMapByKey((std.StringMapBase*)map, result, almPropName);
		std.StringMapHandle* local = result;
		return local;
	}

	/// <summary>
	/// Returns the global g_server pointer. It can be null, which AlarmServer_OnTimeChange checks
	/// before using it.
	/// </summary>
	unsafe internal static AlarmIODevice* GetAlarmIODevice()
	{
		AlarmIODevice* local = g_server;
		return local;
	}

	unsafe internal static void SetAlarmTagNames(AlarmIODevice* device, std.TagNameList* tagNames)
	{
	}

	/// <summary>
	/// Clears the runtime tree embedded at byte offset 113 of the device first, and only then
	/// unpolls every item through UnpollAllItems.
	/// </summary>
	unsafe internal static void ResetAlarmIODevice(AlarmIODevice* device)
	{
		ClearRuntimeTree((std.RuntimeTree*)((byte*)device + 113));
		UnpollAllItems();
	}

	/// <summary>
	/// The name buffer is stored inside the device at byte offset 129. The pointer returned aims
	/// into the device itself and is valid only as long as the device is.
	/// </summary>
	unsafe internal static std.StringBuffer* GetAlarmDeviceNameBuffer(AlarmIODevice* device)
	{
		std.StringBuffer* local = (std.StringBuffer*)((byte*)device + 129);
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsAlarmIODeviceActive(AlarmIODevice* device)
	{
		bool local = false;
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsAlarmIODeviceOnline(AlarmIODevice* device)
	{
		bool local = false;
		return local;
	}

	unsafe internal static long GetAlarmIODeviceTimestamp(AlarmIODevice* device)
	{
		long local = 0;
		return local;
	}

	unsafe internal static int GetAlarmIODeviceStatusCode(AlarmIODevice* device)
	{
		// Reads two bytes at offset 109 as a signed short and sign-extends them. For example,
		// bytes FF FF give -1, not 65535.
		int local = *(short*)((byte*)device + 109);
		return local;
	}

	unsafe internal static void ReleaseBufferRecord(std.BufferRecord* record)
	{
		// Reinterprets the record as a string-map container and hands it to EraseBufferTree.
		EraseBufferTree((std.StringMapContainer*)record);
	}

	unsafe internal static void SetStandbyServerName(AlarmIODevice* device, std.StringBuffer* serverName, [MarshalAs(UnmanagedType.U1)] bool isStandbyWrite)
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsAlarmIODeviceStandbyWrite(AlarmIODevice* device)
	{
		// Any non-zero byte at offset 108 counts as true. For example, 1 and 2 both give true, and
		// only 0 gives false.
		bool local = *((byte*)device + 108) != 0;
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsAlarmIODeviceWriteAllowed(AlarmIODevice* device)
	{
		bool local = false;
		return local;
	}

	unsafe internal static long GetAlarmIODeviceSequence(AlarmIODevice* device)
	{
		long local = 0;
		return local;
	}

	unsafe internal static int GetAlarmIODeviceIndex(AlarmIODevice* device)
	{
		int local = 0;
		return local;
	}

	unsafe internal static void AlarmServer_OnTimeChange()
	{
		// The device is released only when the global pointer is set, so a time change before
		// g_server is assigned does nothing.
		AlarmIODevice* local = GetAlarmIODevice();
		if (local != null)
		{
			ReleaseDevice((PolledDevice*)local);
		}
	}

	unsafe internal static char* GetWideStringChars(std.StringBuffer* buffer)
	{
		// Returns the character pointer that GetStringBufferPointer yields for the buffer. The
		// comparers use it to get the text they pass to CompareWideStringsNoCase.
		char* local = GetStringBufferPointer(buffer);
		return local;
	}

	unsafe internal static uint GetWideStringSize(std.StringBuffer* buffer)
	{
		// Reads the 32-bit size stored at byte offset 16 and reinterprets it as unsigned. For
		// example, a stored -1 becomes 4294967295.
		uint local = (uint)*(int*)((byte*)buffer + 16);
		return local;
	}

	unsafe internal static std.CopyTarget* CopyFpRange(std.FpSourceValue* source, std.CopyTarget* result)
	{
		// Treats the first word of source as a list node, follows that node's forward link, and
		// builds in result an iterator at the next node, bound to source.
		InitTreeIteratorFrom(result, *GetNodeForwardLink(*(std.ListBase._Node**)source), (std.FpSource*)source);
		std.CopyTarget* local = result;
		return local;
	}

	unsafe internal static std.StringMapHandle* InitStringMapFromBase(std.StringMapBase* map, std.StringMapHandle* result)
	{
		// Wraps the head node pointer held at offset 4 of the map in result through
		// AttachStringNodeToList. The handle therefore marks the map's end position.
		AttachStringNodeToList(result, *(std.StringNodeTree._Node**)((byte*)map + 4), (std.StringMapList*)map);
		std.StringMapHandle* local = result;
		return local;
	}

	unsafe internal static std.StringMapValue* GetStringMapValue(std.StringMapHandle* handle)
	{
		std.StringMapValue* local = GetStringMapValueFromList(handle);
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsNotEqualStringTree(std.StringMapTree* left, std.StringMapTree* _Right)
	{
		bool flag;

		// Negates IsEqualStringTree. Two iterators count as equal when their first 32-bit words,
		// the node pointers, match; the container they are bound to is not compared.
		if (!IsEqualStringTree(left, _Right))
		{
			flag = true;
		}
		else
		{
			flag = false;
		}
		bool local = flag;
		return local;
	}

	unsafe internal static std.AlarmPropKey* GetAlarmPropKeyFromOp(std.OpValue* value)
	{
		// Returns the key/value pair stored in the node that the op iterator currently points at.
		std.AlarmPropKey* local = GetAlarmPropKeyFromOpIterator(value);
		return local;
	}

	unsafe internal static std.OpValue* ResetOpValue(std.OpValue* value)
	{
		// Calls IncrementOpIterator, so the iterator moves forward in place. Returns the same
		// pointer, so the call can be used like a pre-increment.
		IncrementOpIterator((std.OpIteratorBase*)value);
		std.OpValue* local = value;
		return local;
	}

	unsafe internal static std.AlarmTagKey* GetDeviceTagSlotValue(std.DeviceTagSlot* slot)
	{
		// Returns the key/value pair of the device-tag node that the slot iterator points at.
		std.AlarmTagKey* local = GetDeviceTagFromSlotIterator(slot);
		return local;
	}

	unsafe internal static std.AlarmRuntimeKey* GetRuntimeSlotValue(std.RuntimeSlot* slot)
	{
		// Returns the key/value pair of the runtime node that the slot iterator points at.
		std.AlarmRuntimeKey* local = GetRuntimeFromSlotIterator(slot);
		return local;
	}

	unsafe internal static std.RuntimeSlot* ResetRuntimeSlot(std.RuntimeSlot* slot)
	{
		// Moves the runtime iterator forward in place through IncrementRuntimeIterator and returns
		// it.
		IncrementRuntimeIterator((std.RuntimeIteratorBase*)slot);
		std.RuntimeSlot* local = slot;
		return local;
	}

	unsafe internal static DeviceTag** GetDeviceTagSlotArray(std.CopyTarget* target)
	{
		// Returns the DeviceTag slot held in the list node that the copy target currently points
		// at.
		DeviceTag** local = GetDeviceTagFromIterator((std.DeviceTagIterator*)target);
		return local;
	}

	unsafe internal static std.CopyTarget* AdvanceCopyTarget(std.CopyTarget* target)
	{
		// Steps the copy target to the next list node through its forward link, then returns the
		// same pointer.
		AdvanceDeviceTagIterator((std.DeviceTagIterator*)target);
		std.CopyTarget* local = target;
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsNotEqualDeviceTagIterator(std.DeviceTagIterator* left, std.DeviceTagIterator* _Right)
	{
		bool flag;

		// Negates IsEqualDeviceTagIterator, which compares only the node pointers in the first
		// words.
		if (!IsEqualDeviceTagIterator(left, _Right))
		{
			flag = true;
		}
		else
		{
			flag = false;
		}
		bool local = flag;
		return local;
	}

	unsafe internal static std.OpValue* InsertOpByKey(std.FacetHolder* tree, std.OpValue* result, std.StringBuffer* _Keyval)
	{
		// Inserts nothing: finds the first node whose key is not less than _Keyval and wraps it in
		// result together with the tree. When every key is less, result holds the head node.
		InitOpIterator(result, FindLowerBoundByOpKey(tree, _Keyval), (std.OpTreeBase*)tree);
		std.OpValue* local = result;
		return local;
	}

	unsafe internal static std.MultiMapRange* InsertMultiMapRangeByKey(std.FacetHolder* tree, std.MultiMapRange* result, std.StringBuffer* _Keyval)
	{
		// Writes into result the range of op nodes whose keys equal _Keyval, as EqualRangeByOpKey
		// computes it.
		EqualRangeByOpKey(tree, result, _Keyval);
		std.MultiMapRange* local = result;
		return local;
	}

	unsafe internal static std.StringBuffer* GetKeyFromOpNode(std.OpNodeTree._Node* _Pnode)
	{
		// The stored pair begins with its string key, so the pointer to the node's value is
		// reinterpreted directly as the key buffer.
		std.StringBuffer* local = CastAlarmPropKeyToCv(GetOpNodeValue(_Pnode));
		return local;
	}

	unsafe internal static std.PolledItemMapRange* InsertPolledItemRange(std.PolledItemTree* tree, std.PolledItemMapRange* result, PolledItem** _Keyval)
	{
		// Fills result with the range that EqualRangeByPolledItem computes for the polled-item
		// key.
		EqualRangeByPolledItem(tree, result, _Keyval);
		std.PolledItemMapRange* local = result;
		return local;
	}

	unsafe internal static std.DeviceTagSlot* InsertDeviceTagSlotByTag(std.DequeHolder* tree, std.DeviceTagSlot* result, DeviceTag** _Keyval)
	{
		// Builds in result a lower-bound iterator for the DeviceTag key over the device-tag tree.
		InitDeviceTagSlotIterator(result, FindLowerBoundByDeviceTag(tree, _Keyval), (std.DeviceTagTreeBase*)tree);
		std.DeviceTagSlot* local = result;
		return local;
	}

	unsafe internal static std.DeviceTagMapRange* InsertDeviceTagRange(std.DequeHolder* tree, std.DeviceTagMapRange* result, DeviceTag** _Keyval)
	{
		// Fills result with the equal range that EqualRangeByDeviceTag computes for the DeviceTag
		// key.
		EqualRangeByDeviceTag(tree, result, _Keyval);
		std.DeviceTagMapRange* local = result;
		return local;
	}

	unsafe internal static DeviceTag** GetTagFromDeviceTagNode(std.DeviceTagNodeTree._Node* _Pnode)
	{
		// The pair's first member is the DeviceTag pointer slot, so the node value is
		// reinterpreted as that slot.
		DeviceTag** local = CastAlarmTagKeyToDeviceTag(GetDeviceTagNodeValue(_Pnode));
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsLessDeviceTag(std.DeviceTagComparer* comparer, DeviceTag** _Left, DeviceTag** _Right)
	{
		bool flag;

		// Compares the 32-bit words held in the two slots as unsigned numbers, so tags are ordered
		// by the pointer values stored, not by tag contents. For example, 0x80000000 against
		// 0x00000010 gives false here, though a signed comparison would give true.
		if ((uint)*(int*)_Left < (uint)*(int*)_Right)
		{
			flag = true;
		}
		else
		{
			flag = false;
		}
		bool local = flag;
		return local;
	}

	unsafe internal static std.RuntimeSlot* InsertRuntimeSlotByRuntime(std.RuntimeTree* tree, std.RuntimeSlot* result, ALMRUNTIME** _Keyval)
	{
		// Builds in result a lower-bound iterator for the ALMRUNTIME key over the runtime tree.
		InitRuntimeSlotIterator(result, FindLowerBoundByRuntime(tree, _Keyval), (std.RuntimeTreeBase*)tree);
		std.RuntimeSlot* local = result;
		return local;
	}

	unsafe internal static std.RuntimeMapRange* InsertRuntimeRange(std.RuntimeTree* tree, std.RuntimeMapRange* result, ALMRUNTIME** _Keyval)
	{
		// Fills result with the equal range that EqualRangeByRuntime computes for the ALMRUNTIME
		// key.
		EqualRangeByRuntime(tree, result, _Keyval);
		std.RuntimeMapRange* local = result;
		return local;
	}

	unsafe internal static ALMRUNTIME** GetRuntimeFromNode(std.RuntimeNodeTree._Node* _Pnode)
	{
		// The pair's first member is the ALMRUNTIME pointer slot, so the node value is
		// reinterpreted as that slot.
		ALMRUNTIME** local = CastAlarmRuntimeKeyToRuntime(GetRuntimeNodeValue(_Pnode));
		return local;
	}

	/// <summary>
	/// Returns sizeInfo unchanged; nothing is read or written.
	/// </summary>
	unsafe internal static std.RuntimeSizeInfo* PassThroughRuntimeSize(std.RuntimeSizeInfo* sizeInfo)
	{
		return sizeInfo;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsLessRuntime(std.RuntimeComparer* comparer, ALMRUNTIME** _Left, ALMRUNTIME** _Right)
	{
		bool flag;

		// Orders runtime keys by the unsigned value of the 32-bit word in each slot, in the same
		// way as IsLessDeviceTag.
		if ((uint)*(int*)_Left < (uint)*(int*)_Right)
		{
			flag = true;
		}
		else
		{
			flag = false;
		}
		bool local = flag;
		return local;
	}

	unsafe internal static std.StringMapHandle* InsertStringMapByKey(std.StringMapBase* map, std.StringMapHandle* result, std.StringBuffer* _Keyval)
	{
		// Builds in result a lower-bound iterator over the string map. When no key is greater than
		// or equal to _Keyval, result holds the head node.
		AttachStringNodeToList(result, FindLowerBoundByStringKey(map, _Keyval), (std.StringMapList*)map);
		std.StringMapHandle* local = result;
		return local;
	}

	unsafe internal static std.StringBuffer* GetCvKeyFromStringNode(std.StringNodeTree._Node* _Pnode)
	{
		std.StringBuffer* local = CastStringMapValueToCv(GetStringValueFromNode(_Pnode));
		return local;
	}

	unsafe internal static std.StringMapHandle* AttachStringNodeToList(std.StringMapHandle* handle, std.StringNodeTree._Node* _Pnode, std.StringMapList* _Plist)
	{
		// Reinterprets the handle as a tree iterator and stores the node and list in it. Returns
		// the handle.
		AttachStringNodeToTree((std.StringMapTree*)handle, _Pnode, _Plist);
		return handle;
	}

	unsafe internal static std.StringMapValue* GetStringMapValueFromList(std.StringMapHandle* handle)
	{
		// Reads the value of the node pointed at by the handle's first word.
		std.StringMapValue* local = GetStringMapValueFromTree((std.StringMapTree*)handle);
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsEqualStringTree(std.StringMapTree* left, std.StringMapTree* _Right)
	{
		bool flag;

		// Two iterators are equal only when their first 32-bit words, the node pointers, are
		// identical.
		if (*(int*)left == *(int*)_Right)
		{
			flag = true;
		}
		else
		{
			flag = false;
		}
		bool local = flag;
		return local;
	}

	unsafe internal static std.StringNodeTree._Node* GetNodeFromStringIterator(std.StringMapIterator* iterator)
	{
		// The iterator's first word is its node pointer.
		std.StringNodeTree._Node* local = *(std.StringNodeTree._Node**)iterator;
		return local;
	}

	unsafe internal static std.AlarmPropKey* GetAlarmPropKeyFromOpIterator(std.OpValue* value)
	{
		// Dereferences the op iterator's node pointer and returns that node's stored pair.
		std.AlarmPropKey* local = GetAlarmPropKeyFromMo((std.OpIteratorBase*)value);
		return local;
	}

	unsafe internal static std.AlarmTagKey* GetDeviceTagFromSlotIterator(std.DeviceTagSlot* slot)
	{
		// Dereferences the tag iterator's node pointer and returns that node's stored pair.
		std.AlarmTagKey* local = GetDeviceTagFromMs((std.TagIteratorBase*)slot);
		return local;
	}

	unsafe internal static std.AlarmRuntimeKey* GetRuntimeFromSlotIterator(std.RuntimeSlot* slot)
	{
		// Dereferences the runtime iterator's node pointer and returns that node's stored pair.
		std.AlarmRuntimeKey* local = GetRuntimeFromMt((std.RuntimeIteratorBase*)slot);
		return local;
	}

	unsafe internal static DeviceTag** GetDeviceTagFromIterator(std.DeviceTagIterator* iterator)
	{
		// Reads the iterator's node pointer and returns that list node's DeviceTag slot through
		// GetNodeDeviceSlot.
		DeviceTag** local = GetNodeDeviceSlot(*(std.ListBase._Node**)iterator);
		return local;
	}

	/// <summary>
	/// Overwrites the iterator's node pointer with that node's forward link and returns the same
	/// iterator. This is a pre-increment over a linked list.
	/// </summary>
	unsafe internal static std.DeviceTagIterator* AdvanceDeviceTagIterator(std.DeviceTagIterator* iterator)
	{
		*(std.ListBase._Node**)iterator = *GetNodeForwardLink(*(std.ListBase._Node**)iterator);
		std.DeviceTagIterator* local = iterator;
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsEqualDeviceTagIterator(std.DeviceTagIterator* left, std.DeviceTagIterator* _Right)
	{
		bool flag;

		// Iterator equality compares only the first words, the node pointers.
		if (*(int*)left == *(int*)_Right)
		{
			flag = true;
		}
		else
		{
			flag = false;
		}
		bool local = flag;
		return local;
	}

	unsafe internal static void ReleaseTreeListStorage(std.TreeList* list)
	{
		// Frees only the head node held at offset 4, using the allocator at offset 12. Element
		// nodes are not visited here, so they must be erased separately before this runs.
		FreeTreeNode((std.TreeNodeAllocator*)((byte*)list + 12), *(std.TreeCore._Node**)((byte*)list + 4), 1u);
	}

	unsafe internal static std.StringMapAllocator* PassThroughStringAllocator(std.StringMapAllocator* allocator)
	{
		// Returns the allocator it was given; nothing is copied.
		std.StringMapAllocator* local = allocator;
		return local;
	}

	unsafe internal static std.StringMapAllocator* PassThroughStringAllocator(std.StringMapAllocator* allocator, std.StringMapAllocator* other)
	{
		// Returns the first allocator and does not read other.
		std.StringMapAllocator* local = allocator;
		return local;
	}

	unsafe internal static std.OpNodeTree._Node* FindLowerBoundByOpKey(std.FacetHolder* map, std.StringBuffer* _Keyval)
	{
		// Runs a standard lower-bound descent. It starts at the root with the head as the
		// candidate. At each node it goes right when the node's key is less than _Keyval;
		// otherwise it records the node as the candidate and goes left. For example, with keys A,
		// C, E and key D: C is less, so it goes right; E is not less, so E becomes the candidate
		// and it goes left to nil; the result is E. For key F, no candidate is recorded and the
		// head comes back.
		std.OpNodeTree._Node* node = *GetOpTreeRootSlot(map);
		std.OpNodeTree._Node* tree = *(std.OpNodeTree._Node**)((byte*)map + 4);
		// The descent stops at the first node whose nil flag is set.
		while (*GetOpNodeNilFlag(node) == 0)
		{
			if (IsLessCaseInsensitiveWide((PolledDevice.CaseInsensitiveComparator*)map, GetKeyFromOpNode(node), _Keyval))
			{
				node = *GetOpNodeRightSlot(node);
			}
			else
			{
				tree = node;
				node = *GetOpNodeLeftSlot(node);
			}
		}
		std.OpNodeTree._Node* local = tree;
		return local;
	}

	unsafe internal static std.DeviceTagNodeTree._Node* FindLowerBoundByDeviceTag(std.DequeHolder* map, DeviceTag** _Keyval)
	{
		// Uses the same lower-bound descent as FindLowerBoundByOpKey, ordered by IsLessDeviceTag's
		// unsigned pointer-value comparison. The result is the head when every stored tag compares
		// less.
		std.DeviceTagNodeTree._Node* node = *GetDeviceTagTreeRootSlot(map);
		std.DeviceTagNodeTree._Node* tree = *(std.DeviceTagNodeTree._Node**)((byte*)map + 4);
		while (*GetDeviceTagNodeNilFlag(node) == 0)
		{
			if (IsLessDeviceTag((std.DeviceTagComparer*)map, GetTagFromDeviceTagNode(node), _Keyval))
			{
				node = *GetDeviceTagNodeRightSlot(node);
			}
			else
			{
				tree = node;
				node = *GetDeviceTagNodeLeftSlot(node);
			}
		}
		std.DeviceTagNodeTree._Node* local = tree;
		return local;
	}

	unsafe internal static std.RuntimeNodeTree._Node* FindLowerBoundByRuntime(std.RuntimeTree* map, ALMRUNTIME** _Keyval)
	{
		// Uses the same lower-bound descent, ordered by IsLessRuntime. The result is the head when
		// every stored key compares less.
		std.RuntimeNodeTree._Node* node = *GetRuntimeTreeRootSlot(map);
		std.RuntimeNodeTree._Node* tree = *(std.RuntimeNodeTree._Node**)((byte*)map + 4);
		while (*GetRuntimeNodeNilFlag(node) == 0)
		{
			if (IsLessRuntime((std.RuntimeComparer*)map, GetRuntimeFromNode(node), _Keyval))
			{
				node = *GetRuntimeNodeRightSlot(node);
			}
			else
			{
				tree = node;
				node = *GetRuntimeNodeLeftSlot(node);
			}
		}
		std.RuntimeNodeTree._Node* local = tree;
		return local;
	}

	unsafe internal static std.StringNodeTree._Node* FindLowerBoundByStringKey(std.StringMapBase* map, std.StringBuffer* _Keyval)
	{
		// Reads the root through the head's offset-4 link. It then goes to offset 8 when the
		// node's key is less and to offset 0 otherwise, the same right and left directions the
		// TreeCore accessors give those offsets. The nil flag here is at offset 49.
		std.StringNodeTree._Node* node = *GetHeadLinkSlot(map);
		std.StringNodeTree._Node* tree = *(std.StringNodeTree._Node**)((byte*)map + 4);
		while (*GetStringNodeNilFlag(node) == 0)
		{
			if (IsLessNoCaseWide((WStringComparerNoCase*)map, GetCvKeyFromStringNode(node), _Keyval))
			{
				node = *GetStringNodeLeftSlot(node);
			}
			else
			{
				tree = node;
				node = *GetLeftLinkSlot(node);
			}
		}
		std.StringNodeTree._Node* local = tree;
		return local;
	}

	unsafe internal static std.StringNodeTree._Node** GetLeftLinkSlot(std.StringNodeTree._Node* _Pnode)
	{
		// The offset-0 word of a string node is its left link.
		std.StringNodeTree._Node** local = (std.StringNodeTree._Node**)_Pnode;
		return local;
	}

	unsafe internal static std.StringMapValue* GetStringValueFromNode(std.StringNodeTree._Node* _Pnode)
	{
		// A node's value starts at byte offset 12, after three 4-byte link fields.
		std.StringMapValue* local = (std.StringMapValue*)((byte*)_Pnode + 12);
		return local;
	}

	unsafe internal static std.StringMapTree* AttachStringNodeToTree(std.StringMapTree* tree, std.StringNodeTree._Node* _Pnode, std.StringMapList* _Plist)
	{
		// Stores the node in the iterator and binds it to _Plist through InitStringIterator.
		// Returns tree.
		InitStringIterator((std.StringMapIterator*)tree, _Pnode, _Plist);
		return tree;
	}

	unsafe internal static std.StringMapValue* GetStringMapValueFromTree(std.StringMapTree* tree)
	{
		// Reads the value of the node held in the tree iterator's first word.
		std.StringMapValue* local = GetStringValueFromNode(*(std.StringNodeTree._Node**)tree);
		return local;
	}

	unsafe internal static std.AlarmPropKey* GetAlarmPropKeyFromMo(std.OpIteratorBase* iterator)
	{
		// Reads the node pointer from the iterator's first word and returns that node's value.
		std.AlarmPropKey* local = GetOpNodeValue(*(std.OpNodeTree._Node**)iterator);
		return local;
	}

	unsafe internal static std.AlarmTagKey* GetDeviceTagFromMs(std.TagIteratorBase* iterator)
	{
		// Reads the node pointer from the iterator's first word and returns that node's value.
		std.AlarmTagKey* local = GetDeviceTagNodeValue(*(std.DeviceTagNodeTree._Node**)iterator);
		return local;
	}

	unsafe internal static std.AlarmRuntimeKey* GetRuntimeFromMt(std.RuntimeIteratorBase* iterator)
	{
		// Reads the node pointer from the iterator's first word and returns that node's value.
		std.AlarmRuntimeKey* local = GetRuntimeNodeValue(*(std.RuntimeNodeTree._Node**)iterator);
		return local;
	}

	unsafe internal static std.TreeIteratorRange* InitTreeIteratorFromBegin(std.StringMapContainer* container, std.TreeIteratorRange* result)
	{
		// The begin position is the node held in the head's offset-0 link.
		InitTreeIterator(result, *GetTreeBeginSlot(container), (std.TreeList*)container);
		std.TreeIteratorRange* local = result;
		return local;
	}

	unsafe internal static std.TreeIteratorRange* InitTreeIteratorFromEnd(std.StringMapContainer* container, std.TreeIteratorRange* result)
	{
		// The end position is the head node itself, read from offset 4 of the container.
		InitTreeIterator(result, *(std.TreeCore._Node**)((byte*)container + 4), (std.TreeList*)container);
		std.TreeIteratorRange* local = result;
		return local;
	}

	unsafe internal static void FreeTreeNode(std.TreeNodeAllocator* allocator, std.TreeCore._Node* _Ptr, uint count)
	{
		// Deletes the node memory. The allocator and the count are not read.
		delete((void*)_Ptr);
	}

	unsafe internal static PolledItem** GetPolledItemFromNode(std.PolledItemNodeTree._Node* _Pnode)
	{
		// Returns the node's stored PolledItem slot unchanged.
		PolledItem** local = PassThroughPolledItemSlot(GetPolledItemNodeValue(_Pnode));
		return local;
	}

	unsafe internal static std.StringNodeTree._Node** GetHeadLinkSlot(std.StringMapBase* map)
	{
		// The container keeps its head pointer at offset 4, and the head's offset-4 link holds the
		// root.
		std.StringNodeTree._Node** local = GetStringNodeRightSlot(*(std.StringNodeTree._Node**)((byte*)map + 4));
		return local;
	}

	unsafe internal static sbyte* GetStringNodeNilFlag(std.StringNodeTree._Node* _Pnode)
	{
		// String nodes keep their nil flag at byte 49, while TreeCore nodes keep theirs at byte
		// 45. The two node layouts differ, so their accessors cannot be swapped.
		sbyte* local = (sbyte*)((byte*)_Pnode + 49);
		return local;
	}

	unsafe internal static std.StringNodeTree._Node** GetStringNodeLeftSlot(std.StringNodeTree._Node* _Pnode)
	{
		// The offset-8 word of a string node is the link that the search follows when the node's
		// key is less.
		std.StringNodeTree._Node** local = (std.StringNodeTree._Node**)((byte*)_Pnode + 8);
		return local;
	}

	/// <summary>
	/// Writes the node pointer into the iterator's first word before binding the iterator to its
	/// container through BindIteratorContainer.
	/// </summary>
	unsafe internal static std.StringMapIterator* InitStringIterator(std.StringMapIterator* iterator, std.StringNodeTree._Node* _Pnode, std.StringMapList* _Plist)
	{
		*(std.StringNodeTree._Node**)iterator = _Pnode;
		BindIteratorContainer((std._Iterator_base0*)iterator, (void*)_Plist);
		return iterator;
	}

	unsafe internal static void ClearTreeContainer(std.StringMapContainer* container)
	{
		// Saves the head pointer, then erases every element node below the root. It then points
		// the root, begin and rightmost links back at the head and sets the element count at
		// offset 8 to 0. This head-linked-to-itself shape is the empty state, so a later search
		// starts at the head itself.
		std.TreeCore._Node* head = *(std.TreeCore._Node**)((byte*)container + 4);
		EraseTreeSubtree(container, *GetTreeLeftmostSlot(container));
		*GetTreeLeftmostSlot(container) = head;
		*GetTreeBeginSlot(container) = head;
		*GetTreeRightmostSlot(container) = head;
		*(int*)((byte*)container + 8) = 0;
	}

	unsafe internal static std.TreeCore._Node** GetTreeBeginSlot(std.StringMapContainer* container)
	{
		// The head's offset-0 link holds the begin node.
		std.TreeCore._Node** local = GetTreeNodeLeftSlot(*(std.TreeCore._Node**)((byte*)container + 4));
		return local;
	}

	unsafe internal static sbyte* GetTreeNodeColorAt44(std.TreeCore._Node* _Pnode)
	{
		// Returns a pointer to the byte at offset 44 of a TreeCore node.
		sbyte* local = (sbyte*)((byte*)_Pnode + 44);
		return local;
	}

	unsafe internal static sbyte* GetTreeNodeNilFlag(std.TreeCore._Node* _Pnode)
	{
		// A non-zero byte at offset 45 marks the head or a sentinel. The search, erase, rotate and
		// advance loops stop on it.
		sbyte* local = (sbyte*)((byte*)_Pnode + 45);
		return local;
	}

	unsafe internal static std.TreeCore._Node** GetTreeNodeLeftSlot(std.TreeCore._Node* _Pnode)
	{
		// TreeCore links: offset 0 is left, 4 is parent, 8 is right.
		std.TreeCore._Node** local = (std.TreeCore._Node**)_Pnode;
		return local;
	}

	unsafe internal static std.TreeCore._Node** GetTreeNodeParentSlot(std.TreeCore._Node* _Pnode)
	{
		std.TreeCore._Node** local = (std.TreeCore._Node**)((byte*)_Pnode + 4);
		return local;
	}

	unsafe internal static std.TreeCore._Node** GetTreeNodeRightSlot(std.TreeCore._Node* _Pnode)
	{
		std.TreeCore._Node** local = (std.TreeCore._Node**)((byte*)_Pnode + 8);
		return local;
	}

	unsafe internal static std.TreeCore* InitTreeWithAllocator(std.TreeCore* tree, std.TreeAllocArg* _Parg, std.StringMapAllocator* _Al)
	{
		// Each helper called here returns its first argument without writing, so the tree's bytes
		// are left as they were.
		PassThroughTreeKeyCompare((std.TreeKeyCompare*)tree, *_Parg);
		PassThroughTreeNodeAllocator((std.TreeNodeAllocator*)((byte*)tree + 12), _Al);
		PassThroughStringAllocator((std.StringMapAllocator*)((byte*)tree + 13), _Al);
		return tree;
	}

	unsafe internal static std.TreeCore._Node* AllocTreeNodes(std.TreeNodeAllocator* allocator, uint _Count)
	{
		// Passes the count and a zero second argument to AllocateTreeNodeStorage and returns the
		// storage it gives back.
		std.TreeCore._Node* local = AllocateTreeNodeStorage(_Count, 0);
		return local;
	}

	unsafe internal static std.TreeIteratorRange* InitTreeIterator(std.TreeIteratorRange* iterator, std.TreeCore._Node* _Pnode, std.TreeList* _Plist)
	{
		InitTreeIteratorHandle((std.TreeIteratorHandle*)iterator, _Pnode, _Plist);
		return iterator;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsEqualTreeIteratorHandle(std.TreeIteratorHandle* left, std.TreeIteratorHandle* _Right)
	{
		bool flag;

		// Handles compare equal only when their first words, the node pointers, are the same.
		if (*(int*)left == *(int*)_Right)
		{
			flag = true;
		}
		else
		{
			flag = false;
		}
		bool local = flag;
		return local;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	unsafe internal static bool IsNotEqualTreeIteratorHandle(std.TreeIteratorHandle* left, std.TreeIteratorHandle* _Right)
	{
		bool flag;

		// Negates IsEqualTreeIteratorHandle.
		if (!IsEqualTreeIteratorHandle(left, _Right))
		{
			flag = true;
		}
		else
		{
			flag = false;
		}
		bool local = flag;
		return local;
	}

	unsafe internal static PolledItem** PassThroughPolledItemSlot(PolledItem** _Val)
	{
		// Returns the slot it was given, unchanged.
		PolledItem** local = _Val;
		return local;
	}

	unsafe internal static std.StringNodeTree._Node** GetStringNodeRightSlot(std.StringNodeTree._Node* _Pnode)
	{
		// The offset-4 word of a string node is the slot GetHeadLinkSlot uses on the head to reach
		// the root.
		std.StringNodeTree._Node** local = (std.StringNodeTree._Node**)((byte*)_Pnode + 4);
		return local;
	}

	unsafe internal static void EraseTreeSubtree(std.StringMapContainer* container, std.TreeCore._Node* _Rootnode)
	{
		// Frees a subtree by recursing into each right child and looping down the left children.
		// The recursion depth therefore grows with the length of right-going paths, not with the
		// tree size.
		std.TreeCore._Node* node = _Rootnode;
		while (*GetTreeNodeNilFlag(node) == 0)
		{
			EraseTreeSubtree(container, *GetTreeNodeRightSlot(node));
			// The left child is read before the current node is freed, because the node's links
			// cannot be read once the node is deleted.
			node = *GetTreeNodeLeftSlot(node);
			// The stored value is destroyed before its node memory is deleted.
			FreeTreeValueStorage((std.StringMapAllocator*)((byte*)container + 13), PassThroughTreeValueRef(GetTreeNodeValueRef(_Rootnode)));
			FreeTreeNode((std.TreeNodeAllocator*)((byte*)container + 12), _Rootnode, 1u);
			_Rootnode = node;
		}
	}

	unsafe internal static void RotateTreeLeft(std.StringMapContainer* container, std.TreeCore._Node* _Wherenode)
	{
		// Rotates left around _Wherenode, whose right child becomes the pivot and must be a real
		// node. The pivot's left subtree moves to _Wherenode's right, the pivot takes _Wherenode's
		// place under its parent, and _Wherenode becomes the pivot's left child.
		std.TreeCore._Node* pivot = *GetTreeNodeRightSlot(_Wherenode);
		*GetTreeNodeRightSlot(_Wherenode) = *GetTreeNodeLeftSlot(pivot);
		// Only real nodes get their parent updated; nil nodes are left untouched.
		if (*GetTreeNodeNilFlag(*GetTreeNodeLeftSlot(pivot)) == 0)
		{
			*GetTreeNodeParentSlot(*GetTreeNodeLeftSlot(pivot)) = _Wherenode;
		}
		*GetTreeNodeParentSlot(pivot) = *GetTreeNodeParentSlot(_Wherenode);
		// The head's offset-4 link is the root. When _Wherenode is the root, the pivot becomes the
		// new root; otherwise the pivot replaces _Wherenode in whichever child link of the parent
		// held it.
		if (_Wherenode == *GetTreeLeftmostSlot(container))
		{
			*GetTreeLeftmostSlot(container) = pivot;
		}
		else if (_Wherenode == *GetTreeNodeLeftSlot(*GetTreeNodeParentSlot(_Wherenode)))
		{
			*GetTreeNodeLeftSlot(*GetTreeNodeParentSlot(_Wherenode)) = pivot;
		}
		else
		{
			*GetTreeNodeRightSlot(*GetTreeNodeParentSlot(_Wherenode)) = pivot;
		}
		*GetTreeNodeLeftSlot(pivot) = _Wherenode;
		*GetTreeNodeParentSlot(_Wherenode) = pivot;
	}

	unsafe internal static std.TreeCore._Node** GetTreeRightmostSlot(std.StringMapContainer* container)
	{
		// The head's offset-8 link holds the rightmost node.
		std.TreeCore._Node** local = GetTreeNodeRightSlot(*(std.TreeCore._Node**)((byte*)container + 4));
		return local;
	}

	unsafe internal static std.TreeCore._Node** GetTreeLeftmostSlot(std.StringMapContainer* container)
	{
		// Reads the head's offset-4 link, which the rotations use as the root.
		std.TreeCore._Node** local = GetTreeNodeParentSlot(*(std.TreeCore._Node**)((byte*)container + 4));
		return local;
	}

	unsafe internal static void RotateTreeRight(std.StringMapContainer* container, std.TreeCore._Node* _Wherenode)
	{
		// Mirrors RotateTreeLeft: the left child becomes the pivot and must be a real node. The
		// pivot's right subtree moves under _Wherenode's left.
		std.TreeCore._Node* pivot = *GetTreeNodeLeftSlot(_Wherenode);
		*GetTreeNodeLeftSlot(_Wherenode) = *GetTreeNodeRightSlot(pivot);
		if (*GetTreeNodeNilFlag(*GetTreeNodeRightSlot(pivot)) == 0)
		{
			*GetTreeNodeParentSlot(*GetTreeNodeRightSlot(pivot)) = _Wherenode;
		}
		*GetTreeNodeParentSlot(pivot) = *GetTreeNodeParentSlot(_Wherenode);
		// When _Wherenode is the root, the pivot becomes the new root; otherwise it replaces
		// _Wherenode in the matching child link of the parent.
		if (_Wherenode == *GetTreeLeftmostSlot(container))
		{
			*GetTreeLeftmostSlot(container) = pivot;
		}
		else if (_Wherenode == *GetTreeNodeRightSlot(*GetTreeNodeParentSlot(_Wherenode)))
		{
			*GetTreeNodeRightSlot(*GetTreeNodeParentSlot(_Wherenode)) = pivot;
		}
		else
		{
			*GetTreeNodeLeftSlot(*GetTreeNodeParentSlot(_Wherenode)) = pivot;
		}
		*GetTreeNodeRightSlot(pivot) = _Wherenode;
		*GetTreeNodeParentSlot(_Wherenode) = pivot;
	}

	unsafe internal static std.TreeValueRef* GetTreeNodeValueRef(std.TreeCore._Node* _Pnode)
	{
		// The value of a TreeCore node also starts at offset 12.
		std.TreeValueRef* local = (std.TreeValueRef*)((byte*)_Pnode + 12);
		return local;
	}

	unsafe internal static std.TreeCore._Node* FindMinTreeNode(std.TreeCore._Node* _Pnode)
	{
		// Follows offset-8 (right) links until the next one is nil, so the result is the rightmost
		// node of the subtree, the one with the largest key.
		while (*GetTreeNodeNilFlag(*GetTreeNodeRightSlot(_Pnode)) == 0)
		{
			_Pnode = *GetTreeNodeRightSlot(_Pnode);
		}
		std.TreeCore._Node* local = _Pnode;
		return local;
	}

	unsafe internal static std.TreeCore._Node* FindMaxTreeNode(std.TreeCore._Node* _Pnode)
	{
		// Follows offset-0 (left) links until the next one is nil, so the result is the leftmost
		// node of the subtree. AdvanceTreeIterator uses it to find a successor.
		while (*GetTreeNodeNilFlag(*GetTreeNodeLeftSlot(_Pnode)) == 0)
		{
			_Pnode = *GetTreeNodeLeftSlot(_Pnode);
		}
		std.TreeCore._Node* local = _Pnode;
		return local;
	}

	unsafe internal static std.TreeKeyCompare* PassThroughTreeKeyCompare(std.TreeKeyCompare* compare, std.TreeAllocArg _Parg)
	{
		// Returns compare unchanged and ignores _Parg.
		return compare;
	}

	unsafe internal static std.TreeIteratorHandle* InitTreeIteratorHandle(std.TreeIteratorHandle* handle, std.TreeCore._Node* _Pnode, std.TreeList* _Plist)
	{
		// Stores the node and list in the handle through InitTreeIteratorNode and returns the
		// handle.
		InitTreeIteratorNode((std.TreeIterator*)handle, _Pnode, _Plist);
		return handle;
	}

	unsafe internal static std.TreeIteratorHandle* AdvanceTreeIteratorHandle(std.TreeIteratorHandle* handle)
	{
		// Moves the handle to its in-order successor in place.
		AdvanceTreeIterator((std.TreeIterator*)handle);
		std.TreeIteratorHandle* local = handle;
		return local;
	}

	unsafe internal static std.TreeCore._Node* GetNodeFromTreeIterator(std.TreeIterator* iterator)
	{
		// The iterator's first word is its current node.
		std.TreeCore._Node* local = *(std.TreeCore._Node**)iterator;
		return local;
	}

	unsafe internal static std.TreeIterator* InitTreeIteratorNode(std.TreeIterator* iterator, std.TreeCore._Node* _Pnode, std.TreeList* _Plist)
	{
		*(std.TreeCore._Node**)iterator = _Pnode;
		// Stores the node pointer first, then binds the iterator to its list.
		BindIteratorContainer((std._Iterator_base0*)iterator, (void*)_Plist);
		return iterator;
	}

	unsafe internal static std.TreeIterator* AdvanceTreeIterator(std.TreeIterator* iterator)
	{
		// Moves to the in-order successor. With a real right child, it takes the leftmost node of
		// that subtree. Otherwise it climbs while the current node is its parent's right child and
		// the parent is real. For example, in a tree of 2 with children 1 and 3: from 1 it moves
		// to 2, and from 3 it climbs past 2 and lands on the nil node, which is the end. An
		// iterator already on a nil node does not move.
		std.TreeCore._Node** current = (std.TreeCore._Node**)iterator;
		if (*GetTreeNodeNilFlag(*current) == 0)
		{
			if (*GetTreeNodeNilFlag(*GetTreeNodeRightSlot(*current)) == 0)
			{
				*current = FindMaxTreeNode(*GetTreeNodeRightSlot(*current));
			}
			else
			{
				std.TreeCore._Node* parent;
				while (true)
				{
					parent = *GetTreeNodeParentSlot(*current);
					if (*GetTreeNodeNilFlag(parent) != 0 || *current != *GetTreeNodeRightSlot(parent))
					{
						break;
					}
					*current = parent;
				}
				*current = parent;
			}
		}
		std.TreeIterator* local = iterator;
		return local;
	}

	unsafe internal static std.AlarmPropKey* InsertAlarmPropKeyByName(std.AlarmPropKey* key, std.StringBuffer* _Val1, AlarmDevicePropTag** _Val2)
	{
		// Only builds the (name, tag slot) pair in key; no tree is touched.
		InitAlarmPropPair((std.AlarmPropPairBase*)key, ForwardStringBuffer(_Val1), ForwardPropTagSlot(_Val2));
		return key;
	}

	unsafe internal static std.AlarmPropSet* InsertAlarmPropSet(std.FacetHolder* tree, std.AlarmPropSet* result, std.AlarmPropKey* _Val)
	{
		// Creates a node holding the pair, then inserts it through InsertOpNodeUnique with false
		// as the last argument. The outcome is written into result.
		InsertOpNodeUnique(tree, result, CreateOpNode((std.OpTreeBase*)tree, ForwardAlarmPropKey(_Val)), false);
		std.AlarmPropSet* local = result;
		return local;
	}

	unsafe internal static std.AlarmRuntimeKey* InsertAlarmRuntimeKey(std.AlarmRuntimeKey* key, ALMRUNTIME** _Val1, AlarmDevicePolledItem** _Val2)
	{
		// Only builds the (runtime slot, polled item slot) pair in key.
		InitAlarmRuntimePair((std.AlarmRuntimePairBase*)key, ForwardRuntimeSlot(_Val1), ForwardPolledItemSlot(_Val2));
		return key;
	}

	unsafe internal static std.AlarmRuntimeSet* InsertAlarmRuntimeSet(std.RuntimeTree* tree, std.AlarmRuntimeSet* result, std.AlarmRuntimeKey* _Val)
	{
		// Creates a runtime node from the pair and inserts it through InsertRuntimeNodeUnique. The
		// outcome goes into result.
		InsertRuntimeNodeUnique(tree, result, CreateRuntimeNode((std.RuntimeTreeBase*)tree, ForwardAlarmRuntimeKey(_Val)), false);
		std.AlarmRuntimeSet* local = result;
		return local;
	}

	unsafe internal static std.AlarmTagKey* InsertAlarmTagKey(std.AlarmTagKey* key, AlarmDevicePropTag** _Val1, AlarmDevicePolledItem** _Val2)
	{
		// Only builds the (tag slot, polled item slot) pair in key.
		InitAlarmTagPair((std.AlarmTagPairBase*)key, ForwardPropTagSlot(_Val1), ForwardPolledItemSlot(_Val2));
		return key;
	}

	unsafe internal static std.AlarmDeviceSet* InsertAlarmDeviceSet(std.DequeHolder* tree, std.AlarmDeviceSet* result, std.AlarmTagKey* _Val)
	{
		// Creates a device-tag node from the pair and inserts it through
		// InsertDeviceTagNodeUnique. The outcome goes into result.
		InsertDeviceTagNodeUnique(tree, result, CreateDeviceTagNode((std.DeviceTagTreeBase*)tree, ForwardAlarmTagKey(_Val)), false);
		std.AlarmDeviceSet* local = result;
		return local;
	}

	unsafe internal static std.StringBuffer* CastAlarmPropKeyToCv(std.AlarmPropKey* _Val)
	{
		// The string key is the pair's first member, so the two pointers are the same address.
		std.StringBuffer* local = (std.StringBuffer*)_Val;
		return local;
	}

	unsafe internal static DeviceTag** CastAlarmTagKeyToDeviceTag(std.AlarmTagKey* _Val)
	{
		// The DeviceTag slot is the pair's first member, so the pointer is reinterpreted as the
		// slot.
		DeviceTag** local = (DeviceTag**)_Val;
		return local;
	}

	unsafe internal static ALMRUNTIME** CastAlarmRuntimeKeyToRuntime(std.AlarmRuntimeKey* _Val)
	{
		// The ALMRUNTIME slot is the pair's first member, so the pointer is reinterpreted as the
		// slot.
		ALMRUNTIME** local = (ALMRUNTIME**)_Val;
		return local;
	}

	unsafe internal static std.StringBuffer* CastStringMapValueToCv(std.StringMapValue* _Val)
	{
		// The stored string value is reinterpreted as the key buffer the comparers read.
		std.StringBuffer* local = (std.StringBuffer*)_Val;
		return local;
	}

	unsafe internal static std.MultiMapRange* BuildMultiMapRangeOp(std.MultiMapRange* range, std.OpValue* _Val1, std.OpValue* _Val2)
	{
		// Stores the two op iterators as the first and second ends of the range.
		InitMultiMapRangePair((std.MultiMapRangeBase*)range, ForwardOpValue(_Val1), ForwardOpValue(_Val2));
		return range;
	}

	unsafe internal static std.PolledItemMapRange* BuildPolledItemMapRange(std.PolledItemMapRange* range, std.AlarmMapRange* _Val1, std.AlarmMapRange* _Val2)
	{
		// Stores the two range values as the first and second members of the polled-item range
		// pair.
		InitPolledItemRangePair((std.PolledItemMapBase*)range, ForwardAlarmMapRange(_Val1), ForwardAlarmMapRange(_Val2));
		return range;
	}

	unsafe internal static std.DeviceTagMapRange* BuildDeviceTagMapRange(std.DeviceTagMapRange* range, std.DeviceTagSlot* _Val1, std.DeviceTagSlot* _Val2)
	{
		// Stores the two device-tag slots as the first and second ends of the range.
		InitDeviceTagRangePair((std.DeviceTagMapBase*)range, ForwardDeviceTagSlot(_Val1), ForwardDeviceTagSlot(_Val2));
		return range;
	}

	unsafe internal static std.RuntimeMapRange* BuildRuntimeMapRange(std.RuntimeMapRange* range, std.RuntimeSlot* _Val1, std.RuntimeSlot* _Val2)
	{
		// Stores the two runtime slots as the first and second ends of the range.
		InitRuntimeRangePair((std.RuntimeMapBase*)range, ForwardRuntimeSlotValue(_Val1), ForwardRuntimeSlotValue(_Val2));
		return range;
	}

	unsafe internal static std.TreeValueRef* PassThroughTreeValueRef(std.TreeValueRef* _Val)
	{
		// Returns the value pointer it was given, unchanged.
		std.TreeValueRef* local = _Val;
		return local;
	}

	unsafe internal static void FreeTreeValueStorage(std.StringMapAllocator* _Alval, std.TreeValueRef* _Pdest)
	{
		// Forwards to ReleaseTreeValueMemory; this function itself does not read the allocator.
		ReleaseTreeValueMemory(_Alval, _Pdest);
	}

	unsafe internal static std.TreeNodeAllocator* PassThroughTreeNodeAllocator(std.TreeNodeAllocator* allocator, std.StringMapAllocator* source)
	{
		// Returns allocator unchanged; source is not read.
		return allocator;
	}

	unsafe internal static void ReleaseTreeValueMemory(std.StringMapAllocator* allocator, std.TreeValueRef* _Ptr)
	{
		// Destroys the value in place through DestroyTreeValue. The allocator argument is not
		// used.
		DestroyTreeValue(_Ptr);
	}

	unsafe internal static std.OpValue* ResetOpCopy(std.OpValue* value)
	{
		// Passes the iterator to ResetOpIterator, which forwards it to ResetOpBase, and returns
		// it.
		ResetOpIterator((std.OpIteratorBase*)value);
		std.OpValue* local = value;
		return local;
	}

	unsafe internal static std.DeviceTagSlot* ResetDeviceTagSlotCopy(std.DeviceTagSlot* slot)
	{
		// Passes the slot through ResetTagIterator to ResetTagBase and returns it.
		ResetTagIterator((std.TagIteratorBase*)slot);
		std.DeviceTagSlot* local = slot;
		return local;
	}

	unsafe internal static std.AlarmPropSet* AssignAlarmPropSetFromOp(std.AlarmPropSet* set, std.OpValue* _Val1, bool* _Val2)
	{
		// Builds the (iterator, bool) pair in set from the op iterator and the flag.
		InitAlarmPropOpAssign((std.AlarmPropOpAssign*)set, ForwardOpCopy(_Val1), ForwardBool(_Val2));
		return set;
	}

	unsafe internal static std.RuntimeSlot* ResetRuntimeSlotCopy(std.RuntimeSlot* slot)
	{
		// Passes the slot through ResetRuntimeIterator to ResetRuntimeBase and returns it.
		ResetRuntimeIterator((std.RuntimeIteratorBase*)slot);
		std.RuntimeSlot* local = slot;
		return local;
	}

	unsafe internal static std.AlarmRuntimeSet* AssignAlarmRuntimeSetFromSlot(std.AlarmRuntimeSet* set, std.RuntimeSlot* _Val1, bool* _Val2)
	{
		// Builds the (runtime iterator, bool) pair in set.
		InitAlarmRuntimeSlotAssign((std.AlarmRuntimeSlotAssign*)set, ForwardRuntimeSlotCopy(_Val1), ForwardBool(_Val2));
		return set;
	}

	unsafe internal static std.AlarmDeviceSet* AssignAlarmDeviceSetFromSlot(std.AlarmDeviceSet* set, std.DeviceTagSlot* _Val1, bool* _Val2)
	{
		// Builds the (device-tag iterator, bool) pair in set.
		InitAlarmDeviceSlotAssign((std.AlarmDeviceSlotAssign*)set, ForwardDeviceTagSlotCopy(_Val1), ForwardBool(_Val2));
		return set;
	}

	unsafe internal static uint GetMaxElementsOpTree(std.FacetHolder* tree)
	{
		// Passes the size-info area at byte offset 13 of the tree. GetMaxElementsOpSize does not
		// read it and returns a constant.
		uint local = GetMaxElementsOpSize((std.OpTreeSizeInfo*)((byte*)tree + 13));
		return local;
	}

	unsafe internal static uint GetMaxElementsDeviceTagTree(std.DequeHolder* tree)
	{
		// Passes the size-info area at offset 13. GetMaxElementsDeviceTagSize does not read it and
		// returns a constant.
		uint local = GetMaxElementsDeviceTagSize((std.DeviceTagSizeInfo*)((byte*)tree + 13));
		return local;
	}

	unsafe internal static uint GetMaxElementsRuntimeTree(std.RuntimeTree* tree)
	{
		// Passes the size-info area at offset 13 to GetMaxElementsRuntimeSize and returns its
		// result.
		uint local = GetMaxElementsRuntimeSize((std.RuntimeSizeInfo*)((byte*)tree + 13));
		return local;
	}

	unsafe internal static std.OpIteratorBase* ResetOpIterator(std.OpIteratorBase* iterator)
	{
		// Forwards the iterator to ResetOpBase and returns it.
		ResetOpBase((std.OpResetBase*)iterator);
		std.OpIteratorBase* local = iterator;
		return local;
	}

	unsafe internal static std.TagIteratorBase* ResetTagIterator(std.TagIteratorBase* iterator)
	{
		// Forwards the iterator to ResetTagBase and returns it.
		ResetTagBase((std.TagResetBase*)iterator);
		std.TagIteratorBase* local = iterator;
		return local;
	}

	unsafe internal static std.RuntimeIteratorBase* ResetRuntimeIterator(std.RuntimeIteratorBase* iterator)
	{
		// Forwards the iterator to ResetRuntimeBase and returns it.
		ResetRuntimeBase((std.RuntimeResetBase*)iterator);
		std.RuntimeIteratorBase* local = iterator;
		return local;
	}

	unsafe internal static uint GetMaxElementsOpSize(std.OpTreeSizeInfo* sizeInfo)
	{
		// n is a non-zero constant, so the check always picks n. The op tree's maximum element
		// count is therefore 134217727, and the fallback of 1 is not reached.
		uint n = 134217727;
		uint local;

		if (0u < n)
		{
			local = n;
		}
		else
		{
			local = 1;
		}
		return local;
	}

	unsafe internal static uint GetMaxElementsDeviceTagSize(std.DeviceTagSizeInfo* sizeInfo)
	{
		// This constant is also non-zero, so 536870911 is always returned for the device-tag tree.
		uint n = 536870911;
		uint local;

		if (0u < n)
		{
			local = n;
		}
		else
		{
			local = 1;
		}
		return local;
	}
}
