internal partial class Module1 {
    /// <summary>
    /// Does nothing unless AlmRedundServerConnect is nonzero. The data goes to hAlmServer with 256
    /// ORed into Type, so a Type of 5 is sent as 261. When bSendWinUserInfo is nonzero, the current
    /// client's user info is sent to the same server first, ahead of the data.
    /// </summary>
    internal static unsafe void RedundWrite(short Type, void* Data, int Length, byte bSendWinUserInfo) {
		short nPeerVersion = 0;
		int nPeerPCID = 0;
		if (AlmRedundServerConnect == 0) {
			return;
		}
		nPeerVersion = TranGetPeerVersion(hAlmServer);
		if (bSendWinUserInfo != 0) {
			WinSendWinUserInfo(hAlmServer, ClientGetCurr());
		}
		TranWrite(hAlmServer, (short)(Type | 256), Data, Length, null);
	}
    /// <summary>
    /// Sends a type-30 message with no payload to hAlmServer only when bAlarmMakePrimary,
    /// AlmRedundServerConnect and bAlarmStartInitiated are all nonzero. It then sleeps 30000 ms
    /// whether or not anything was sent.
    /// </summary>
    internal static unsafe void PrimaryHeartBeat(short hTask) {
		short qflag = 1;
		hTask = hTask;
		if (qflag != 0) {
			if (
				(bAlarmMakePrimary != 0) && (AlmRedundServerConnect != 0) &&
				(bAlarmStartInitiated != 0))
			{
				TranWrite(hAlmServer, 30, null, 0, null);
			}
			KerSleepEx(30000);
		}
	}
    /// <summary>
    /// Kills the task in hAlarmPrimaryHeart, but only when PrimaryTask is nonzero.
    /// </summary>
    internal static void StabPrimaryHeart() {
		if (0 != PrimaryTask) {
			KerKill(hAlarmPrimaryHeart);
		}
	}
    /// <summary>
    /// Drains the notify queue one head record at a time, but only while the alarm database is
    /// initialized. A record is handled locally when the database is open. It is dropped when
    /// hAlmServer is -1 or the record came from hAlmServer itself. It is forwarded to the peer when
    /// TranState reports 1. In any other transport state the method sleeps 5000 ms and returns with
    /// the record still queued, so the next call retries it.
    /// </summary>
    internal static unsafe void DrainNotifyQueue(short hTask) {
		void* pQueue;
		QUEPCNOTIFY* pQueNotify;
		if (0 != IsAlarmDBInitialized()) {
			// The head pointer is read from the queue table entry for hNotifyQueue; a handle of -1
			// means there is no queue and yields null.
			pQueue = ((hNotifyQueue == -1) ? 
				null 
				: *(void**)((byte*)GetQueBase() + hNotifyQueue * 107));
			pQueNotify = (QUEPCNOTIFY*)pQueue;
			if (pQueNotify != null) {
				do {
					if (IsDatabaseOpen()) {
						// Both handlers receive the same four fields, taken from fixed offsets in
						// the record.
						ProcessNotifyLocal(*(short*)((byte*)pQueNotify + 289),(void*)((byte*)pQueNotify + 12),*(short*)((byte*)pQueNotify + 291),*(int*)((byte*)pQueNotify + 285));
					} else if ((-1 == hAlmServer) || (hAlmServer == *(short*)((byte*)pQueNotify + 289))) {
					} else if (1 == TranState(hAlmServer)) {
						SendNotifyToPeer(*(short*)((byte*)pQueNotify + 289),(void*)((byte*)pQueNotify + 12),*(short*)((byte*)pQueNotify + 291),*(int*)((byte*)pQueNotify + 285));
					} else {
						KerSleepEx(5000);
						return;
					}
					// Reached for handled and dropped records alike. The record is unlinked from
					// its queue before its memory is freed.
					QueDelete(pQueNotify);
					delete(pQueNotify);
					// A nonzero _KerPause result ends the drain early, leaving later records for
					// the next call and skipping the 50 ms sleep.
					if (0 != _KerPause()) {
						return;
					}
					// The head is read again from the queue table instead of through the deleted
					// record, which can no longer be touched.
					pQueue = ((hNotifyQueue == -1) ? 
						null 
						: *(void**)((byte*)GetQueBase() + hNotifyQueue * 107));
					pQueNotify = (QUEPCNOTIFY*)pQueue;
				} while (pQueNotify != null);
			}
		}
		// Reached after the queue empties or when the database is not initialized.
		KerSleepEx(50);
	}
    internal static byte AlmIsPrimary() {
		byte qret;
		qret = bAlarmPrimary;
		return qret;
	}
    /// <summary>
    /// Copies pszAlarmServerName into pszBuffer with strcpy_s, bounded by nBufferLength, and
    /// returns 1. Returns 0 without touching the buffer when either pointer is null.
    /// </summary>
    internal static unsafe byte AlmGetServerName(sbyte* pszBuffer, uint nBufferLength) {
		byte qret;
		if ((null != pszAlarmServerName) && (null != pszBuffer)) {
			strcpy_s(pszBuffer, nBufferLength, pszAlarmServerName);
			qret = 1;
		} else {
			qret = 0;
		}
		return qret;
	}
    /// <summary>
    /// Logs a state message only when the value actually changes: resource 1848 for a nonzero
    /// value, 1849 for zero. The new value is stored in every case, so repeated calls with the same
    /// value log nothing.
    /// </summary>
    internal static void AlmSetPrimary(byte bPrimary) {
		if (bPrimary != bAlarmPrimary) {
			if (0 != bPrimary) {
				AlarmStateLogRsc(1848);
			} else {
				AlarmStateLogRsc(1849);
			}
		}
		bAlarmPrimary = bPrimary;
	}
    /// <summary>
    /// Flattens a request whose value bytes live behind pValueBuffer into one contiguous block. The
    /// fixed header is copied field by field, and the nTotalLength value bytes are appended right
    /// after it. With nTotalLength 20, the block and the length passed to TranWrite are 117 bytes.
    /// </summary>
    internal static unsafe void ForwardPropertyRequest(ALM_PROP_REQ* pAlmPropReqSrc) {
		ALM_PROP_REQ* pRequest;
		void* pStackPtr = StackGet((short)(pAlmPropReqSrc->nTotalLength + 97 /*97: sizeof(ALM_PROP_REQ)*/));
		pRequest = (ALM_PROP_REQ*)pStackPtr;
		pRequest->Type = pAlmPropReqSrc->Type;
		pRequest->nHistoryCommand = pAlmPropReqSrc->nHistoryCommand;
		pRequest->nPCHistoryCommandCount = 
			pAlmPropReqSrc->nPCHistoryCommandCount;
		strcpy(pRequest->szClusterName, 
			pAlmPropReqSrc->szClusterName);
		pRequest->TimeStamp = pAlmPropReqSrc->TimeStamp;
		pRequest->nTotalLength = 
			pAlmPropReqSrc->nTotalLength;
		// A length of zero or less copies nothing, so only the header is sent.
		if (pRequest->nTotalLength > 0) {
			MemSafeCopy(/*dest: */ (byte*)pRequest + 97, /*src: */ pAlmPropReqSrc->pValueBuffer, (uint)pRequest->nTotalLength, (uint)pRequest->nTotalLength);
		}
		TranWrite(hAlmServer, 254, pStackPtr, pRequest->nTotalLength + 97 /*97: sizeof(ALM_PROP_REQ)*/, pAlmPropReqSrc);
		// The block comes from StackGet and is handed back only after TranWrite has returned.
		StackPut(pStackPtr);
	}
    /// <summary>
    /// Kills both property tasks before their queues are emptied and closed. Each queue handle is
    /// then set to -1, which ClearStbyQueue treats as no queue. The standby map is emptied and
    /// released with flag 1, which deletes the map object, and the field is then set to null.
    /// </summary>
    internal static unsafe void CleanupPropertyQueue() {
		KerKill(hPropSetTask);
		KerKill(hPropSetStbyTask);
		ClearStbyQueue(hPropSetQueue);
		QueClose(hPropSetQueue);
		hPropSetQueue = -1;
		ClearStbyQueue(hPropSetStbyQueue);
		QueClose(hPropSetStbyQueue);
		hPropSetStbyQueue = -1;
		std.TreeHandle* tmp_;
		tmp_ = AlmIDStbyStructMap;
		if (tmp_ != null) {
			ClearTree((std.PairSource*)tmp_);
			ReleaseStbyMap(tmp_, 1);
		}
		AlmIDStbyStructMap = null;
	}
    /// <summary>
    /// Tidies the tree in a. Bit 0 of b decides whether a itself is also deleted. The pointer a is
    /// returned unchanged either way.
    /// </summary>
    internal static unsafe void* ReleaseStbyMap(std.TreeHandle* a, uint b) {
		ClearStbyMap(a);
		if ((b & 1) != 0u) {
			delete(a);
		}
		void* h = a;
		return h;
	}
    internal static unsafe void ClearStbyMap(std.TreeHandle* a) {
		TidyTree((std.PairSource*)a);
	}
    /// <summary>
    /// Null is ignored. Otherwise the item is unlinked from its queue before it is deleted.
    /// </summary>
    internal static unsafe void FreeStbyItem(ALM_PROP_SET_STBY* item) {
		if (item != null) {
			QueDelete(item);
			DeleteStbyItem(item);
		}
	}
    /// <summary>
    /// Walks the queue from its head and frees every item. The next link, kept in an item's first
    /// pointer field, is read before FreeStbyItem runs, because the item is gone afterward.
    /// </summary>
    internal static unsafe void ClearStbyQueue(short hQueue) {
		ALM_PROP_SET_STBY* pProperyCurrent = null;
		ALM_PROP_SET_STBY* pProperyNext = null;
		if (hQueue != -1) {
			pProperyCurrent = ((hQueue == -1) ? 
				null 
				: *(ALM_PROP_SET_STBY**)((byte*)GetQueBase() + hQueue * 107));
			while (pProperyCurrent != null) {
				pProperyNext = ((pProperyCurrent != null) ? 
					*(ALM_PROP_SET_STBY**)pProperyCurrent
					: null);
				FreeStbyItem(pProperyCurrent);
				pProperyCurrent = pProperyNext;
			}
		}
	}
    /// <summary>
    /// Null is ignored; otherwise progress, maximum and the finished flag all go back to zero.
    /// </summary>
    internal static unsafe void ResetProgressCounter(ALM_PROGRESS_COUNTER* pProgressCounter) {
		if (pProgressCounter != null) {
			pProgressCounter->nProgress = 0;
			pProgressCounter->nMaximum = 0;
			pProgressCounter->bFinished = 0;
		}
	}
    /// <summary>
    /// Returns 0 for null, 100 only when bFinished is set, and 0 when nMaximum is 0, which avoids a
    /// division by zero. Otherwise the ratio times 100 is rounded half away from zero and capped at
    /// 99, so an unfinished counter never shows 100. Example: 1 of 3 gives 33.33, rounded to 33;
    /// 199 of 200 gives 99.5, rounded to 100, then capped to 99.
    /// </summary>
    internal static unsafe int ComputeProgressPercent(ALM_PROGRESS_COUNTER* pProgressCounter) {
		int qpercent;
		int qRoundResult;
		int rRoundResult;
		if (pProgressCounter == null) {
			qpercent = 0;
		} else if (pProgressCounter->bFinished != 0) {
			qpercent = 100;
		} else if (pProgressCounter->nMaximum == 0) {
			qpercent = 0;
		} else {
			// The product nProgress * 100 is formed as an int before it is converted to float.
			qRoundResult = ((double)(float)(pProgressCounter->nProgress * 100) / (float)(pProgressCounter->nMaximum) < 0.0 ? 
				((int) ((double)(float)(pProgressCounter->nProgress * 100) / (float)(pProgressCounter->nMaximum) - 0.5)) 
				: ((int) ((double)(float)(pProgressCounter->nProgress * 100) / (float)(pProgressCounter->nMaximum) + 0.5)));
			rRoundResult = qRoundResult;
			qpercent = ((rRoundResult < 100) ? 
				rRoundResult 
				: 99);
		}
		return qpercent;
	}
    /// <summary>
    /// The loaded resource string goes to the error log when AlarmEnableStateLogging is nonzero,
    /// otherwise to the message display.
    /// </summary>
    internal static unsafe void AlarmStateLogRsc(uint rscId) {
		sbyte* qRscStr = strRscLoad(rscId);
		if (AlarmEnableStateLogging != 0) {
			ErrDspLog(qRscStr);
		} else {
			DspMsg(qRscStr);
		}
	}
    internal static short AlmServerGetCurrentCluster() {
		short qret;
		qret = hAlarmCluster;
		return qret;
	}
	internal static unsafe uint AlmServerGetReloadGeneration() {
		uint qret;
		qret = nReloadGeneration;
		return qret;
	}
    /// <summary>
    /// Clears bStandbyPrepared first in every case. Returns 1 when nReloadGeneration is above 0 or
    /// the RDB time in memory is later than the RDB load time. Example: generation 0, in-memory
    /// time 120 and load time 100 give 1; equal times give 0.
    /// </summary>
    internal static byte FinalizeServerReload() {
		byte qret;
		bStandbyPrepared = 0;
		int rdbTime;
		int reloadTime;
		rdbTime = AlmServerGetRDBTimeInMemory();
		reloadTime = GetRdbLoadTime();
		qret = ((nReloadGeneration > 0 || rdbTime > reloadTime) ? 
			(byte)1 
			: (byte)0);
		return qret;
	}
    /// <summary>
    /// Sets b to an iterator on whatever node the head's offset-0 slot holds. ClearSetTree points
    /// that slot back at the head, so on an empty set this equals the position AppendSetRange
    /// yields.
    /// </summary>
    internal static unsafe std.NodeList* AppendSetNodes(std.RangeSource* a, std.NodeList* b) {
		InsertListNode(b, *GetSetRootSlot(a), (std.ListHost*)a);
		std.NodeList* h = b;
		return h;
	}
	/// <summary>
	/// Sets b to an iterator on the head node itself (a+4), which is also what FindSetLowerBound
	/// returns when no key qualifies.
	/// </summary>
	internal static unsafe std.NodeList* AppendSetRange(std.RangeSource* a, std.NodeList* b) {
		InsertListNode(b, *(std.TreeMapHolder._Node**)((byte*)a + 4), (std.ListHost*)a);
		std.NodeList* h = b;
		return h;
	}
    internal static unsafe std.ListValue* GetListHead(std.NodeList* a) {
		std.ListValue* b = GetListValue(a);
		return b;
	}
    /// <summary>
    /// True when the two iterators hold different node pointers.
    /// </summary>
    internal static unsafe bool IsIteratorDifferent(std.ListIterator* a, std.ListIterator* _Right) {
		int h;
		if (!(IsSameListIterator(a, _Right))) {
			h = 1;
		} else {
			h = 0;
		}
		bool b =  ((h) != 0);;
		return b;
	}
    /// <summary>
    /// Clears the block's first word through ResetAllocator and then ResetHolder.
    /// </summary>
    internal static unsafe std.MemoryBlock* ResetMemoryBlock(std.MemoryBlock* a) {
		ResetAllocator((std.Allocator*)a);
		return a;
	}
    /// <summary>
    /// ListTree counterpart of AppendSetRange: b is set to an iterator on the head node stored at
    /// a+4.
    /// </summary>
    internal static unsafe std.HashList* InsertTreeNodes(std.PairSource* a, std.HashList* b) {
		InsertHashNode(b, *(std.ListTree._Node**)((byte*)a + 4), (std.NodeList2*)a);
		std.HashList* h = b;
		return h;
	}
    /// <summary>
    /// Frees every node below the root kept in the head's offset-4 slot. It then points the head's
    /// offset-4, offset-0 and offset-8 slots back at the head itself and zeros the count at a+8,
    /// leaving an empty but reusable tree.
    /// </summary>
    internal static unsafe void ClearTree(std.PairSource* a) {
		DestroyTreeNodes(a, *GetTreeHeadSlot(a));
		*(int*)GetTreeHeadSlot(a) = *(int*)((byte*)a + 4);
		*(int*)GetTreeLeftSlot(a) = *(int*)((byte*)a + 4);
		*(int*)GetTreeRightSlot(a) = *(int*)((byte*)a + 4);
		*(int*)((byte*)a + 8) = 0;
	}
    /// <summary>
    /// Returns the value area at offset 12 of the node that a points at, exactly as
    /// GetHashListBegin does.
    /// </summary>
    internal static unsafe std.NodeValue* GetHashListEnd(std.HashList* a) {
		std.NodeValue* b = GetHashListBegin(a);
		return b;
	}
    /// <summary>
    /// Returns true when IsHashListEqual finds the two node pointers different, and false when they
    /// match.
    /// </summary>
    internal static unsafe bool IsListCoreEqual(std.ListCore* a, std.ListCore* _Right) {
		int h;
		if (!(IsHashListEqual(a, _Right))) {
			h = 1;
		} else {
			h = 0;
		}
		bool b =  ((h) != 0);;
		return b;
	}
    internal static unsafe std.KeyedPair* InsertKeyedPair(std.KeyedMapBase* a, std.KeyedPair* b, CiString* _Keyval) {
		InsertKeyedPairCore(a, b, _Keyval);
		std.KeyedPair* h = b;
		return h;
	}
    /// <summary>
    /// Vector layout used by these helpers: the first-element pointer is at a, the last at a+4, the
    /// end of storage at a+8 and the allocator at a+12. Slots are read and written as 32-bit ints,
    /// so this layout assumes 4-byte pointers.
    /// </summary>
    internal static unsafe std.VectorIterator* GetVectorBegin(std.ElementContainer* a, std.VectorIterator* b) {
		InitVectorIterator(b, *(std.ElementPointer**)a, (std._Container_base0*)a);
		std.VectorIterator* h = b;
		return h;
	}
    /// <summary>
    /// Iterator on the last pointer at a+4, one past the final element.
    /// </summary>
    internal static unsafe std.VectorIterator* GetVectorEnd(std.ElementContainer* a, std.VectorIterator* b) {
		InitVectorIterator(b, *(std.ElementPointer**)((byte*)a + 4), (std._Container_base0*)a);
		std.VectorIterator* h = b;
		return h;
	}
    /// <summary>
    /// The count is the byte distance from first to last divided by the 28-byte element size: first
    /// 1000 and last 1084 give 3.
    /// </summary>
    internal static unsafe uint GetVectorCount(std.ElementContainer* a) {
		uint b = (uint)((*(int*)((byte*)a + 4) - *(int*)a) / 28);
		return b;
	}
    /// <summary>
    /// Zeros all three pointers first, so a stays empty when the capacity is 0 or too large.
    /// Otherwise it allocates room for _Capacity elements: first and last start at the buffer
    /// start, and end is first plus _Capacity * 28 bytes, so a capacity of 4 puts end 112 bytes
    /// past first. The result is false only for capacity 0.
    /// </summary>
    internal static unsafe bool ReserveVector(std.ElementContainer* a, uint _Capacity) {
		*(int*)a = 0;
		*(int*)((byte*)a + 4) = 0;
		*(int*)((byte*)a + 8) = 0;
		bool a0;
		if (_Capacity == 0u) {
			a0 = false;
		} else {
			// GetVectorCapacity gives the allocator's maximum element count, which is the upper
			// limit for a request.
			if (GetVectorCapacity(a) < _Capacity) {
				ReportVectorTooLong(a);
			} else {
				*(std.ElementPointer**)a = AllocateVectorBuffer((std.ElementAllocator*)((byte*)a + 12), _Capacity);
				*(int*)((byte*)a + 4) = *(int*)a;
				*(int*)((byte*)a + 8) = *(int*)a + (int)_Capacity * 28;
			}
			a0 = true;
		}
		return a0;
	}
    /// <summary>
    /// Only a nonzero first pointer owns storage. In that case the elements from first to last are
    /// destroyed and the buffer is freed with its full capacity, (end - first) / 28. The pointers
    /// are zeroed afterward in every case, so a second call does nothing.
    /// </summary>
    internal static unsafe void ReleaseVector(std.ElementContainer* a) {
		if (*(int*)a != 0) {
			ReleaseContainerBase((std._Container_base0*)a);
			DestroyVectorRange(a, *(std.ElementPointer**)a, *(std.ElementPointer**)((byte*)a + 4));
			FreeVectorBuffer((std.ElementAllocator*)((byte*)a + 12), *(std.ElementPointer**)a, (uint)(*(int*)((byte*)a + 8) - *(int*)a) / 28);
		}
		*(int*)a = 0;
		*(int*)((byte*)a + 4) = 0;
		*(int*)((byte*)a + 8) = 0;
	}
    /// <summary>
    /// Copies the allocator into a+12, then zeros the three pointers, giving an empty vector with
    /// no buffer.
    /// </summary>
    internal static unsafe std.VectorHolder* InitVectorHolder(std.VectorHolder* a, std.ElementAllocator* _Al) {
		CopyElementAllocator(((std.ElementAllocator*)((byte*)a + 12)), _Al);
		*(int*)a = 0;
		*(int*)((byte*)a + 4) = 0;
		*(int*)((byte*)a + 8) = 0;
		return a;
	}
    internal static unsafe void DisposeVectorHolder(std.VectorHolder* a) {
	}
    internal static unsafe std.UintMap* InsertUintMapEntry(std.UintKeyedSet* a, std.UintMap* b, uint* _Keyval) {
		InsertUintMapEntryCore(a, b, _Keyval);
		std.UintMap* h = b;
		return h;
	}
    internal static unsafe std.RuntimeMap* InsertRuntimeEntry(std.RuntimeSet* a, std.RuntimeMap* b, ALMRUNTIME** _Keyval) {
		InsertRuntimeEntryCore(a, b, _Keyval);
		std.RuntimeMap* h = b;
		return h;
	}
    internal static unsafe std.Allocator* ResetAllocator(std.Allocator* a) {
		ResetHolder((std.Holder*)a);
		return a;
	}
    /// <summary>
    /// Sets b to an iterator on the first node whose key is not less than _Keyval, or on the head
    /// node when there is none.
    /// </summary>
    internal static unsafe std.NodeList* AppendSetByKey(std.RangeSource* a, std.NodeList* b, CiString* _Keyval) {
		InsertListNode(b, FindSetLowerBound(a, _Keyval), (std.ListHost*)a);
		std.NodeList* h = b;
		return h;
	}
    internal static unsafe std.SetResult* FindSetByKey(std.RangeSource* a, std.SetResult* b, CiString* _Keyval) {
		FindSetByKeyCore(a, b, _Keyval);
		std.SetResult* h = b;
		return h;
	}
    /// <summary>
    /// Returns the address of the head node's offset-0 slot.
    /// </summary>
    internal static unsafe std.TreeMapHolder._Node** GetSetRootSlot(std.RangeSource* a) {
		std.TreeMapHolder._Node** b = GetNodeParentSlot(*(std.TreeMapHolder._Node**)((byte*)a + 4));
		return b;
	}
	/// <summary>
	/// Rotation on the TreeMapHolder layout. There, offsets 0, 4 and 8 hold the smaller-key link,
	/// the parent link and the larger-key link, as FindSetLowerBound and IncrementTreeIterator use
	/// them. The offset-8 child _Pnode takes _Wherenode's place: _Pnode's offset-0 subtree becomes
	/// _Wherenode's offset-8 subtree, and _Wherenode becomes _Pnode's offset-0 child.
	/// </summary>
	internal static unsafe void RotateTreeLeft(std.RangeSource* a, std.TreeMapHolder._Node* _Wherenode) {
		std.TreeMapHolder._Node* _Pnode;
		_Pnode = *GetNodeLeftSlot2(_Wherenode);
		*(int*)GetNodeLeftSlot2(_Wherenode) = *(int*)GetNodeParentSlot(_Pnode);
		// A nil child has no parent link to update.
		if (*GetNodeIsNilPtr(*GetNodeParentSlot(_Pnode)) == 0) {
			*GetNodeRightSlot2(*GetNodeParentSlot(_Pnode)) = _Wherenode;
		}
		*(int*)GetNodeRightSlot2(_Pnode) = *(int*)GetNodeRightSlot2(_Wherenode);
		// When _Wherenode is the root, the head's root slot must be pointed at _Pnode instead of a
		// parent's child slot.
		if (_Wherenode != (std.TreeMapHolder._Node*)(uint)(*(int*)GetSetHeadSlot(a))) {
			if (_Wherenode == *GetNodeParentSlot(*GetNodeRightSlot2(_Wherenode))) {
				*GetNodeParentSlot(*GetNodeRightSlot2(_Wherenode)) = _Pnode;
			} else {
				*GetNodeLeftSlot2(*GetNodeRightSlot2(_Wherenode)) = _Pnode;
			}
		} else {
			*GetSetHeadSlot(a) = _Pnode;
		}
		*GetNodeParentSlot(_Pnode) = _Wherenode;
		*GetNodeRightSlot2(_Wherenode) = _Pnode;
	}
    /// <summary>
    /// Returns the address of the head node's offset-8 slot.
    /// </summary>
    internal static unsafe std.TreeMapHolder._Node** GetSetLeftSlot(std.RangeSource* a) {
		std.TreeMapHolder._Node** b = GetNodeLeftSlot2(*(std.TreeMapHolder._Node**)((byte*)a + 4));
		return b;
	}
    /// <summary>
    /// Returns the head's offset-4 slot, which holds the root; FindSetLowerBound starts its walk
    /// there.
    /// </summary>
    internal static unsafe std.TreeMapHolder._Node** GetSetHeadSlot(std.RangeSource* a) {
		std.TreeMapHolder._Node** b = GetNodeRightSlot2(*(std.TreeMapHolder._Node**)((byte*)a + 4));
		return b;
	}
    /// <summary>
    /// Mirror of RotateTreeLeft. The offset-0 child _Pnode is lifted, its offset-8 subtree moves to
    /// _Wherenode's offset-0 side, and _Wherenode becomes _Pnode's offset-8 child.
    /// </summary>
    internal static unsafe void RotateTreeRight(std.RangeSource* a, std.TreeMapHolder._Node* _Wherenode) {
		std.TreeMapHolder._Node* _Pnode;
		_Pnode = *GetNodeParentSlot(_Wherenode);
		*(int*)GetNodeParentSlot(_Wherenode) = *(int*)GetNodeLeftSlot2(_Pnode);
		if (*GetNodeIsNilPtr(*GetNodeLeftSlot2(_Pnode)) == 0) {
			*GetNodeRightSlot2(*GetNodeLeftSlot2(_Pnode)) = _Wherenode;
		}
		*(int*)GetNodeRightSlot2(_Pnode) = *(int*)GetNodeRightSlot2(_Wherenode);
		if (_Wherenode != (std.TreeMapHolder._Node*)(uint)(*(int*)GetSetHeadSlot(a))) {
			if (_Wherenode == *GetNodeLeftSlot2(*GetNodeRightSlot2(_Wherenode))) {
				*GetNodeLeftSlot2(*GetNodeRightSlot2(_Wherenode)) = _Pnode;
			} else {
				*GetNodeParentSlot(*GetNodeRightSlot2(_Wherenode)) = _Pnode;
			}
		} else {
			*GetSetHeadSlot(a) = _Pnode;
		}
		*GetNodeLeftSlot2(_Pnode) = _Wherenode;
		*GetNodeRightSlot2(_Wherenode) = _Pnode;
	}
    /// <summary>
    /// Frees the head node stored at a+4.
    /// </summary>
    internal static unsafe void ReleaseListHost(std.ListHost* a) {
		FreeTreeNode((std.TreeNodeHost*)((byte*)a + 12), *(std.TreeMapHolder._Node**)((byte*)a + 4), 1u);
	}
    /// <summary>
    /// TreeMapHolder node layout: links at offsets 0, 4 and 8, the value from offset 12, a color
    /// byte at 28 and a nil flag at 29. A nonzero nil flag marks the node where every walk stops.
    /// </summary>
    internal static unsafe sbyte* GetNodeColorPtr(std.TreeMapHolder._Node* _Pnode) {
		sbyte* a = (sbyte*)((byte*)_Pnode + 28);
		return a;
	}
    internal static unsafe sbyte* GetNodeIsNilPtr(std.TreeMapHolder._Node* _Pnode) {
		sbyte* a = (sbyte*)((byte*)_Pnode + 29);
		return a;
	}
    internal static unsafe CiString* GetNodeKey(std.TreeMapHolder._Node* _Pnode) {
		CiString* a = CastToCiString(GetNodeValuePtr2(_Pnode));
		return a;
	}
    internal static unsafe std.TreeMapHolder._Node** GetNodeParentSlot(std.TreeMapHolder._Node* _Pnode) {
		std.TreeMapHolder._Node** a;
		a = (std.TreeMapHolder._Node**)_Pnode;
		return a;
	}
    internal static unsafe std.TreeMapHolder._Node** GetNodeRightSlot2(std.TreeMapHolder._Node* _Pnode) {
		std.TreeMapHolder._Node** a;
		a = (std.TreeMapHolder._Node**)((byte*)_Pnode + 4);
		return a;
	}
    internal static unsafe std.TreeMapHolder._Node** GetNodeLeftSlot2(std.TreeMapHolder._Node* _Pnode) {
		std.TreeMapHolder._Node** a;
		a = (std.TreeMapHolder._Node**)((byte*)_Pnode + 8);
		return a;
	}
    internal static unsafe std.ListValue* GetNodeValuePtr2(std.TreeMapHolder._Node* _Pnode) {
		std.ListValue* a;
		a = (std.ListValue*)((byte*)_Pnode + 12);
		return a;
	}
    /// <summary>
    /// Follows offset-8 links, toward larger keys, until the next node is nil, and returns the last
    /// real node, which holds the subtree's largest key. _Pnode must itself be non-nil.
    /// </summary>
    internal static unsafe std.TreeMapHolder._Node* FindTreeMinNode(std.TreeMapHolder._Node* _Pnode) {
		while (*GetNodeIsNilPtr(*GetNodeLeftSlot2(_Pnode)) == 0) {
			_Pnode = *GetNodeLeftSlot2(_Pnode);
		}
		std.TreeMapHolder._Node* b = _Pnode;
		return b;
	}
    /// <summary>
    /// Follows offset-0 links to the subtree's smallest key. IncrementTreeIterator uses it to find
    /// the successor inside an offset-8 subtree.
    /// </summary>
    internal static unsafe std.TreeMapHolder._Node* FindTreeMaxNode(std.TreeMapHolder._Node* _Pnode) {
		while (*GetNodeIsNilPtr(*GetNodeParentSlot(_Pnode)) == 0) {
			_Pnode = *GetNodeParentSlot(_Pnode);
		}
		std.TreeMapHolder._Node* b = _Pnode;
		return b;
	}
    internal static unsafe std.AllocatorRef* AsAllocatorRef(std.AllocatorRef* a) {
		return a;
	}
    /// <summary>
    /// Ignores a; true when _Left orders before _Right according to IsStringLess.
    /// </summary>
    internal static unsafe bool CompareStringKeys(std.PairArgument* a, CiString* _Left, CiString* _Right) {
		bool b = IsStringLess(_Left, _Right);
		return b;
	}
	/// <summary>
	/// The host and count arguments are ignored; the single node is deleted.
	/// </summary>
	internal static unsafe void FreeTreeNode(std.TreeNodeHost* a, std.TreeMapHolder._Node* _Ptr, uint __unnamed001) {
		delete(_Ptr);
	}
    internal static unsafe std.NodeList* InsertListNode(std.NodeList* a, std.TreeMapHolder._Node* _Pnode, std.ListHost* _Plist) {
		InitListIterator((std.ListIterator*)a, _Pnode, _Plist);
		return a;
	}
    internal static unsafe std.ListValue* GetListValue(std.NodeList* a) {
		std.ListValue* b = GetIteratorValue((std.ListIterator*)a);
		return b;
	}
    internal static unsafe std.NodeList* ResetListIterator(std.NodeList* a) {
		AdvanceListIterator((std.ListIterator*)a);
		std.NodeList* b = a;
		return b;
	}
    internal static unsafe std.ListIterator* AdvanceListIterator(std.ListIterator* a) {
		IncrementTreeIterator((std.TreeIterator2*)a);
		std.ListIterator* b = a;
		return b;
	}
	/// <summary>
	/// Two iterators match when their first word, the node pointer, is equal; the container binding
	/// is not compared.
	/// </summary>
	internal static unsafe bool IsSameListIterator(std.ListIterator* a, std.ListIterator* _Right) {
		int h;
		if (*(int*)a == *(int*)_Right) {
			h = 1;
		} else {
			h = 0;
		}
		bool b =  ((h) != 0);;
		return b;
	}
    internal static unsafe std.TreeMapHolder._Node* GetIteratorNode(std.TreeIterator2* a) {
		std.TreeMapHolder._Node* b = *(std.TreeMapHolder._Node**)a;
		return b;
	}
    internal static unsafe std.HashList* InsertTreeByKey(std.PairSource* a, std.HashList* b, uint* _Keyval) {
		InsertHashNode(b, FindTreeLowerBound(a, _Keyval), (std.NodeList2*)a);
		std.HashList* h = b;
		return h;
	}
    internal static unsafe std.TreeResult* FindTreeByKey(std.PairSource* a, std.TreeResult* b, uint* _Keyval) {
		FindTreeByKeyCore(a, b, _Keyval);
		std.TreeResult* h = b;
		return h;
	}
	/// <summary>
	/// Frees every node under _Rootnode. The offset-8 subtree is handled by recursion while the
	/// loop moves down the offset-0 link, so recursion depth is bounded by the tree height. The
	/// next link is read before each node's value is destroyed through a+13 and the node freed,
	/// since the node is gone afterward.
	/// </summary>
	internal static unsafe void DestroyTreeNodes(std.PairSource* a, std.ListTree._Node* _Rootnode) {
		std.ListTree._Node* _Lchild;
		_Lchild = _Rootnode;
		while (*GetTreeIsNilPtr(_Lchild) == 0) {
			DestroyTreeNodes(a, *GetListNodeRightSlot(_Lchild));
			_Lchild = *GetListNodeLeftSlot(_Lchild);
			DestroyTreeValue((std.ListCoreAlt*)((byte*)a + 13), ToTreeValue(GetListNodeValuePtr(_Rootnode)));
			FreeTreeNodeBlock((std.TreeNodeAllocator2*)((byte*)a + 12), _Rootnode, 1u);
			_Rootnode = _Lchild;
		}
	}
    /// <summary>
    /// Returns the head's offset-0 slot; ClearTree points it back at the head.
    /// </summary>
    internal static unsafe std.ListTree._Node** GetTreeLeftSlot(std.PairSource* a) {
		std.ListTree._Node** b = GetListNodeLeftSlot(*(std.ListTree._Node**)((byte*)a + 4));
		return b;
	}
	internal static unsafe std.ListTree._Node** GetTreeRightSlot(std.PairSource* a) {
		std.ListTree._Node** b = GetListNodeRightSlot(*(std.ListTree._Node**)((byte*)a + 4));
		return b;
	}
    /// <summary>
    /// Returns the head's offset-4 slot, which holds the root where FindTreeLowerBound and
    /// DestroyTreeNodes start.
    /// </summary>
    internal static unsafe std.ListTree._Node** GetTreeHeadSlot(std.PairSource* a) {
		std.ListTree._Node** b = GetListNodeParentSlot(*(std.ListTree._Node**)((byte*)a + 4));
		return b;
	}
	internal static unsafe void ReleaseTreeHost(std.NodeList2* a) {
		FreeTreeNodeBlock((std.TreeNodeAllocator2*)((byte*)a + 12), *(std.ListTree._Node**)((byte*)a + 4), 1u);
	}
    internal static unsafe uint* GetTreeNodeKey(std.ListTree._Node* _Pnode) {
		uint* a = CastToUintPtr(GetListNodeValuePtr(_Pnode));
		return a;
	}
    internal static unsafe std.ListCoreAlt* ReturnListCore(std.ListCoreAlt* a) {
	    return a;
    }
    internal static unsafe std.HashList* InsertHashNode(std.HashList* a, std.ListTree._Node* _Pnode, std.NodeList2* _Plist) {
		InsertListCoreNode((std.ListCore*)a, _Pnode, _Plist);
		return a;
	}
    internal static unsafe std.NodeValue* GetHashListBegin(std.HashList* a) {
		std.NodeValue* b = GetListCoreBegin((std.ListCore*)a);
		return b;
	}
    internal static unsafe bool IsHashListEqual(std.ListCore* a, std.ListCore* _Right) {
		int h;
		if (*(int*)a == *(int*)_Right) {
			h = 1;
		} else {
			h = 0;
		}
		bool b =  ((h) != 0);;
		return b;
	}
    internal static unsafe std.ListTree._Node* GetListNodeHead(std.ListNodeHead* a) {
		std.ListTree._Node* b = *(std.ListTree._Node**)a;
		return b;
	}
    internal static unsafe uint GetVectorCapacity(std.ElementContainer* a) {
		uint b = GetMaxElementCount((std.ElementAllocator*)((byte*)a + 12));
		return b;
	}
    internal static unsafe void DestroyVectorRange(std.ElementContainer* a, std.ElementPointer* _First, std.ElementPointer* _Last) {
		DestroyRange(_First, _Last, ((std.ElementAllocator*)((byte*)a + 12)));
	}
	internal static unsafe void FreeVectorBuffer(std.ElementAllocator* a, std.ElementPointer* _Ptr, uint __unnamed001) {
		delete(_Ptr);
	}
    internal static unsafe std.ElementPointer* AllocateVectorBuffer(std.ElementAllocator* a, uint _Count) {
		std.ElementPointer* b = AllocateElements(_Count, null);
		return b;
	}
    internal static unsafe std.Holder* ResetHolder(std.Holder* a) {
		*(int*)a = 0;
		return a;
	}
	/// <summary>
	/// Set counterpart of ClearTree. It frees from the root in the head's offset-4 slot, points the
	/// head's three links back at the head and zeros the count at a+8.
	/// </summary>
	internal static unsafe void ClearSetTree(std.RangeSource* a) {
		DestroySetNodes(a, *GetSetHeadSlot(a));
		*(int*)GetSetHeadSlot(a) = *(int*)((byte*)a + 4);
		*(int*)GetSetRootSlot(a) = *(int*)((byte*)a + 4);
		*(int*)GetSetLeftSlot(a) = *(int*)((byte*)a + 4);
		*(int*)((byte*)a + 8) = 0;
	}
    /// <summary>
    /// Lower-bound walk from the root. When a node's key is less than _Keyval, the walk goes to the
    /// node's offset-8 side; otherwise it remembers the node and goes to offset 0. The last node
    /// remembered is the first whose key is not less than _Keyval, and the head at a+4 is returned
    /// if none is. Example: with keys B, D and F, a _Keyval of C gives D and a _Keyval of G gives
    /// the head.
    /// </summary>
    internal static unsafe std.TreeMapHolder._Node* FindSetLowerBound(std.RangeSource* a, CiString* _Keyval) {
		std.TreeMapHolder._Node* b = *GetSetHeadSlot(a);
		std.TreeMapHolder._Node* h = *(std.TreeMapHolder._Node**)((byte*)a + 4);
		while (*GetNodeIsNilPtr(b) == 0) {
			if (CompareStringKeys((std.PairArgument*)a, GetNodeKey(b), _Keyval)) {
				b = *GetNodeLeftSlot2(b);
			} else {
				h = b;
				b = *GetNodeParentSlot(b);
			}
		}
		std.TreeMapHolder._Node* n = h;
		return n;
	}
    internal static unsafe std.AllocatorRef* AssignAllocatorRef(std.AllocatorRef* a, std.AllocatorRef* b) {
		return a;
	}
    internal static unsafe std.ListIterator* InitListIterator(std.ListIterator* a, std.TreeMapHolder._Node* _Pnode, std.ListHost* _Plist) {
		InitTreeIterator((std.TreeIterator2*)a, _Pnode, _Plist);
		return a;
	}
    internal static unsafe std.ListValue* GetIteratorValue(std.ListIterator* a) {
		std.ListValue* b = GetNodeValuePtr2(*(std.TreeMapHolder._Node**)a);
		return b;
	}
	/// <summary>
	/// In-order successor on the TreeMapHolder layout. A nil current node stays where it is. If the
	/// offset-8 child is real, the successor is the smallest node of that subtree. Otherwise the
	/// walk climbs offset-4 parent links while the current node is its parent's offset-8 child,
	/// stopping at a nil node or at the first parent reached from its offset-0 side.
	/// </summary>
	internal static unsafe std.TreeIterator2* IncrementTreeIterator(std.TreeIterator2* a) {
		std.TreeMapHolder._Node* b;
		if (*GetNodeIsNilPtr(*(std.TreeMapHolder._Node**)a) != 0) {
		} else if (*GetNodeIsNilPtr(*GetNodeLeftSlot2(*(std.TreeMapHolder._Node**)a)) == 0) {
			*(std.TreeMapHolder._Node**)a = FindTreeMaxNode(*GetNodeLeftSlot2(*(std.TreeMapHolder._Node**)a));
		} else {
			while (true) {
				b = *GetNodeRightSlot2(*(std.TreeMapHolder._Node**)a);
				if (*GetNodeIsNilPtr(b) != 0 || *(std.TreeMapHolder._Node**)a != *GetNodeLeftSlot2(b)) {
					break;
				}
				*(std.TreeMapHolder._Node**)a = b;
			}
			*(std.TreeMapHolder._Node**)a = b;
		}
		std.TreeIterator2* h = a;
		return h;
	}
    internal static unsafe std.HashList* InsertTreeHead(std.PairSource* a, std.HashList* b) {
		InsertHashNode(b, *GetTreeLeftSlot(a), (std.NodeList2*)a);
		std.HashList* h = b;
		return h;
	}
    /// <summary>
    /// The same lower-bound walk on the ListTree layout with uint keys. It goes to offset 8 when
    /// CompareUintKeys says the node's key is smaller, otherwise it remembers the node and goes to
    /// offset 0; the head at a+4 comes back when no key qualifies.
    /// </summary>
    internal static unsafe std.ListTree._Node* FindTreeLowerBound(std.PairSource* a, uint* _Keyval) {
		std.ListTree._Node* b = *GetTreeHeadSlot(a);
		std.ListTree._Node* h = *(std.ListTree._Node**)((byte*)a + 4);
		while (*GetTreeIsNilPtr(b) == 0) {
			if (CompareUintKeys((std.KeyComparer*)a, GetTreeNodeKey(b), _Keyval)) {
				b = *GetListNodeRightSlot(b);
			} else {
				h = b;
				b = *GetListNodeLeftSlot(b);
			}
		}
		std.ListTree._Node* n = h;
		return n;
	}
    /// <summary>
    /// ListTree node layout: links at offsets 0, 4 (parent) and 8, the value from offset 12, a
    /// color byte at 20 and a nil flag at 21.
    /// </summary>
    internal static unsafe sbyte* GetTreeIsNilPtr(std.ListTree._Node* _Pnode) {
		sbyte* a = (sbyte*)((byte*)_Pnode + 21);
		return a;
	}
    internal static unsafe std.ListTree._Node** GetListNodeLeftSlot(std.ListTree._Node* _Pnode) {
		std.ListTree._Node** a;
		a = (std.ListTree._Node**)_Pnode;
		return a;
	}
    internal static unsafe std.ListTree._Node** GetListNodeParentSlot(std.ListTree._Node* _Pnode) {
		std.ListTree._Node** a;
		a = (std.ListTree._Node**)((byte*)_Pnode + 4);
		return a;
	}
    internal static unsafe std.ListTree._Node** GetListNodeRightSlot(std.ListTree._Node* _Pnode) {
		std.ListTree._Node** a;
		a = (std.ListTree._Node**)((byte*)_Pnode + 8);
		return a;
	}
    internal static unsafe std.NodeValue* GetListNodeValuePtr(std.ListTree._Node* _Pnode) {
		std.NodeValue* a;
		a = (std.NodeValue*)((byte*)_Pnode + 12);
		return a;
	}
    internal static unsafe std.ListCoreAlt* AssignListCore(std.ListCoreAlt* a, std.ListCoreAlt* b) {
		return a;
	}
    internal static unsafe std.ListCore* DisposeListCore(std.ListCore* a) {
		AdvanceIteratorToNext((std.ListNodeHead*)a);
		std.ListCore* b = a;
		return b;
	}
	internal static unsafe void FreeTreeNodeBlock(std.TreeNodeAllocator2* a, std.ListTree._Node* _Ptr, uint __unnamed001) {
		delete(_Ptr);
	}
    internal static unsafe std.ListCore* InsertListCoreNode(std.ListCore* a, std.ListTree._Node* _Pnode, std.NodeList2* _Plist) {
		InitIteratorAtNode(((std.ListNodeHead*)a), _Pnode, _Plist);
		return a;
	}
    internal static unsafe std.NodeValue* GetListCoreBegin(std.ListCore* a) {
		std.NodeValue* b = GetListNodeValuePtr(*(std.ListTree._Node**)a);
		return b;
	}
    internal static unsafe std.VectorIterator* InitVectorIterator(std.VectorIterator* a, std.ElementPointer* _Parg, std._Container_base0* _Pvector) {
		*(std.ElementPointer**)a = _Parg;
		BindIteratorContainer((std._Iterator_base0*)a, _Pvector);
		return a;
	}
    internal static unsafe CiString* GetNodeStringKey(std.HashKeyNode._Node* _Pnode) {
		CiString* a = CastToHashKey(GetNodeValuePtr(_Pnode));
		return a;
	}
    internal static unsafe uint* GetSetNodeKey(std.SetKeyNode._Node* _Pnode) {
		uint* a = CastToSetKey(GetSetNodeValuePtr(_Pnode));
		return a;
	}
    internal static unsafe ALMRUNTIME** GetRuntimeNodeValue(std.RuntimeNode._Node* _Pnode) {
		ALMRUNTIME** a = CastToRuntimeValue(GetRuntimeNodeValuePtr(_Pnode));
		return a;
	}
	/// <summary>
	/// TreeMapHolder counterpart of DestroyTreeNodes, with the same recursion on the offset-8 side
	/// and the loop down offset 0. Each value is destroyed through a+13 before its node is freed.
	/// </summary>
	internal static unsafe void DestroySetNodes(std.RangeSource* a, std.TreeMapHolder._Node* _Rootnode) {
		std.TreeMapHolder._Node* _Lchild;
		_Lchild = _Rootnode;
		while (*GetNodeIsNilPtr(_Lchild) == 0) {
			DestroySetNodes(a, *GetNodeLeftSlot2(_Lchild));
			_Lchild = *GetNodeParentSlot(_Lchild);
			DestroySetValue((std.AllocatorRef*)((byte*)a + 13), GetPendingValue(GetNodeValuePtr2(_Rootnode)));
			FreeTreeNode((std.TreeNodeHost*)((byte*)a + 12), _Rootnode, 1u);
			_Rootnode = _Lchild;
		}
	}
    /// <summary>
    /// Map layout: the comparator is at a, the node host at a+12 and the allocator reference at
    /// a+13. AssignAllocatorRef only returns its first argument, so nothing is written at a+13.
    /// </summary>
    internal static unsafe std.TreeMapHolder* InitTreeMap(std.TreeMapHolder* a, std.PairArgument* _Parg, std.AllocatorRef* _Al) {
		InitPairIterator((std.PairIterator*)a, *_Parg);
		InitTreeNodeHost((std.TreeNodeHost*)((byte*)a + 12), _Al);
		AssignAllocatorRef((std.AllocatorRef*)((byte*)a + 13), _Al);
		return a;
	}
    internal static unsafe std.TreeMapHolder._Node* AllocateTreeNodes(std.TreeNodeHost* a, uint _Count) {
		std.TreeMapHolder._Node* b = AllocateTreeNodeArray(_Count, null);
		return b;
	}
    internal static unsafe std.TreeIterator2* InitTreeIterator(std.TreeIterator2* a, std.TreeMapHolder._Node* _Pnode, std.ListHost* _Plist) {
		*(std.TreeMapHolder._Node**)a = _Pnode;
		BindIteratorContainer((std._Iterator_base0*)a, _Plist);
		return a;
	}
	/// <summary>
	/// ListTree rotation that lifts the offset-8 child. The child's offset-0 subtree moves to
	/// _Wherenode's offset-8 side, the parent slot or the head's root slot is pointed at the child,
	/// and _Wherenode becomes the child's offset-0 child.
	/// </summary>
	internal static unsafe void RotateListNodeRight(std.PairSource* a, std.ListTree._Node* _Wherenode) {
		std.ListTree._Node* _Pnode;
		_Pnode = *GetListNodeRightSlot(_Wherenode);
		*(int*)GetListNodeRightSlot(_Wherenode) = *(int*)GetListNodeLeftSlot(_Pnode);
		if (*GetTreeIsNilPtr(*GetListNodeLeftSlot(_Pnode)) == 0) {
			*GetListNodeParentSlot(*GetListNodeLeftSlot(_Pnode)) = _Wherenode;
		}
		*(int*)GetListNodeParentSlot(_Pnode) = *(int*)GetListNodeParentSlot(_Wherenode);
		if (_Wherenode != (std.ListTree._Node*)(uint)(*(int*)GetTreeHeadSlot(a))) {
			if (_Wherenode == *GetListNodeLeftSlot(*GetListNodeParentSlot(_Wherenode))) {
				*GetListNodeLeftSlot(*GetListNodeParentSlot(_Wherenode)) = _Pnode;
			} else {
				*GetListNodeRightSlot(*GetListNodeParentSlot(_Wherenode)) = _Pnode;
			}
		} else {
			*GetTreeHeadSlot(a) = _Pnode;
		}
		*GetListNodeLeftSlot(_Pnode) = _Wherenode;
		*GetListNodeParentSlot(_Wherenode) = _Pnode;
	}
	/// <summary>
	/// Mirror of RotateListNodeRight: the offset-0 child is lifted, its offset-8 subtree moves to
	/// _Wherenode's offset-0 side, and _Wherenode becomes its offset-8 child.
	/// </summary>
	internal static unsafe void RotateListNodeLeft(std.PairSource* a, std.ListTree._Node* _Wherenode) {
		std.ListTree._Node* _Pnode;
		_Pnode = *GetListNodeLeftSlot(_Wherenode);
		*(int*)GetListNodeLeftSlot(_Wherenode) = *(int*)GetListNodeRightSlot(_Pnode);
		if (*GetTreeIsNilPtr(*GetListNodeRightSlot(_Pnode)) == 0) {
			*GetListNodeParentSlot(*GetListNodeRightSlot(_Pnode)) = _Wherenode;
		}
		*(int*)GetListNodeParentSlot(_Pnode) = *(int*)GetListNodeParentSlot(_Wherenode);
		if (_Wherenode != (std.ListTree._Node*)(uint)(*(int*)GetTreeHeadSlot(a))) {
			if (_Wherenode == *GetListNodeRightSlot(*GetListNodeParentSlot(_Wherenode))) {
				*GetListNodeRightSlot(*GetListNodeParentSlot(_Wherenode)) = _Pnode;
			} else {
				*GetListNodeLeftSlot(*GetListNodeParentSlot(_Wherenode)) = _Pnode;
			}
		} else {
			*GetTreeHeadSlot(a) = _Pnode;
		}
		*GetListNodeRightSlot(_Pnode) = _Wherenode;
		*GetListNodeParentSlot(_Wherenode) = _Pnode;
	}
    internal static unsafe sbyte* GetListNodeColorPtr(std.ListTree._Node* _Pnode) {
		sbyte* a = (sbyte*)((byte*)_Pnode + 20);
		return a;
	}
    /// <summary>
    /// Follows offset-8 links until the next node is nil. Since FindTreeLowerBound sends larger
    /// keys to offset 8, this yields the subtree's largest key.
    /// </summary>
    internal static unsafe std.ListTree._Node* FindListMinNode(std.ListTree._Node* _Pnode) {
		while (*GetTreeIsNilPtr(*GetListNodeRightSlot(_Pnode)) == 0) {
			_Pnode = *GetListNodeRightSlot(_Pnode);
		}
		std.ListTree._Node* b = _Pnode;
		return b;
	}
    /// <summary>
    /// Follows offset-0 links until the next node is nil, yielding the subtree's smallest key.
    /// </summary>
    internal static unsafe std.ListTree._Node* FindListMaxNode(std.ListTree._Node* _Pnode) {
		while (*GetTreeIsNilPtr(*GetListNodeLeftSlot(_Pnode)) == 0) {
			_Pnode = *GetListNodeLeftSlot(_Pnode);
		}
		std.ListTree._Node* b = _Pnode;
		return b;
	}
    /// <summary>
    /// Same layout as InitTreeMap: the comparator is at a and the node allocator at a+12, while
    /// AssignListCore leaves a+13 unwritten.
    /// </summary>
    internal static unsafe std.ListTree* InitListContainer(std.ListTree* a, std.KeyComparer* _Parg, std.ListCoreAlt* _Al) {
		InitRangeIterator((std.RangeIterator*)a, *_Parg);
		InitListNodeAllocator((std.TreeNodeAllocator2*)((byte*)a + 12), _Al);
		AssignListCore((std.ListCoreAlt*)((byte*)a + 13), _Al);
		return a;
	}
    internal static unsafe std.ListTree._Node* AllocateListNodes(std.TreeNodeAllocator2* a, uint _Count) {
		std.ListTree._Node* b = AllocateListNodeArray(_Count, null);
		return b;
	}
}
