/*
 * Renders individual alarm fields as text into caller-supplied byte buffers, and supplies the
 * native cache and container helpers used around them. Formatters take either a raw ALMRUNTIME
 * pointer, reading fixed offsets of its record, or a managed AlarmData object. AlarmData strings
 * go through FormatManagedString and its times through UsrTimeToStr, and each formatter returns a
 * length as a short. The lower half wraps a per-cluster cache entry found in AlarmCacheTable
 * through SymSearch, which holds area bytes, priorities and flag bytes at fixed offsets. It also
 * has thin tree, map and chain helpers that walk nodes through fixed link offsets and a head node
 * stored at offset 4 of each container.
 */
using System;
using System.Runtime.InteropServices;
using JaldeMex.Alarm.Client.Adaptor;

internal partial class Module1
{
	/// <summary>
	/// The buffer is emptied before the check, so an alarm whose hCluster is -1 yields an empty
	/// string and a length of 0. Otherwise the length is whatever FmtStrToStr reports for the
	/// cluster name.
	/// </summary>
	internal static unsafe short GetClusterNameText([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		short num = 0;
		*ptr2 = 0;
		if (ptr->hCluster != -1)
		{
			num = FmtStrToStr(ClusterGetName(ptr->hCluster), ptr2, width);
		}
		return num;
	}

	/// <summary>
	/// Each GetRuntimeLabel method copies the text found at one fixed byte offset past ptrAlarmRec,
	/// and they differ only in that offset. The buffer is set to an empty string before FmtStrToStr
	/// writes to it.
	/// </summary>
	internal static unsafe short GetRuntimeLabel56([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		return FmtStrToStr(ptr->ptrAlarmRec + 56, ptr2, width);
	}

	/// <summary>
	/// Shared body of the First to Eighth field formatters. The index selects one of AlarmData's
	/// custom strings through get_Custom, so FormatFirstField reads index 0 and FormatEighthField
	/// reads index 7. The locale id is passed through unchanged to FormatManagedString.
	/// </summary>
	internal static unsafe short FormatIndexedField(AlarmData data, int localeId, void* bufferPtr, short width, ushort index)
	{
		return Module1.FormatManagedString(data.get_Custom((int)index), (sbyte*)bufferPtr, width, localeId);
	}

	internal static unsafe short FormatFirstField(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatIndexedField(data, localeId, bufferPtr, width, 0);
	}

	internal static unsafe short FormatSecondField(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatIndexedField(data, localeId, bufferPtr, width, 1);
	}

	internal static unsafe short FormatThirdField(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatIndexedField(data, localeId, bufferPtr, width, 2);
	}

	internal static unsafe short FormatFourthField(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatIndexedField(data, localeId, bufferPtr, width, 3);
	}

	internal static unsafe short FormatFifthField(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatIndexedField(data, localeId, bufferPtr, width, 4);
	}

	internal static unsafe short FormatSixthField(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatIndexedField(data, localeId, bufferPtr, width, 5);
	}

	internal static unsafe short FormatSeventhField(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatIndexedField(data, localeId, bufferPtr, width, 6);
	}

	internal static unsafe short FormatEighthField(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatIndexedField(data, localeId, bufferPtr, width, 7);
	}

	internal static unsafe short GetRuntimeLabel121([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		return FmtStrToStr(ptr->ptrAlarmRec + 121, ptr2, width);
	}

	internal static unsafe short GetRuntimeLabel186([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		return FmtStrToStr(ptr->ptrAlarmRec + 186, ptr2, width);
	}

	internal static unsafe short GetRuntimeLabel251([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		return FmtStrToStr(ptr->ptrAlarmRec + 251, ptr2, width);
	}

	internal static unsafe short GetRuntimeLabel316([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		return FmtStrToStr(ptr->ptrAlarmRec + 316, ptr2, width);
	}

	internal static unsafe short GetRuntimeLabel381([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		return FmtStrToStr(ptr->ptrAlarmRec + 381, ptr2, width);
	}

	internal static unsafe short GetRuntimeLabel446([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		return FmtStrToStr(ptr->ptrAlarmRec + 446, ptr2, width);
	}

	internal static unsafe short GetRuntimeLabel511([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		return FmtStrToStr(ptr->ptrAlarmRec + 511, ptr2, width);
	}

	/// <summary>
	/// Writes nothing itself and returns whatever FormatManagedString reports for the Help string,
	/// like the other one-line AlarmData formatters here.
	/// </summary>
	internal static unsafe short FormatHelpText(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatManagedString(data.Help, (sbyte*)bufferPtr, width, localeId);
	}

	internal static unsafe short GetRuntimeLabel577([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		return FmtStrToStr(ptr->ptrAlarmRec + 577, ptr2, width);
	}

	internal static unsafe short FormatPagingGroup(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatManagedString(data.PagingGroup, (sbyte*)bufferPtr, width, localeId);
	}

	internal static unsafe short FormatPaging(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatManagedString(data.Paging, (sbyte*)bufferPtr, width, localeId);
	}

	/// <summary>
	/// Formats the hMsg handle itself as a number through FmtShortToStr, whereas
	/// GetHardAlarmMessage uses the same handle to look up message text.
	/// </summary>
	internal static unsafe short FormatRuntimeShort48([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		return FmtShortToStr(ptr->hMsg, ptr2, width);
	}

	/// <summary>
	/// The length is taken with strlen after GetHardAlmMsg fills the buffer, so it counts bytes up
	/// to the first zero byte.
	/// </summary>
	internal static unsafe short GetHardAlarmMessage([In] void* pAlarmPtr, void* bufferPtr, short width)
	{
		ALMRUNTIME* ptr = (ALMRUNTIME*)pAlarmPtr;
		sbyte* ptr2 = (sbyte*)bufferPtr;
		*ptr2 = 0;
		GetHardAlmMsg(ptr->hMsg, ptr2);
		return (short)strlen(ptr2);
	}

	/// <summary>
	/// RecordId is converted to an ANSI copy in unmanaged memory, copied into the buffer by
	/// StrLengthCopy with width as its bound, and only then freed. The returned length is measured
	/// on the destination buffer, never on the freed temporary.
	/// </summary>
	internal static unsafe short FormatRecordId(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		IntPtr intPtr = Marshal.StringToHGlobalAnsi(data.RecordId);
		sbyte* ptr2 = (sbyte*)intPtr.ToPointer();
		StrLengthCopy(ptr, ptr2, width);
		IntPtr intPtr2 = new IntPtr((void*)ptr2);
		Marshal.FreeHGlobal(intPtr2);
		return (short)strlen(ptr);
	}

	/// <summary>
	/// The time formatters share one shape. A zero timestamp selects the shared EmptyTimeText;
	/// otherwise the uint time is cast to int and rendered by UsrTimeToStr with a format code. The
	/// Short variants pass 1, the plain ones pass nDefaultAlarmDate and the Long ones pass 9. The
	/// length comes from strlen on the buffer after StrLengthCopy, so it reflects what was actually
	/// copied.
	/// </summary>
	internal static unsafe short FormatActiveTimeShort(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2;
		if (data.ActiveTime > 0u)
		{
			ptr2 = UsrTimeToStr((int)data.ActiveTime, 1);
		}
		else
		{
			ptr2 = Module1.EmptyTimeText;
		}
		sbyte* ptr3 = ptr2;
		StrLengthCopy(ptr, ptr3, width);
		return (short)strlen(ptr);
	}

	internal static unsafe short FormatActiveTime(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2;
		if (data.ActiveTime > 0u)
		{
			ptr2 = UsrTimeToStr((int)data.ActiveTime, Module1.nDefaultAlarmDate);
		}
		else
		{
			ptr2 = Module1.EmptyTimeText;
		}
		sbyte* ptr3 = ptr2;
		StrLengthCopy(ptr, ptr3, width);
		return (short)strlen(ptr);
	}

	internal static unsafe short FormatOffTime(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2;
		if (data.OffTime > 0u)
		{
			ptr2 = UsrTimeToStr((int)data.OffTime, Module1.nDefaultAlarmDate);
		}
		else
		{
			ptr2 = Module1.EmptyTimeText;
		}
		sbyte* ptr3 = ptr2;
		StrLengthCopy(ptr, ptr3, width);
		return (short)strlen(ptr);
	}

	internal static unsafe short FormatAckTime(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2;
		if (data.AckTime > 0u)
		{
			ptr2 = UsrTimeToStr((int)data.AckTime, Module1.nDefaultAlarmDate);
		}
		else
		{
			ptr2 = Module1.EmptyTimeText;
		}
		sbyte* ptr3 = ptr2;
		StrLengthCopy(ptr, ptr3, width);
		return (short)strlen(ptr);
	}

	internal static unsafe short FormatOffTimeShort(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2;
		if (data.OffTime > 0u)
		{
			ptr2 = UsrTimeToStr((int)data.OffTime, 1);
		}
		else
		{
			ptr2 = Module1.EmptyTimeText;
		}
		sbyte* ptr3 = ptr2;
		StrLengthCopy(ptr, ptr3, width);
		return (short)strlen(ptr);
	}

	internal static unsafe short FormatAckTimeShort(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2;
		if (data.AckTime > 0u)
		{
			ptr2 = UsrTimeToStr((int)data.AckTime, 1);
		}
		else
		{
			ptr2 = Module1.EmptyTimeText;
		}
		sbyte* ptr3 = ptr2;
		StrLengthCopy(ptr, ptr3, width);
		return (short)strlen(ptr);
	}

	/// <summary>
	/// For an active alarm the elapsed value is KerTimeCount minus ActiveTime, or 0 when
	/// AlarmDeltaTimeUpdate is zero; for an inactive alarm it is the stored DeltaTime. For example,
	/// an active alarm with ActiveTime 940 read when KerTimeCount returns 1000 gives 60, which
	/// UsrTimeToStr renders with format code 6.
	/// </summary>
	internal static unsafe short FormatElapsedTime(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		int num;
		if (data.Active)
		{
			if (Module1.AlarmDeltaTimeUpdate != 0)
			{
				num = Module1.KerTimeCount() - (int)data.ActiveTime;
			}
			else
			{
				num = 0;
			}
		}
		else
		{
			num = data.DeltaTime;
		}
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2;
		// EmptyTimeText is used only when there is no positive value and no off time. An inactive
		// alarm with DeltaTime 0 but a nonzero OffTime still formats the value 0 rather than
		// showing empty text.
		if (num <= 0 && data.OffTime <= 0u)
		{
			ptr2 = Module1.EmptyTimeText;
		}
		else
		{
			ptr2 = UsrTimeToStr(num, 6);
		}
		sbyte* ptr3 = ptr2;
		StrLengthCopy(ptr, ptr3, width);
		return (short)strlen(ptr);
	}

	internal static unsafe short FormatActiveTimeLong(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2;
		if (data.ActiveTime > 0u)
		{
			ptr2 = UsrTimeToStr((int)data.ActiveTime, 9);
		}
		else
		{
			ptr2 = Module1.EmptyTimeText;
		}
		sbyte* ptr3 = ptr2;
		StrLengthCopy(ptr, ptr3, width);
		return (short)strlen(ptr);
	}

	internal static unsafe short FormatAckTimeLong(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2;
		if (data.AckTime > 0u)
		{
			ptr2 = UsrTimeToStr((int)data.AckTime, 9);
		}
		else
		{
			ptr2 = Module1.EmptyTimeText;
		}
		sbyte* ptr3 = ptr2;
		StrLengthCopy(ptr, ptr3, width);
		return (short)strlen(ptr);
	}

	internal static unsafe short FormatOffTimeLong(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2;
		if (data.OffTime > 0u)
		{
			ptr2 = UsrTimeToStr((int)data.OffTime, 9);
		}
		else
		{
			ptr2 = Module1.EmptyTimeText;
		}
		sbyte* ptr3 = ptr2;
		StrLengthCopy(ptr, ptr3, width);
		return (short)strlen(ptr);
	}

	/// <summary>
	/// When data or its State is null, this returns 0 and leaves the buffer unwritten, so callers
	/// must not assume it then holds an empty string.
	/// </summary>
	internal static unsafe short FormatState(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		short result;
		if (data != null && data.State != null)
		{
			result = Module1.FormatManagedString(data.State, (sbyte*)bufferPtr, width, localeId);
		}
		else
		{
			result = 0;
		}
		return result;
	}

	internal static unsafe short FormatSumState(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatManagedString(data.SumState, (sbyte*)bufferPtr, width, localeId);
	}

	/// <summary>
	/// The buffer is emptied first, then nLogState is widened to int and written by FmtIntToStr,
	/// the same pattern FormatQuality uses for nQuality.
	/// </summary>
	internal static unsafe short FormatLogState(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		*ptr = 0;
		return FmtIntToStr((int)data.nLogState, ptr, width);
	}

	internal static unsafe short FormatQuality(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		*ptr = 0;
		return FmtIntToStr((int)data.nQuality, ptr, width);
	}

	internal static unsafe short FormatTimestampQuality(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatManagedString(data.TimestampQuality, (sbyte*)bufferPtr, width, localeId);
	}

	/// <summary>
	/// AcqError is a short, so it goes through FmtShortToStr rather than FmtIntToStr.
	/// </summary>
	internal static unsafe short FormatAcqError(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		sbyte* ptr = (sbyte*)bufferPtr;
		*ptr = 0;
		return FmtShortToStr(data.AcqError, ptr, width);
	}

	/// <summary>
	/// Resource string 1118 is copied in first as the fallback. For a MultiStateDigitalAlarmData it
	/// is overwritten by the formatted OldStateDesc; for any other type, or null data, the
	/// fallback's length is returned.
	/// </summary>
	internal static unsafe short FormatOldStateDesc(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		MultiStateDigitalAlarmData multiStateDigitalAlarmData = null;
		sbyte* ptr = (sbyte*)bufferPtr;
		sbyte* ptr2 = strRscLoad(1118u);
		StrLengthCopy(ptr, ptr2, width);
		multiStateDigitalAlarmData = (data as MultiStateDigitalAlarmData);
		short result;
		if (multiStateDigitalAlarmData != null)
		{
			result = Module1.FormatManagedString(multiStateDigitalAlarmData.OldStateDesc, (sbyte*)bufferPtr, width, localeId);
		}
		else
		{
			result = (short)strlen(ptr);
		}
		return result;
	}

	/// <summary>
	/// Only MultiStateDigitalAlarmData carries a suppression group. For any other type, or null
	/// data, the buffer stays empty and 0 is returned. The value is cast to ushort before
	/// formatting.
	/// </summary>
	internal static unsafe short FormatSupressionGroup(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		short result = 0;
		sbyte* ptr = (sbyte*)bufferPtr;
		*ptr = 0;
		MultiStateDigitalAlarmData multiStateDigitalAlarmData = data as MultiStateDigitalAlarmData;
		if (multiStateDigitalAlarmData != null)
		{
			result = FmtUShortToStr((ushort)multiStateDigitalAlarmData.SupressionGroup, ptr, width);
		}
		return result;
	}

	/// <summary>
	/// Same rule as FormatSupressionGroup: non multi-state data leaves an empty buffer and returns
	/// 0.
	/// </summary>
	internal static unsafe short FormatSupressionLevel(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		short result = 0;
		sbyte* ptr = (sbyte*)bufferPtr;
		*ptr = 0;
		MultiStateDigitalAlarmData multiStateDigitalAlarmData = data as MultiStateDigitalAlarmData;
		if (multiStateDigitalAlarmData != null)
		{
			result = FmtUShortToStr((ushort)multiStateDigitalAlarmData.SupressionLevel, ptr, width);
		}
		return result;
	}

	internal static unsafe short FormatUserFullName(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatManagedString(data.sUserFullName, (sbyte*)bufferPtr, width, localeId);
	}

	/// <summary>
	/// FormatDescription2 and FormatDescriptionAlt both format sDesc, so they produce identical
	/// output.
	/// </summary>
	internal static unsafe short FormatDescription2(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatManagedString(data.sDesc, (sbyte*)bufferPtr, width, localeId);
	}

	internal static unsafe short FormatDescriptionAlt(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatManagedString(data.sDesc, (sbyte*)bufferPtr, width, localeId);
	}

	internal static unsafe short FormatNativeComment(AlarmData data, int localeId, void* bufferPtr, short width)
	{
		return Module1.FormatManagedString(data.sNativeComment, (sbyte*)bufferPtr, width, localeId);
	}

	/// <summary>
	/// A CiString is read as holding its character pointer in its first pointer-sized field;
	/// CompareStringToPointer and IsStringLess both rely on that layout.
	/// </summary>
	internal static unsafe sbyte* GetStringPointer([In] CiString* h)
	{
		return *(sbyte**)h;
	}

	/// <summary>
	/// Follows strcmp's sign convention: the result is negative, zero or positive as the string
	/// sorts before, equal to or after lpsz.
	/// </summary>
	internal static unsafe int CompareStringToPointer([In] CiString* h, [In] sbyte* lpsz)
	{
		return strcmp(*(sbyte**)h, lpsz);
	}

	/// <summary>
	/// Ordering used for map keys through IsKeyLessThan. It is a plain strcmp less-than, so case is
	/// significant and no locale rules apply.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsStringLess(CiString* s1, [In] CiString* s2)
	{
		return Module1.CompareStringToPointer(s1, Module1.GetStringPointer(s2)) < 0;
	}

	/// <summary>
	/// Bit 0 of s decides whether h is also released with delete after its contents are cleared.
	/// Either way the original pointer is returned, so callers must not dereference it after a call
	/// with bit 0 set.
	/// </summary>
	internal static unsafe void* DestroyTreeHead([In] std.TreeHead* h, uint s)
	{
		Module1.ClearTreeHead(h);
		if ((s & 1u) != 0u)
		{
			Module1.delete((void*)h);
		}
		return (void*)h;
	}

	/// <summary>
	/// Same protocol as DestroyTreeHead, but clearing through ClearSetHead.
	/// </summary>
	internal static unsafe void* DestroySetHead([In] std.SetHead* h, uint s)
	{
		Module1.ClearSetHead(h);
		if ((s & 1u) != 0u)
		{
			Module1.delete((void*)h);
		}
		return (void*)h;
	}

	internal static unsafe void ClearTreeHead([In] std.TreeHead* h)
	{
		Module1.ClearMapHead((std.MapHead*)h);
	}

	internal static unsafe void ClearSetHead([In] std.SetHead* h)
	{
		Module1.ClearTreeBase((std.TreeBase*)h);
	}

	/// <summary>
	/// The cache entry is found by passing the cluster handle itself as the SymSearch key. On a
	/// hit, the tree whose pointer sits at the entry's start is emptied and the three 32-byte area
	/// blocks at offsets 8, 40 and 72 are zeroed, and 1 is returned. An unknown cluster returns 0
	/// and changes nothing. The priority bytes from 104 and the flag bytes from 360 are left
	/// untouched.
	/// </summary>
	internal static unsafe byte cacheClear([In] short hCluster)
	{
		ALM_CACHE* ptr = (ALM_CACHE*)Module1.SymSearch(Module1.AlarmCacheTable, (void*)hCluster);
		byte result;
		if (ptr != null)
		{
			Module1.ClearTree(*(std.TreeBase**)ptr);
			Module1.memset((void*)((long)ptr + 8L), 0, 32u);
			Module1.memset((void*)((long)ptr + 40L), 0, 32u);
			Module1.memset((void*)((long)ptr + 72L), 0, 32u);
			result = 1;
		}
		else
		{
			result = 0;
		}
		return result;
	}

	internal static unsafe void ClearSetIterator([In] std.SetIterator* h)
	{
		Module1.ClearSetNode((std.SetNode*)h);
	}

	internal static unsafe void ClearSetNode([In] std.SetNode* h)
	{
		Module1.DestroyString((CiString*)h);
	}

	/// <summary>
	/// ActiveArray must hold at least 96 bytes. Bytes 0-31, 32-63 and 64-95 go to entry offsets 8,
	/// 40 and 72, the same blocks cacheClear zeroes; for example, ActiveArray[40] lands at entry
	/// byte 48. A missing entry or a null array makes this a no-op.
	/// </summary>
	internal static unsafe void cacheUpdateAreas([In] short hCluster, [In] byte* ActiveArray)
	{
		ALM_CACHE* ptr = (ALM_CACHE*)Module1.SymSearch(Module1.AlarmCacheTable, (void*)hCluster);
		if (ptr != null && ActiveArray != null)
		{
			Module1.memcpy((void*)((long)ptr + 8L), (void*)ActiveArray, 32u);
			Module1.memcpy((void*)((long)ptr + 40L), (void*)(ActiveArray + 32L), 32u);
			Module1.memcpy((void*)((long)ptr + 72L), (void*)(ActiveArray + 64L), 32u);
		}
	}

	/// <summary>
	/// The three flag getters read single bytes at offsets 360, 361 and 362 of the entry. They
	/// report 0 both for a cleared flag and for an unknown cluster, so callers cannot tell those
	/// two cases apart.
	/// </summary>
	internal static unsafe byte cacheGetActiveFlag(short hCluster)
	{
		ALM_CACHE* ptr = (ALM_CACHE*)Module1.SymSearch(Module1.AlarmCacheTable, (void*)hCluster);
		byte result;
		if (ptr != null)
		{
			result = *((byte*)ptr + 360);
		}
		else
		{
			result = 0;
		}
		return result;
	}

	internal static unsafe byte cacheGetUnAckFlag(short hCluster)
	{
		ALM_CACHE* ptr = (ALM_CACHE*)Module1.SymSearch(Module1.AlarmCacheTable, (void*)hCluster);
		byte result;
		if (ptr != null)
		{
			result = *((byte*)ptr + 361);
		}
		else
		{
			result = 0;
		}
		return result;
	}

	internal static unsafe byte cacheGetDisabledFlag(short hCluster)
	{
		ALM_CACHE* ptr = (ALM_CACHE*)Module1.SymSearch(Module1.AlarmCacheTable, (void*)hCluster);
		byte result;
		if (ptr != null)
		{
			result = *((byte*)ptr + 362);
		}
		else
		{
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// Copies 256 bytes into entry offsets 104 to 359, ending just before the flag byte at 360. The
	/// source must be at least 256 bytes long, and a null source or unknown cluster does nothing.
	/// </summary>
	internal static unsafe void cacheUpdateAreasUnackPriorities(short hCluster, byte* priorites)
	{
		ALM_CACHE* ptr = (ALM_CACHE*)Module1.SymSearch(Module1.AlarmCacheTable, (void*)hCluster);
		if (ptr != null && priorites != null)
		{
			Module1.memcpy((void*)((long)ptr + 104L), (void*)priorites, 256u);
		}
	}

	/// <summary>
	/// Returns -1 when the cluster is unknown or when byte 361 (the one cacheGetUnAckFlag reads) is
	/// zero. Otherwise it returns the short stored at offset 363.
	/// </summary>
	internal static unsafe short cacheGetUnackPriority(short hCluster)
	{
		ALM_CACHE* ptr = (ALM_CACHE*)Module1.SymSearch(Module1.AlarmCacheTable, (void*)hCluster);
		short result;
		if (ptr != null && *((byte*)ptr + 361) != 0)
		{
			result = *(short*)((long)ptr + 363L);
		}
		else
		{
			result = -1;
		}
		return result;
	}

	/// <summary>
	/// Builds a range positioned at the container's head node at offset 4, the same node
	/// FindTreeLowerBound returns when no key qualifies.
	/// </summary>
	internal static unsafe std.SetRange* CopyTreeRange(std.TreeBase* h, [In][Out] std.SetRange* s)
	{
		Module1.BuildSetRange(s, *(std.TreeTypes._Node**)((long)h + 4L), (std.SetList*)h);
		return s;
	}

	/// <summary>
	/// All nodes below the root are destroyed first. Then the root, head and tail links of the head
	/// node are pointed back at the head node itself and the uint at offset 8 is reset to 0,
	/// leaving an empty tree whose head node survives. The root link must be read before it is
	/// overwritten.
	/// </summary>
	internal static unsafe void ClearTree(std.TreeBase* h)
	{
		Module1.DestroyTreeNodes(h, *Module1.GetTreeRootLink(h));
		*Module1.GetTreeRootLink(h) = *(std.TreeTypes._Node**)((long)h + 4L);
		*Module1.GetTreeHeadLink(h) = *(std.TreeTypes._Node**)((long)h + 4L);
		*Module1.GetTreeTailLink(h) = *(std.TreeTypes._Node**)((long)h + 4L);
		*(uint*)((long)h + 8L) = 0u;
	}

	internal static unsafe std.MapRange* CopyMapRange(std.MapHead* h, [In][Out] std.MapRange* s)
	{
		Module1.BuildMapRange(s, *(std.MapTypes._Node**)((long)h + 4L), (std.MapList*)h);
		return s;
	}

	internal static unsafe std.SetBound* GetSetBound([In] std.SetRange* h)
	{
		return Module1.GetSetRangeBound(h);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsTreeIteratorNotEqual([In] std.SetTreeIterator* h, [In] std.SetTreeIterator* _Right)
	{
		return !Module1.IsTreeIteratorEqual(h, _Right);
	}

	internal static unsafe std.SetIterator* GetMapRangeEnd([In] std.MapRange* h)
	{
		return Module1.GetMapRangeBegin(h);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsMapIteratorNotEqual([In] std.MapTreeIterator* h, [In] std.MapTreeIterator* _Right)
	{
		return !Module1.IsMapIteratorEqual(h, _Right);
	}

	internal static unsafe std.DequeIterator* GetDequeIteratorBegin([In] std.DequeBase* h)
	{
		return Module1.GetDequeBegin(h);
	}

	internal static unsafe std.DequeNode* GetDequeHeadNode([In] std.DequeHead* h)
	{
		return Module1.GetDequeHeadEnd(h);
	}

	internal static unsafe std.SetRange* CopyTreeRangeByKey(std.TreeBase* h, [In][Out] std.SetRange* s, [In] uint* _Keyval)
	{
		Module1.BuildSetRange(s, Module1.FindTreeLowerBound(h, _Keyval), (std.SetList*)h);
		return s;
	}

	internal static unsafe std.MapInsertResult* InsertTreeByKey(std.TreeBase* h, [In][Out] std.MapInsertResult* s, [In] uint* _Keyval)
	{
		Module1.InsertTreeNode(h, s, _Keyval);
		return s;
	}

	/// <summary>
	/// Each node's right subtree is destroyed recursively, while the left side is walked
	/// iteratively. The loop stops at a node whose byte at offset 21 is nonzero; such a node is
	/// treated as having nothing to free.
	/// </summary>
	internal static unsafe void DestroyTreeNodes(std.TreeBase* h, std.TreeTypes._Node* _Rootnode)
	{
		std.TreeTypes._Node* ptr = _Rootnode;
		while (*Module1.GetTreeNodeColor(ptr) == 0)
		{
			Module1.DestroyTreeNodes(h, *Module1.GetTreeNodeRightLink(ptr));
			ptr = *Module1.GetTreeNodeLeftLink(ptr);
			// The left link was already saved in ptr, because reading it after FreeTreeNode would
			// touch released memory.
			Module1.DestroyTreeValue((std.NativeSwapHelperB*)((long)h + 13L), Module1.GetTreeValueAddress(Module1.GetTreeNodeStorage(_Rootnode)));
			Module1.FreeTreeNode((std.TreeRebalancer*)((long)h + 12L), _Rootnode, 1u);
			_Rootnode = ptr;
		}
	}

	/// <summary>
	/// Head, tail and root are the left, right and parent links of the head node stored at offset 4
	/// of the container.
	/// </summary>
	internal static unsafe std.TreeTypes._Node** GetTreeHeadLink(std.TreeBase* h)
	{
		return Module1.GetTreeNodeLeftLink(*(std.TreeTypes._Node**)((long)h + 4L));
	}

	internal static unsafe std.TreeTypes._Node** GetTreeTailLink(std.TreeBase* h)
	{
		return Module1.GetTreeNodeRightLink(*(std.TreeTypes._Node**)((long)h + 4L));
	}

	internal static unsafe std.TreeTypes._Node** GetTreeRootLink(std.TreeBase* h)
	{
		return Module1.GetTreeNodeParentLink(*(std.TreeTypes._Node**)((long)h + 4L));
	}

	/// <summary>
	/// Releases only the head node at offset 4, through the allocator area at offset 12. Any other
	/// nodes must already have been destroyed, for example by ClearTree.
	/// </summary>
	internal static unsafe void ClearSetList([In] std.SetList* h)
	{
		Module1.FreeTreeNode((std.TreeRebalancer*)((long)h + 12L), *(std.TreeTypes._Node**)((long)h + 4L), 1u);
	}

	internal static unsafe uint* GetTreeNodeValue([In] std.TreeTypes._Node* _Pnode)
	{
		return Module1.GetTreeValueReference(Module1.GetTreeNodeStorage(_Pnode));
	}

	internal static unsafe std.NativeSwapHelperB* GetTreeSetIteratorSelf([In] std.NativeSwapHelperB* h)
	{
		return h;
	}

	/// <summary>
	/// Keys compare as unsigned ints; the comparer pointer h is accepted but never read.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsLessThanKey([In] std.TreeComparer* h, [In] uint* _Left, [In] uint* _Right)
	{
		return *_Left < *_Right;
	}

	internal static unsafe std.MapRange* FindMapRangeByString(std.MapHead* h, [In][Out] std.MapRange* s, [In] CiString* _Keyval)
	{
		Module1.BuildMapRange(s, Module1.FindMapLowerBound(h, _Keyval), (std.MapList*)h);
		return s;
	}

	internal static unsafe void ClearMapList([In] std.MapList* h)
	{
		Module1.FreeMapNode((std.MapRebalancer*)((long)h + 12L), *(std.MapTypes._Node**)((long)h + 4L), 1u);
	}

	internal static unsafe CiString* GetMapNodeKey([In] std.MapTypes._Node* _Pnode)
	{
		return Module1.GetMapKeyReference(Module1.GetMapNodeStorage(_Pnode));
	}

	internal static unsafe std.NativeCopyHelperC* GetMapIteratorSelf([In] std.NativeCopyHelperC* h)
	{
		return h;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsKeyLessThan([In] std.MapKeyCompare* h, [In] CiString* _Left, [In] CiString* _Right)
	{
		return Module1.IsStringLess(_Left, _Right);
	}

	/// <summary>
	/// The range is initialised in place as a set-tree iterator at _Pnode, so SetRange is used with
	/// the leading layout of SetTreeIterator.
	/// </summary>
	internal static unsafe std.SetRange* BuildSetRange([In][Out] std.SetRange* h, [In] std.TreeTypes._Node* _Pnode, [In] std.SetList* _Plist)
	{
		Module1.InitSetTreeIterator((std.SetTreeIterator*)h, _Pnode, _Plist);
		return h;
	}

	internal static unsafe std.SetBound* GetSetRangeBound(std.SetRange* h)
	{
		return Module1.GetSetTreeIteratorBound((std.SetTreeIterator*)h);
	}

	/// <summary>
	/// Only the first pointer-sized fields of the two iterators are compared; nothing else in them
	/// affects equality.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsTreeIteratorEqual([In] std.SetTreeIterator* h, [In] std.SetTreeIterator* _Right)
	{
		return *(IntPtr*)h == *(IntPtr*)_Right;
	}

	internal static unsafe std.TreeTypes._Node* GetMapNodeHead([In] std.MapNodePointer* h)
	{
		return *(std.TreeTypes._Node**)h;
	}

	internal static unsafe std.MapRange* BuildMapRange([In][Out] std.MapRange* h, [In] std.MapTypes._Node* _Pnode, [In] std.MapList* _Plist)
	{
		Module1.InitMapTreeIterator((std.MapTreeIterator*)h, _Pnode, _Plist);
		return h;
	}

	internal static unsafe std.SetIterator* GetMapRangeBegin(std.MapRange* h)
	{
		return Module1.GetMapTreeIteratorBound((std.MapTreeIterator*)h);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsMapIteratorEqual([In] std.MapTreeIterator* h, [In] std.MapTreeIterator* _Right)
	{
		return *(IntPtr*)h == *(IntPtr*)_Right;
	}

	internal static unsafe std.MapTypes._Node* GetMapNodeRefTarget([In] std.MapNodeRef* h)
	{
		return *(std.MapTypes._Node**)h;
	}

	/// <summary>
	/// Lower-bound lookup for the chain map, wrapped into a range by InitChainRange. This and the
	/// insert wrappers below fill the caller's struct in place and return it.
	/// </summary>
	internal static unsafe std.DequeBase* InsertChainMapByKey(std.ChainMap* h, [In][Out] std.DequeBase* s, [In] uint* _Keyval)
	{
		Module1.InitChainRange(s, Module1.FindChainLowerBound(h, _Keyval), (std.ChainList*)h);
		return s;
	}

	internal static unsafe std.MapRecordInsert* InsertChainMapRecord(std.ChainMap* h, [In][Out] std.MapRecordInsert* s, [In] uint* _Keyval)
	{
		Module1.InsertChainNode(h, s, _Keyval);
		return s;
	}

	internal static unsafe uint* GetListNodeValue([In] std.ListTypes._Node* _Pnode)
	{
		return Module1.GetListValueReference(Module1.GetListNodeStorage(_Pnode));
	}

	internal static unsafe std.DequeIterator* GetDequeBegin([In] std.DequeBase* h)
	{
		return Module1.GetDequeRootBegin((std.DequeRoot*)h);
	}

	internal static unsafe std.DequeHead* BuildChainHeadRange(std.ChainHead* h, [In][Out] std.DequeHead* s, [In] CACHEREC** _Keyval)
	{
		Module1.InitDequeHeadRange(s, Module1.FindChainHeadLowerBound(h, _Keyval), (std.DequeList*)h);
		return s;
	}

	internal static unsafe std.ChainIterator* InsertChainIterator(std.ChainHead* h, [In][Out] std.ChainIterator* s, [In] CACHEREC** _Keyval)
	{
		Module1.InsertChainHeadNode(h, s, _Keyval);
		return s;
	}

	internal static unsafe CACHEREC** GetChainNodeValue([In] std.ChainTypes._Node* _Pnode)
	{
		return Module1.GetChainValueReference(Module1.GetChainNodeStorage(_Pnode));
	}

	/// <summary>
	/// CACHEREC entries are ordered by pointer address, not by content, so their order in this
	/// container follows memory placement.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool IsCacheRecordLess([In] std.CacheRecordCompare* h, [In] CACHEREC** _Left, [In] CACHEREC** _Right)
	{
		return *_Left < *_Right;
	}

	internal static unsafe std.DequeNode* GetDequeHeadEnd([In] std.DequeHead* h)
	{
		return Module1.GetDequeAllocatorHead((std.DequeAllocator*)h);
	}

	/// <summary>
	/// Starts a range at the node the head node's left link points to. ClearTree resets that link
	/// to the head node itself when the tree is emptied.
	/// </summary>
	internal static unsafe std.SetRange* CopyTreeHeadRange(std.TreeBase* h, [In][Out] std.SetRange* s)
	{
		Module1.BuildSetRange(s, *Module1.GetTreeHeadLink(h), (std.SetList*)h);
		return s;
	}

	/// <summary>
	/// Lower-bound walk that starts at the root with the head node as the default answer. It moves
	/// right past nodes whose key is smaller than the search key, and otherwise records the node
	/// and moves left. With keys 3, 5 and 8 and a search for 6, the walk ends on 8. A search for 9
	/// records nothing and returns the head node.
	/// </summary>
	internal static unsafe std.TreeTypes._Node* FindTreeLowerBound(std.TreeBase* h, [In] uint* _Keyval)
	{
		std.TreeTypes._Node* left = *Module1.GetTreeRootLink(h);
		std.TreeTypes._Node* right = *(std.TreeTypes._Node**)((long)h + 4L);
		while (*(sbyte*)Module1.GetTreeNodeColor(left) == 0)
		{
			if (Module1.IsLessThanKey((std.TreeComparer*)h, Module1.GetTreeNodeValue(left), _Keyval))
			{
				left = *Module1.GetTreeNodeRightLink(left);
			}
			else
			{
				right = left;
				left = *Module1.GetTreeNodeLeftLink(left);
			}
		}
		return right;
	}

	/// <summary>
	/// The tree walks in this file continue only while the byte at this offset (21) is zero.
	/// </summary>
	internal static unsafe sbyte* GetTreeNodeColor([In] std.TreeTypes._Node* _Pnode)
	{
		return (sbyte*)((long)_Pnode + 21L);
	}

	/// <summary>
	/// Node layout used by these accessors: the left link is at offset 0, the parent link at 4 and
	/// the right link at 8.
	/// </summary>
	internal static unsafe std.TreeTypes._Node** GetTreeNodeLeftLink([In] std.TreeTypes._Node* _Pnode)
	{
		return (std.TreeTypes._Node**)_Pnode;
	}

	internal static unsafe std.TreeTypes._Node** GetTreeNodeParentLink([In] std.TreeTypes._Node* _Pnode)
	{
		return (std.TreeTypes._Node**)((long)_Pnode + 4L);
	}

	internal static unsafe std.TreeTypes._Node** GetTreeNodeRightLink([In] std.TreeTypes._Node* _Pnode)
	{
		return (std.TreeTypes._Node**)((long)_Pnode + 8L);
	}
}
