/*
 * Helpers for Module1 that read and update alarm property values in native structs, manage the
 * lifetimes of native singletons, GC handles and COM values, and run a balanced search tree that
 * pairs uint keys with DRIALARM pointers. The analog and digital accessors choose a value address
 * from the property type and the time-status flag. They stamp szTime with GetTickCount64 only when
 * a stored value changes. Evaluator and notification objects reach native code as GCHandle values
 * kept in m_gcHandle, which must be allocated before their target is set or read and freed
 * afterwards. Tree helpers reach every node field through fixed byte offsets, and the head node
 * myhead serves as the nil sentinel that holds the root and end links.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Torleren.PelnoVik.Alarm.Server;
using JaldeMex.Alarm.DB.Server;

internal unsafe partial class Module1 {
	/// <summary>
	/// Returns the address of the value that matches this analog property's type. When
	/// AlmMgrTimeStatus is 0, the type is ignored and jph chooses the address. Otherwise the switch
	/// is indexed by AlmPropType minus 4. Types 4 to 10 go to okr through okx, type 20 goes to okp
	/// and type 28 goes to okq. Types 21 to 27 use the field at byte offset 116, types 36 to 40 use
	/// offset 120, and every other type falls back to jph. For example, type 23 gives index 19,
	/// which returns a + 116.
	/// </summary>
	internal static byte* GetAnalogPropAddress(AnaAlarmPropTag* a) {
		byte* b;
		// A zero time status skips the type dispatch completely, so even types that have a fixed
		// offset go through jph.
		if (a->AlarmDevicePropTag.AlarmPropTag.AlmMgrTimeStatus == 0) {
			b = jph((AlarmDevicePropTag*)a);
		} else {
			int propType = (int)a->AlarmDevicePropTag.AlmPropType;
			// Subtracting 4 turns the lowest handled type into case 0. A type below 4 gives a
			// negative index and reaches the default branch.
			int caseIndex = propType - 4;
			switch (caseIndex) {
			case 0:
				b = okr(a);
				break;
			case 1:
				b = oks(a);
				break;
			case 2:
				b = okt(a);
				break;
			case 3:
				b = oku(a);
				break;
			case 4:
				b = okv(a);
				break;
			case 5:
				b = okw(a);
				break;
			case 6:
				b = okx(a);
				break;
			case 16:
				b = okp(a);
				break;
			case 17:
			case 18:
			case 19:
			case 20:
			case 21:
			case 22:
			case 23:
				b = (byte*)a + 116;
				break;
			case 24:
				b = okq(a);
				break;
			case 32:
			case 33:
			case 34:
			case 35:
			case 36:
				b = (byte*)a + 120;
				break;
			default:
				b = jph((AlarmDevicePropTag*)a);
				break;
			}
		}
		return b;
	}

	/// <summary>
	/// The int argument is widened to long before the comparison. If the value already matches,
	/// nothing is written and szTime keeps its old tick count, so callers can call this on every
	/// refresh without creating false change times.
	/// </summary>
	internal static void SetAnalogLongProp(AnaAlarmPropTag* a, int newValue) {
		if (a->lAlarmLimit != (long)newValue) {
			a->lAlarmLimit = (long)newValue;
			a->AlarmDevicePropTag.AlarmPropTag.szTime = GetTickCount64();
		}
	}

	/// <summary>
	/// This works like SetAnalogLongProp but on the float limit. The comparison is an exact float
	/// inequality, so any bit-level difference counts as a change and updates szTime.
	/// </summary>
	internal static void SetAnalogFloatProp(AnaAlarmPropTag* a, float newValue) {
		float alarmLimit = a->AlarmLimit;
		if (alarmLimit != newValue) {
			a->AlarmLimit = newValue;
			a->AlarmDevicePropTag.AlarmPropTag.szTime = GetTickCount64();
		}
	}

	/// <summary>
	/// The float is widened to double, GetAbsoluteValue runs on the double, and the result is
	/// narrowed back to float. fabs below only forwards to this method.
	/// </summary>
	internal static float fabsf(float _X) {
		float result = (float)Module1.GetAbsoluteValue((double)_X);
		return result;
	}

	internal static float fabs(float _X) {
		float result = Module1.fabsf(_X);
		return result;
	}

	/// <summary>
	/// A negative HRESULT is a COM failure, and _com_issue_error raises it as an error. Zero and
	/// positive codes, such as S_OK and S_FALSE, pass through silently.
	/// </summary>
	internal static void ThrowIfComFailed(int hr) {
		if (hr < 0) {
			_com_issue_error(hr);
		}
	}

	[SpecialName]
	internal static _bstr_t* AssignBstr(_bstr_t* a, _bstr_t* s) {
		a->m_Data = s->m_Data;
		Module1.ReleaseBstrData(a);
		return a;
	}

	/// <summary>
	/// Does nothing for a null data pointer. Otherwise it forwards to AddRefBstrData.
	/// </summary>
	internal static void ReleaseBstrData(_bstr_t* a) {
		if (a->m_Data != (_bstr_t.Data_t*)0U) {
			Module1.AddRefBstrData(a->m_Data);
		}
	}

	/// <summary>
	/// InterlockedIncrement makes the increment atomic across threads. The return value is read
	/// again from the field afterwards, so another thread can change it between the two steps.
	/// </summary>
	internal static uint AddRefBstrData(_bstr_t.Data_t* a) {
		InterlockedIncrement(&a->m_RefCount);
		return (uint)a->m_RefCount;
	}

	[SpecialName]
	internal static _variant_t* AssignVariant(_variant_t* a, _variant_t* varSrc) {
		VariantInit((tagVARIANT*)a);
		Module1.ThrowIfComFailed(VariantCopy((tagVARIANT*)a, (tagVARIANT*)varSrc));
		return a;
	}

	/// <summary>
	/// Passes _Reserved to DestroyException, then clears the field so the struct no longer points
	/// at it.
	/// </summary>
	internal static void ReleaseArchivingConfig(ArchivingConfiguration* a) {
		Module1.DestroyException(a->_Reserved);
		a->_Reserved = null;
	}

	/// <summary>
	/// Returns the module-wide configuration pointer hjf. This can be null before it is created or
	/// after ClearArchivingConfig.
	/// </summary>
	internal static ArchivingConfiguration* GetArchivingConfig() {
		return hjf;
	}

	/// <summary>
	/// Deletes the hjf configuration with flag 1, so both its release and its memory are handled.
	/// hjf is set to null even when it was already null, which makes repeated calls harmless.
	/// </summary>
	internal static void ClearArchivingConfig() {
		ArchivingConfiguration* ptr = hjf;
		if (ptr != null) {
			Module1.DeleteArchivingConfig(ptr, 1U);
		}
		hjf = null;
	}

	/// <summary>
	/// Always releases the contents first. Bit 0 of b decides whether the object's memory is also
	/// deleted. Passing 0 tears down the contents only and keeps the storage, and a is returned
	/// either way. DeleteCommandQueue, DeleteEvaluatorWrapper, DeleteAlarmsQueue and
	/// DeleteNotificationHandle follow the same pattern.
	/// </summary>
	internal static void* DeleteArchivingConfig(ArchivingConfiguration* a, uint b) {
		Module1.ReleaseArchivingConfig(a);
		if ((b & 1U) != 0U) {
			delete((void*)a);
		}
		return (void*)a;
	}

	internal static int MatchElementKey(std.ElementPointer* a, sbyte* _Ptr) {
		// Compares the stored key, from position 0 for the length held at byte offset 16, with the
		// whole narrow string _Ptr. The result is 0 when they are equal, which is the value
		// ElementKeyEquals tests for.
		return Module1.CompareStringRange(a, 0U, *(uint*)((byte*)a + 16), _Ptr, Module1.GetNarrowLength(_Ptr));
	}

	internal static std.ContainerIterator* InitIteratorFromContainer(std.ElementContainer* a, std.ContainerIterator* b) {
		// Positions iterator b at the pointer held at byte offset 4 of the container, and binds b
		// to that container.
		Module1.oau(b, *(int*)((byte*)a + 4), (std._Container_base0*)a);
		return b;
	}

	/// <summary>
	/// A linear scan over packed 28-byte elements from _First up to, but not including, _Last. It
	/// returns the first element whose key equals *_Val. When nothing matches, or the range is
	/// empty, it returns _Last.
	/// </summary>
	internal static std.ElementPointer* FindElementByKey(std.ElementPointer* _First, std.ElementPointer* _Last, sbyte** _Val) {
		while (_First != _Last) {
			if (Module1.ElementKeyEquals(_First, *_Val)) {
				break;
			}
			_First = (std.ElementPointer*)((byte*)_First + 28);
		}
		return _First;
	}

	internal static std.ContainerIterator* MakeIterator(std.ContainerIterator* _Iter, std.ElementPointer* _Right) {
		return Module1.SetIteratorPosition(_Iter, _Right);
	}

	internal static std.ContainerIterator* SetIteratorPosition(std.ContainerIterator* a, std.ElementPointer* _Right) {
		a->_pnext = _Right;
		return a;
	}

	internal static std.ElementPointer* GetIteratorPosition(std.ContainerIterator* a) {
		return a->_pnext;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool ElementKeyEquals(std.ElementPointer* _Left, sbyte* _Right) {
		return Module1.MatchElementKey(_Left, _Right) == 0;
	}

	/// <summary>
	/// A fixed count of 47, which does not depend on any instance.
	/// </summary>
	internal static int AlmPropGetPropCount() {
		return 47;
	}

	/// <summary>
	/// Maps a property type to a single support bit. Types 0 to 4 map to 1, 2, 4, 8 and 16. Type 6
	/// maps to 32, type 8 to 64 and type 9 to 128. Types 5 and 7, and any type outside 0 to 9,
	/// return 0. For example, nType 3 returns 8.
	/// </summary>
	internal static int AlarmPropTypeToSupport(short nType) {
		int num = 0;
		switch (nType) {
		case 0:
			num = 1;
			break;
		case 1:
			num = 2;
			break;
		case 2:
			num = 4;
			break;
		case 3:
			num = 8;
			break;
		case 4:
			num = 16;
			break;
		case 5:
			break;
		case 6:
			num = 32;
			break;
		case 7:
			break;
		case 8:
			num = 64;
			break;
		case 9:
			num = 128;
			break;
		}
		return num;
	}

	/// <summary>
	/// A fixed size of 65536 bytes.
	/// </summary>
	internal static uint ItchBufSize() {
		return 65536U;
	}

	/// <summary>
	/// Stores the caller's pointer in the static hsv without copying anything. The caller keeps
	/// ownership and must keep the memory valid for as long as hsv is used.
	/// </summary>
	internal static void StackPut(void* pStack) {
		hsv = (byte*)pStack;
	}

	/// <summary>
	/// The first short of the queue object is a queue handle. Entries are flushed while the handle
	/// is still open, then the queue is closed. Writing -1 afterwards marks the queue as closed,
	/// and FlushCommandQueueEntries checks for that marker.
	/// </summary>
	internal static void CloseCommandQueue(DBCommandQueue* a) {
		Module1.FlushCommandQueueEntries(a);
		QueClose(*(short*)a);
		*(short*)a = -1;
	}

	[SpecialName]
	internal static DBCommandQueue* AssignCommandQueue(DBCommandQueue* a, DBCommandQueue* b) {
		return a;
	}

	internal static DBCommandQueue* ReferenceCommandQueue(DBCommandQueue* a, DBCommandQueue* b) {
		return a;
	}

	/// <summary>
	/// Deletes the hvu singleton with flag 1, so the queue is closed and its memory freed, then
	/// clears hvu. A null hvu is skipped.
	/// </summary>
	internal static void ReleaseCommandQueueSingleton() {
		if (hvu != null) {
			DBCommandQueue* ptr = hvu;
			if (ptr != null) {
				Module1.DeleteCommandQueue(ptr, 1U);
			}
			hvu = null;
		}
	}

	internal static void* DeleteCommandQueue(DBCommandQueue* a, uint b) {
		Module1.CloseCommandQueue(a);
		if ((b & 1U) != 0U) {
			delete((void*)a);
		}
		return (void*)a;
	}

	/// <summary>
	/// When the handle is open, the head of the entry list is read from the queue base table at
	/// handle × 107 bytes. Each entry's first int is taken as the link to the next entry. The next
	/// link is saved before otz is called on the current entry, so the walk still continues if otz
	/// changes or releases that entry.
	/// </summary>
	internal static void FlushCommandQueueEntries(DBCommandQueue* a) {
		ALARM_DB_COMMAND_ENTRY* ptr = null;
		ALARM_DB_COMMAND_ENTRY* ptr2 = null;
		if (*(short*)a != -1) {
			for (ptr = ((*(short*)a == -1) ? ((ALARM_DB_COMMAND_ENTRY*)0) : ((ALARM_DB_COMMAND_ENTRY*)(*(int*)((byte*)GetQueBase() + *(short*)a * 107))));
			 ptr != null;
			 ptr = ptr2) {
				ptr2 = ((ptr == null) ? ((ALARM_DB_COMMAND_ENTRY*)0) : ((ALARM_DB_COMMAND_ENTRY*)(*(int*)ptr)));
				otz(a, ptr);
			}
		}
	}

	/// <summary>
	/// Returns the fixed slot at byte offset 116 without checking the type. Callers check for type
	/// 35 first.
	/// </summary>
	internal static byte* GetDigitalValuePtr(DigAlarmPropTag* a) {
		return (byte*)a + 116;
	}

	/// <summary>
	/// Only type 35 with a nonzero time status uses the cached slot at offset 116. Every other case
	/// uses the address that jph chooses.
	/// </summary>
	internal static byte* GetDigitalValueAddress(DigAlarmPropTag* a) {
		byte* result;
		if (a->DigAlarmDevicePropTag.AlarmDevicePropTag.AlarmPropTag.AlmMgrTimeStatus != 0 && (uint)a->DigAlarmDevicePropTag.AlarmDevicePropTag.AlmPropType == 35U) {
			result = Module1.GetDigitalValuePtr(a);
		} else {
			result = jph((AlarmDevicePropTag*)a);
		}
		return result;
	}

	/// <summary>
	/// Runs the shared jqd initialisation first. For type 35 only, it then stores the current ouh
	/// value in the 64-bit slot at offset 116, so the first UpdateDigitalValue call has a value to
	/// compare against.
	/// </summary>
	internal static void InitDigitalValue(DigAlarmPropTag* a) {
		jqd((AlarmDevicePropTag*)a);
		if ((uint)a->DigAlarmDevicePropTag.AlarmDevicePropTag.AlmPropType != 35U) {
			return;
		}
		*(long*)((byte*)a + 116) = ouh(a);
	}

	/// <summary>
	/// Types other than 35 are handed to jpd. For type 35, ouh is compared with the cached value.
	/// Only a difference rewrites the cache and stamps szTime with the current tick count.
	/// </summary>
	internal static void UpdateDigitalValue(DigAlarmPropTag* a) {
		if ((uint)a->DigAlarmDevicePropTag.AlarmDevicePropTag.AlmPropType != 35U) {
			jpd((AlarmDevicePropTag*)a);
			return;
		}
		if (*(long*)((byte*)a + 116) != ouh(a)) {
			*(long*)((byte*)a + 116) = ouh(a);
			a->DigAlarmDevicePropTag.AlarmDevicePropTag.AlarmPropTag.szTime = GetTickCount64();
		}
	}

	/// <summary>
	/// The wrapper memory is used as an EvaluatorHandle. On its own this gives an empty GC handle,
	/// and SetEvaluatorTarget must be called before events arrive.
	/// </summary>
	internal static AlarmEvaluatorWrapper* InitEvaluatorWrapper(AlarmEvaluatorWrapper* a) {
		Module1.AllocEvaluatorHandle((EvaluatorHandle*)a);
		return a;
	}

	internal static void* DeleteEvaluatorWrapper(AlarmEvaluatorWrapper* a, uint b) {
		Module1.ReleaseEvaluatorWrapper(a);
		if ((b & 1U) != 0U) {
			delete((void*)a);
		}
		return (void*)a;
	}

	internal static void ReleaseEvaluatorWrapper(AlarmEvaluatorWrapper* a) {
		Module1.FreeEvaluatorHandle((EvaluatorHandle*)a);
	}

	/// <summary>
	/// The native callback receives pInst as the evaluator handle. hSubs and status are not used.
	/// If the handle's target is still null, the call to OnAlarmInputChanged throws
	/// NullReferenceException.
	/// </summary>
	internal static void TagValueChangedHandler(void* pInst, int hSubs, short status) {
		BatelviBexEvaluator evaluator = Module1.GetEvaluatorTarget((EvaluatorHandle*)pInst);
		evaluator.OnAlarmInputChanged();
	}

	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal static EvaluatorHandle* AllocEvaluatorHandle(EvaluatorHandle* A) {
		// A GCHandle allocated with a null target is a normal handle. It keeps whatever target is
		// assigned later alive and reachable from native code through the pointer stored in
		// m_gcHandle.
		GCHandle value = GCHandle.Alloc(null);
		A->m_gcHandle = GCHandle.ToIntPtr(value).ToPointer();
		return A;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void FreeEvaluatorHandle(EvaluatorHandle* A) {
		// Rebuilds the GCHandle from the stored pointer and frees it. Clearing m_gcHandle
		// afterwards means the freed handle value is not kept in the struct.
		GCHandle gchandle = GCHandle.FromIntPtr(new IntPtr(A->m_gcHandle));
		gchandle.Free();
		A->m_gcHandle = null;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static EvaluatorHandle* SetEvaluatorTarget(EvaluatorHandle* A, BatelviBexEvaluator t) {
		// Replaces the target of the existing handle instead of allocating a new one, so the
		// pointer stored in m_gcHandle stays the same.
		GCHandle gchandle = GCHandle.FromIntPtr(new IntPtr(A->m_gcHandle));
		gchandle.Target = t;
		return A;
	}

	[SecuritySafeCritical]
	internal static BatelviBexEvaluator GetEvaluatorTarget(EvaluatorHandle* A) {
		GCHandle gchandle = GCHandle.FromIntPtr(new IntPtr(A->m_gcHandle));
		// The cast throws InvalidCastException if the target is not a BatelviBexEvaluator. A null
		// target passes through as null.
		return (BatelviBexEvaluator)gchandle.Target;
	}

	/// <summary>
	/// Returns the static queue pointer ihl, which can be null.
	/// </summary>
	internal static DRIAlarmsQueue* GetAlarmsQueue() {
		return ihl;
	}

	/// <summary>
	/// Deletes ihl with flag 1, so oyv runs and the memory is freed, then sets ihl to null. A null
	/// ihl is left unchanged.
	/// </summary>
	internal static void ReleatelviBexsQueue() {
		if (ihl != null) {
			DRIAlarmsQueue* ptr = ihl;
			if (ptr != null) {
				Module1.DeleteAlarmsQueue(ptr, 1U);
			}
			ihl = null;
		}
	}

	internal static void* DeleteAlarmsQueue(DRIAlarmsQueue* a, uint b) {
		oyv(a);
		if ((b & 1U) != 0U) {
			delete((void*)a);
		}
		return (void*)a;
	}

	internal static void* DeleteNotificationHandle(NotificationHandle* a, uint b) {
		Module1.FreeNotificationHandle(a);
		if ((b & 1U) != 0U) {
			delete((void*)a);
		}
		return (void*)a;
	}

	internal static void ReleaseDriAlarm(DRIAlarmsQueue* a, DRIALARM* pQueDriAlm) {
		// Forwards the alarm to ozb with 0 as the third argument.
		ozb(a, pQueDriAlm, (short)0);
	}

	internal static void AckDriAlarmVar(DRIAlarmsQueue* a, DRIALARM* pQueDriAlm, short error) {
		AlarmVarNotification pNotification;
		// The method does nothing when there is no queued alarm or when TranHndValid reports -1
		// for its transaction handle.
		if (pQueDriAlm == null || TranHndValid(pQueDriAlm->hDRIServerTranID) == -1) {
			return;
		}
		// hAlarmID holds a notification GC handle, and the notification's message supplies the
		// guid sent with the acknowledgement.
		pNotification = Module1.GetNotificationTarget((NotificationHandle*)pQueDriAlm->hAlarmID);
		// The acknowledgement is keyed by the notification message guid, so the same guid must be
		// used to look up the alarm in ReleatelviBexNotification.
		AlarmVarChangeAck(pQueDriAlm->hDRIServerTranID, error, (uint)pNotification.pNotifyMsg->guid, pQueDriAlm->hDRITagHandle);
	}

	/// <summary>
	/// status works as a count of outstanding notifications. oze finds the alarm by the message
	/// guid, each call decrements the count, and the alarm is released only when the count reaches
	/// 0. For example, a status of 2 needs two calls before ReleaseDriAlarm runs. If no alarm is
	/// found, nothing changes.
	/// </summary>
	internal static void ReleatelviBexNotification(DRIAlarmsQueue* a, AlarmVarNotification notification) {
		DRIALARM* ptr = oze(a, (uint)notification.pNotifyMsg->guid);
		if (ptr != null) {
			int num = ptr->status - 1;
			ptr->status = num;
			if (num == 0) {
				Module1.ReleaseDriAlarm(a, ptr);
			}
		}
	}

	internal static std.TreeCursor* InitTreeCursor(std.AlarmTree* a, std.TreeCursor* b) {
		// Puts the cursor on myhead, the sentinel position.
		Module1.InitCursorAtNode(b, a->myhead, (std.NodeList3*)a);
		return b;
	}

	internal static void ResetAlarmTree(std.AlarmTree* a) {
		// The subtree must be erased while the root link still points at it. After that, the root,
		// first and last links all point back to myhead and the size is set to 0, which leaves a
		// valid empty tree.
		Module1.EraseTreeSubtree(a, *Module1.GetTreeRootLink(a));
		*Module1.GetTreeRootLink(a) = a->myhead;
		*Module1.GetTreeHeadLink(a) = a->myhead;
		*Module1.GetTreeTailLink(a) = a->myhead;
		a->mysize = 0U;
	}

	internal static NotificationHandle* AllocNotificationHandle(NotificationHandle* A, AlarmVarNotification t) {
		// Unlike the evaluator handle, this one is created already holding the notification, so
		// the notification stays reachable until FreeNotificationHandle runs.
		GCHandle value = GCHandle.Alloc(t);
		A->m_gcHandle = GCHandle.ToIntPtr(value).ToPointer();
		return A;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal static void FreeNotificationHandle(NotificationHandle* A) {
		GCHandle gchandle = GCHandle.FromIntPtr(new IntPtr(A->m_gcHandle));
		gchandle.Free();
		A->m_gcHandle = null;
	}

	[SecuritySafeCritical]
	internal static AlarmVarNotification GetNotificationTarget(NotificationHandle* A) {
		GCHandle gchandle = GCHandle.FromIntPtr(new IntPtr(A->m_gcHandle));
		return (AlarmVarNotification)gchandle.Target;
	}

	internal static std.AllocPointer* GetTreeNodeValue(std.TreeCursor* a) {
		return Module1.GetCursorValuePtr((std.CursorBase*)a);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsCursorNotEqual(std.CursorBase* a, std.CursorBase* _Right) {
		return !Module1.CursorEquals(a, _Right);
	}

	internal static std.TreeCursor* FindTreeNodeByKey(std.AlarmTree* a, std.TreeCursor* b, uint* _Keyval) {
		// Puts the cursor on the node LowerBoundNode returns for the key, or on myhead when no
		// node qualifies.
		Module1.InitCursorAtNode(b, Module1.LowerBoundNode(a, _Keyval), (std.NodeList3*)a);
		return b;
	}

	internal static std.RangePair* InsertTreeNodeByKey(std.AlarmTree* a, std.RangePair* _Pred, uint* _Keyval) {
		// Forwards to pag and returns the same _Pred pair that pag filled.
		pag(a, _Pred, _Keyval);
		return _Pred;
	}

	/// <summary>
	/// Recursion happens only on right children. The left spine is walked in the loop, so stack
	/// depth grows with right links, not with the size of the tree. The value is destroyed and the
	/// node is deleted only after both child links have been read. The walk stops at any node
	/// marked nil.
	/// </summary>
	internal static void EraseTreeSubtree(std.AlarmTree* a, std.TreeContainer._Node* _Rootnode) {
		std.TreeContainer._Node* node = _Rootnode;
		while (*Module1.GetNodeIsNil(node) == 0) {
			Module1.EraseTreeSubtree(a, *Module1.GetNodeRightLink(node));
			node = *Module1.GetNodeLeftLink(node);
			// Byte offset 13 holds the node allocator and offset 12 the allocator base.
			// InitTreeContainer and GetTreeMaxSize use the same offsets.
			Module1.DeallocateNode((std.NodeAllocator*)((byte*)a + 13), Module1.GetAllocPointer(Module1.GetNodeValuePtr3(_Rootnode)));
			Module1.FreeTreeNode((std.NodeAllocatorBase*)((byte*)a + 12), _Rootnode, 1U);
			_Rootnode = node;
		}
	}

	/// <summary>
	/// The head node's left, right and parent links serve as the tree's first, last and root links.
	/// </summary>
	internal static std.TreeContainer._Node** GetTreeHeadLink(std.AlarmTree* a) {
		return Module1.GetNodeLeftLink(a->myhead);
	}

	internal static std.TreeContainer._Node** GetTreeTailLink(std.AlarmTree* a) {
		return Module1.GetNodeRightLink(a->myhead);
	}

	internal static std.TreeContainer._Node** GetTreeRootLink(std.AlarmTree* a) {
		return Module1.GetNodeParentLink(a->myhead);
	}

	internal static uint* GetNodeKey2(std.TreeContainer._Node* _Pnode) {
		return Module1.GetNodeRawPtr(Module1.GetNodeValuePtr3(_Pnode));
	}

	internal static std.NodeAllocator* AllocatorRef(std.NodeAllocator* A) {
		return A;
	}

	internal static std.TreeCursor* InitCursorAtNode(std.TreeCursor* a, std.TreeContainer._Node* _Pnode, std.NodeList3* _Plist) {
		Module1.InitCursorAtList((std.CursorBase*)a, _Pnode, _Plist);
		return a;
	}

	internal static std.AllocPointer* GetCursorValuePtr(std.CursorBase* a) {
		return Module1.GetNodeValuePtr3(*(std.TreeContainer._Node**)a);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool CursorEquals(std.CursorBase* a, std.CursorBase* _Right) {
		// Two cursors are equal when they point at the same node. The container each one is bound
		// to is not compared.
		return *(std.TreeContainer._Node**)a == *(std.TreeContainer._Node**)_Right;
	}

	internal static std.TreeContainer._Node* GetIteratorNode(std.TreeIterator3* a) {
		return *(std.TreeContainer._Node**)a;
	}

	internal static std.TreeCursor* MakeTreeBeginCursor(std.AlarmTree* a, std.TreeCursor* b) {
		Module1.InitCursorAtNode(b, *Module1.GetTreeHeadLink(a), (std.NodeList3*)a);
		return b;
	}

	/// <summary>
	/// Descends from the root. When kmx returns true for the node's key and the searched key, the
	/// search moves right. Otherwise the node becomes the current candidate and the search moves
	/// left. The last candidate is returned, or myhead if none was recorded, as in an empty tree.
	/// </summary>
	internal static std.TreeContainer._Node* LowerBoundNode(std.AlarmTree* a, uint* _Keyval) {
		std.TreeContainer._Node* node = *Module1.GetTreeRootLink(a);
		std.TreeContainer._Node* result = a->myhead;
		while (*Module1.GetNodeIsNil(node) == 0) {
			if (kmx((std.KeyComparer*)a, Module1.GetNodeKey2(node), _Keyval)) {
				node = *Module1.GetNodeRightLink(node);
			} else {
				result = node;
				node = *Module1.GetNodeLeftLink(node);
			}
		}
		return result;
	}

	internal static void ClearTreeNodes(std.NodeList3* a) {
		Module1.FreeTreeNode((std.NodeAllocatorBase*)((byte*)a + 12), a->myhead, 1U);
	}

	/// <summary>
	/// Fixed node layout: left link at byte 0, parent at 4, right at 8, value at 12 (the uint key
	/// followed by the DRIALARM pointer at 16), color at 20 and the nil flag at 21.
	/// </summary>
	internal static sbyte* GetNodeIsNil(std.TreeContainer._Node* _Pnode) {
		return (sbyte*)((byte*)_Pnode + 21);
	}

	internal static std.TreeContainer._Node** GetNodeLeftLink(std.TreeContainer._Node* _Pnode) {
		return (std.TreeContainer._Node**)_Pnode;
	}

	internal static std.TreeContainer._Node** GetNodeParentLink(std.TreeContainer._Node* _Pnode) {
		return (std.TreeContainer._Node**)((byte*)_Pnode + 4);
	}

	internal static std.TreeContainer._Node** GetNodeRightLink(std.TreeContainer._Node* _Pnode) {
		return (std.TreeContainer._Node**)((byte*)_Pnode + 8);
	}

	internal static std.AllocPointer* GetNodeValuePtr3(std.TreeContainer._Node* _Pnode) {
		return (std.AllocPointer*)((byte*)_Pnode + 12);
	}

	[SpecialName]
	internal static std.NodeAllocator* AssignAllocator(std.NodeAllocator* a, std.NodeAllocator* b) {
		return a;
	}

	internal static void FreeTreeNode(std.NodeAllocatorBase* a, std.TreeContainer._Node* _Ptr, uint __unnamed001) {
		delete((void*)_Ptr);
	}

	internal static std.CursorBase* InitCursorAtList(std.CursorBase* a, std.TreeContainer._Node* _Pnode, std.NodeList3* _Plist) {
		Module1.InitIteratorAtNode((std.TreeIterator3*)a, _Pnode, _Plist);
		return a;
	}

	/// <summary>
	/// Lifts _Wherenode's right child into its place. The child's left subtree becomes _Wherenode's
	/// right subtree, with its parent link updated unless it is nil. The child takes over
	/// _Wherenode's parent link, or the root link if _Wherenode was the root. _Wherenode then
	/// becomes the child's left child. The order of the in-order sequence does not change.
	/// </summary>
	internal static void RotateTreeLeft(std.AlarmTree* a, std.TreeContainer._Node* _Wherenode) {
		std.TreeContainer._Node* ptr = *Module1.GetNodeRightLink(_Wherenode);
		*Module1.GetNodeRightLink(_Wherenode) = *Module1.GetNodeLeftLink(ptr);
		if (*Module1.GetNodeIsNil(*Module1.GetNodeLeftLink(ptr)) == 0) {
			*Module1.GetNodeParentLink(*Module1.GetNodeLeftLink(ptr)) = _Wherenode;
		}
		*Module1.GetNodeParentLink(ptr) = *Module1.GetNodeParentLink(_Wherenode);
		if (_Wherenode == *Module1.GetTreeRootLink(a)) {
			*Module1.GetTreeRootLink(a) = ptr;
		} else if (_Wherenode == *Module1.GetNodeLeftLink(*Module1.GetNodeParentLink(_Wherenode))) {
			*Module1.GetNodeLeftLink(*Module1.GetNodeParentLink(_Wherenode)) = ptr;
		} else {
			*Module1.GetNodeRightLink(*Module1.GetNodeParentLink(_Wherenode)) = ptr;
		}
		*Module1.GetNodeLeftLink(ptr) = _Wherenode;
		*Module1.GetNodeParentLink(_Wherenode) = ptr;
	}

	/// <summary>
	/// The mirror image of RotateTreeLeft. The left child is lifted, and its right subtree moves
	/// under _Wherenode as the new left subtree.
	/// </summary>
	internal static void RotateTreeRight(std.AlarmTree* a, std.TreeContainer._Node* _Wherenode) {
		std.TreeContainer._Node* ptr = *Module1.GetNodeLeftLink(_Wherenode);
		*Module1.GetNodeLeftLink(_Wherenode) = *Module1.GetNodeRightLink(ptr);
		if (*Module1.GetNodeIsNil(*Module1.GetNodeRightLink(ptr)) == 0) {
			*Module1.GetNodeParentLink(*Module1.GetNodeRightLink(ptr)) = _Wherenode;
		}
		*Module1.GetNodeParentLink(ptr) = *Module1.GetNodeParentLink(_Wherenode);
		if (_Wherenode == *Module1.GetTreeRootLink(a)) {
			*Module1.GetTreeRootLink(a) = ptr;
		} else if (_Wherenode == *Module1.GetNodeRightLink(*Module1.GetNodeParentLink(_Wherenode))) {
			*Module1.GetNodeRightLink(*Module1.GetNodeParentLink(_Wherenode)) = ptr;
		} else {
			*Module1.GetNodeLeftLink(*Module1.GetNodeParentLink(_Wherenode)) = ptr;
		}
		*Module1.GetNodeRightLink(ptr) = _Wherenode;
		*Module1.GetNodeParentLink(_Wherenode) = ptr;
	}

	internal static sbyte* GetNodeColor(std.TreeContainer._Node* _Pnode) {
		return (sbyte*)((byte*)_Pnode + 20);
	}

	/// <summary>
	/// Follows right links until the next link is a nil node, and returns the last non-nil node.
	/// </summary>
	internal static std.TreeContainer._Node* GetNodeMinimum(std.TreeContainer._Node* _Pnode) {
		while (*Module1.GetNodeIsNil(*Module1.GetNodeRightLink(_Pnode)) == 0) {
			_Pnode = *Module1.GetNodeRightLink(_Pnode);
		}
		return _Pnode;
	}

	/// <summary>
	/// Follows left links until the next link is a nil node, and returns the last non-nil node.
	/// </summary>
	internal static std.TreeContainer._Node* GetNodeMaximum(std.TreeContainer._Node* _Pnode) {
		while (*Module1.GetNodeIsNil(*Module1.GetNodeLeftLink(_Pnode)) == 0) {
			_Pnode = *Module1.GetNodeLeftLink(_Pnode);
		}
		return _Pnode;
	}

	internal static std.TreeContainer* InitTreeContainer(std.TreeContainer* a, std.KeyComparer* _Parg, std.NodeAllocator* _Al) {
		Module1.InitKeyCompare((std.KeyCompare*)a, *_Parg);
		Module1.InitNodeAllocator((std.NodeAllocatorBase*)((byte*)a + 12), _Al);
		Module1.AssignAllocator((std.NodeAllocator*)((byte*)a + 13), _Al);
		return a;
	}

	internal static std.TreeContainer._Node* AllocTreeNodes(std.NodeAllocatorBase* a, uint _Count) {
		return pbl(_Count, 0);
	}

	internal static std.CursorBase* ResetCursor(std.CursorBase* a) {
		Module1.IncrementIterator((std.TreeIterator3*)a);
		return a;
	}

	internal static std.TreeIterator3* InitIteratorAtNode(std.TreeIterator3* a, std.TreeContainer._Node* _Pnode, std.NodeList3* _Plist) {
		*(std.TreeContainer._Node**)a = _Pnode;
		Module1.BindIteratorContainer((std._Iterator_base0*)a, (void*)_Plist);
		return a;
	}

	internal static std.KeyCompare* InitKeyCompare(std.KeyCompare* a, std.KeyComparer _Parg) {
		return a;
	}

	/// <summary>
	/// Advances in order. A nil cursor stays where it is. If the right child exists, the cursor
	/// moves to the leftmost node of that subtree. Otherwise it climbs while it is a right child
	/// and stops at the first parent it reached from the left. After the last node this parent is
	/// myhead, the end position.
	/// </summary>
	internal static std.TreeIterator3* IncrementIterator(std.TreeIterator3* a) {
		std.TreeContainer._Node** current = (std.TreeContainer._Node**)a;
		if (*Module1.GetNodeIsNil(*current) == 0) {
			if (*Module1.GetNodeIsNil(*Module1.GetNodeRightLink(*current)) == 0) {
				*current = Module1.GetNodeMaximum(*Module1.GetNodeRightLink(*current));
			} else {
				std.TreeContainer._Node* parent;
				for (;;) {
					parent = *Module1.GetNodeParentLink(*current);
					if (*Module1.GetNodeIsNil(parent) != 0 || *current != *Module1.GetNodeRightLink(parent)) {
						break;
					}
					*current = parent;
				}
				*current = parent;
			}
		}
		return a;
	}

	internal static std.ValuePair* InitPairFromKey(std.ValuePair* a, uint* _Val1, DRIALARM** _Val2) {
		Module1.InitKeyValuePair((std.KeyValueBase*)a, krr(_Val1), Module1.GetDriAlarmPtrRef(_Val2));
		return a;
	}

	internal static std.PairIterator2* InsertPairIntoTree(std.AlarmTree* a, std.PairIterator2* b, std.ValuePair* _Val) {
		pbm(a, b, pbz((std.NodeList3*)a, Module1.GetPairRef(_Val)), false);
		return b;
	}

	internal static std.AllocPointer* GetAllocPointer(std.AllocPointer* _Val) {
		std.AllocPointer* ptr = _Val;
		return ptr;
	}

	internal static void DeallocateNode(std.NodeAllocator* _Alval, std.AllocPointer* _Pdest) {
		Module1.DeallocateRaw(_Alval, _Pdest);
	}

	internal static uint* GetNodeRawPtr(std.AllocPointer* _Val) {
		return (uint*)_Val;
	}

	internal static std.RangePair* InitRangePair(std.RangePair* a, std.TreeCursor* _Val1, std.TreeCursor* _Val2) {
		pcd((std.RangePairBase*)a, Module1.GetCursorRef(_Val1), Module1.GetCursorRef(_Val2));
		return a;
	}

	internal static std.NodeAllocatorBase* InitNodeAllocator(std.NodeAllocatorBase* a, std.NodeAllocator* b) {
		return a;
	}

	internal static void DeallocateRaw(std.NodeAllocator* a, std.AllocPointer* _Ptr) {
		Module1.NoopDestroy(_Ptr);
	}

	internal static std.PairIterator2* InitPairFromValue(std.PairIterator2* a, std.TreeCursor* _Val1, bool* _Val2) {
		pbs((std.BoolPairBase*)a, Module1.GetIteratorRef(_Val1), ksl(_Val2));
		return a;
	}

	/// <summary>
	/// Steps the cursor back one position in place and returns the same cursor.
	/// </summary>
	internal static std.TreeCursor* DecrementCursorOf(std.TreeCursor* a) {
		Module1.DecrementCursor((std.CursorBase*)a);
		return a;
	}

	internal static uint GetTreeMaxSize(std.AlarmTree* a) {
		return Module1.GetAllocMaxSize((std.NodeAllocator*)((byte*)a + 13));
	}

	internal static std.CursorBase* DecrementCursor(std.CursorBase* a) {
		Module1.DecrementIteratorNode((std.TreeIterator3*)a);
		return a;
	}

	internal static uint GetAllocMaxSize(std.NodeAllocator* a) {
		// The value is positive, so the conditional always returns 536870911. The 1U branch would
		// apply only if it were 0.
		uint num = 536870911U;
		return ((0U < num) ? num : 1U);
	}

	/// <summary>
	/// Steps back in order. From a nil cursor, such as the end position, it moves to the head's
	/// right link. If the left child exists, it moves to the rightmost node of that subtree.
	/// Otherwise it climbs while it is a left child and takes the parent, unless the climb ended on
	/// a nil node.
	/// </summary>
	internal static std.TreeIterator3* DecrementIteratorNode(std.TreeIterator3* a) {
		std.TreeContainer._Node** current = (std.TreeContainer._Node**)a;
		if (*Module1.GetNodeIsNil(*current) != 0) {
			*current = *Module1.GetNodeRightLink(*current);
		} else if (*Module1.GetNodeIsNil(*Module1.GetNodeLeftLink(*current)) == 0) {
			*current = Module1.GetNodeMinimum(*Module1.GetNodeLeftLink(*current));
		} else {
			std.TreeContainer._Node* parent;
			for (;;) {
				parent = *Module1.GetNodeParentLink(*current);
				if (*Module1.GetNodeIsNil(parent) != 0 || *current != *Module1.GetNodeLeftLink(parent)) {
					break;
				}
				*current = parent;
			}
			if (*Module1.GetNodeIsNil(*current) == 0) {
				*current = parent;
			}
		}
		return a;
	}

	internal static DRIALARM** GetDriAlarmPtrRef(DRIALARM** _Arg) {
		return _Arg;
	}

	/// <summary>
	/// A pair is 8 bytes: the uint key at offset 0 and the DRIALARM pointer at offset 4, the same
	/// layout as a node's value field.
	/// </summary>
	internal static std.KeyValueBase* InitKeyValuePair(std.KeyValueBase* a, uint* _Val1, DRIALARM** _Val2) {
		*(uint*)a = *krr(_Val1);
		*(DRIALARM**)((byte*)a + 4) = *Module1.GetDriAlarmPtrRef(_Val2);
		return a;
	}

	internal static std.ValuePair* GetPairRef(std.ValuePair* _Arg) {
		std.ValuePair* ptr = _Arg;
		return ptr;
	}

	internal static std.TreeCursor* GetCursorRef(std.TreeCursor* _Arg) {
		return _Arg;
	}

	internal static std.PairIterator2* InitPairWithBool(std.PairIterator2* a, std.TreeCursor* _Val1, bool* _Val2) {
		pck((std.BoolPairBase*)a, Module1.GetCursorRef(_Val1), kst(_Val2));
		return a;
	}

	internal static void NoopDestroy(std.AllocPointer* _Ptr) {
	}

	internal static std.TreeCursor* GetIteratorRef(std.TreeCursor* _Arg) {
		return _Arg;
	}

	internal static std.TreeContainer._Node* CreateHeadNode(std.NodeList3* a) {
		// Takes one node from pbl, points all three of its links at the current myhead, and clears
		// the color and nil bytes.
		std.TreeContainer._Node* ptr = Module1.AllocTreeNodes((std.NodeAllocatorBase*)((byte*)a + 12), 1U);
		*Module1.GetNodeLeftLink(ptr) = a->myhead;
		*Module1.GetNodeParentLink(ptr) = a->myhead;
		*Module1.GetNodeRightLink(ptr) = a->myhead;
		*Module1.GetNodeColor(ptr) = 0;
		*Module1.GetNodeIsNil(ptr) = 0;
		return ptr;
	}

	internal static std.TreeCursor* ResetTreeCursor(std.TreeCursor* a) {
		Module1.ResetCursor((std.CursorBase*)a);
		return a;
	}

	internal static void ConstructNodeAt(std.NodeAllocator* _Alval, std.AllocPointer* _Pdest, std.ValuePair* _Src) {
		pcl(_Alval, _Pdest, Module1.GetPairRef(_Src));
	}

	internal static std.AllocPointer* AssignPairFromSource(std.AllocPointer* a, std.ValuePair* _Right) {
		Module1.InitKeyPairFields((std.KeyPairBase*)a, Module1.AddressOfUint((uint*)_Right), Module1.GetDriAlarmRef((DRIALARM**)((byte*)_Right + 4)));
		return a;
	}

	internal static DRIALARM** GetDriAlarmRef(DRIALARM** _Arg) {
		return _Arg;
	}

	internal static std.KeyPairBase* InitKeyPairFields(std.KeyPairBase* a, uint* _Val1, DRIALARM** _Val2) {
		*(uint*)a = *Module1.AddressOfUint(_Val1);
		*(DRIALARM**)((byte*)a + 4) = *Module1.GetDriAlarmRef(_Val2);
		return a;
	}

	internal static std._Container_base0* NullContainerBase(std._Iterator_base0* a) {
		return null;
	}

	internal static void ThrowBadWeakPtr(std.tr1.bad_weak_ptr* a) {
		Module1.ReleaseException((std.exception*)a);
	}

	/// <summary>
	/// Zeroes the high 32 bits at offset 4 and the low 32 bits at offset 0, leaving a FILETIME that
	/// represents zero.
	/// </summary>
	internal static void FileTimeInit(_FILETIME* Time) {
		*(int*)((byte*)Time + 4) = 0;
		*(int*)Time = 0;
	}
}
