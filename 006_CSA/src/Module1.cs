/*
 * Bridges flat pointer-and-status calls to a managed tag client. The CSA-prefixed entry points
 * test the static toPsi or valueCache instance first: when it is missing they return status 256,
 * writing it into any supplied error slot, and otherwise they forward to the instance method of
 * the same name. Instance state lives at fixed byte offsets inside CSAToPSI, LicensedTags and
 * CSATagValueCache records, where each managed object is held through a GCHandle stored as a
 * 32-bit int and reached by matching Root Init, Set, Get and Free helpers. TagValue entries live
 * in a handle table, where callers create, read and write them by type and index and then free
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Torleren.PelnoVik.Kernel;
using Torleren.Platform.Collections.Generic;
using Torleren.Platform.Logging;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.Tasks;
using Torleren.Platform.Transport;

internal partial class Module1
{
	/// <summary>
	/// Reports whether the current AppDomain is the process default as 1 or 0, since this flat
	/// interface returns booleans as single bytes.
	/// </summary>
	internal static byte CSAIsDefaultAppDomain()
	{
		return (byte)(AppDomain.CurrentDomain.IsDefaultAppDomain() ? 1 : 0);
	}

	/// <summary>
	/// Forwards to MarkNormalExit, which writes a zero byte into the instance that currentToPsi
	/// points to.
	/// </summary>
	internal static void CSASignalNormalExit()
	{
		Module1.MarkNormalExit();
	}

	/// <summary>
	/// Wrappers of this shape return 256 when toPsi is null, and otherwise pass the instance
	/// pointer and every argument unchanged to the instance method of the same name.
	/// </summary>
	internal unsafe static short CSATagsAdd(sbyte** sTagNames, sbyte** sClusterNames, int count)
	{
		return (Module1.toPsi != null) ? Module1.TagsAdd(Module1.toPsi, sTagNames, sClusterNames, count) : (short)256;
	}

	/// <summary>
	/// Handle-returning wrappers report a missing toPsi in two ways: -1 as the result, and 256 in
	/// *error only when the caller passed an error slot. Callers that pass no slot must therefore
	/// test the returned handle.
	/// </summary>
	internal unsafe static int CSAResolve(sbyte* sCluster, sbyte* sTag, short* error)
	{
		if (Module1.toPsi == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return -1;
		}
		return Module1.Resolve(Module1.toPsi, sCluster, sTag, error);
	}

	internal unsafe static short CSAUnresolve(int hTag)
	{
		return (Module1.toPsi != null) ? Module1.Unresolve(Module1.toPsi, hTag) : (short)256;
	}

	/// <summary>
	/// Every option, including pollTime, dDeadband, mode and the four byte flags, reaches Subscribe
	/// unchanged; this wrapper adds only the missing-instance path of -1 returned and 256 stored.
	/// </summary>
	internal unsafe static int CSASubscribe(sbyte* sClusterName, sbyte* sTagName, sbyte* sElementName, uint pollTime, double dDeadband, ScaleMode mode, short* error, byte mustCount, byte writeLocal, byte bRoundToFormat, byte bLightweight)
	{
		if (Module1.toPsi == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return -1;
		}
		return Module1.Subscribe(Module1.toPsi, sClusterName, sTagName, sElementName, pollTime, dDeadband, mode, error, mustCount, writeLocal, bRoundToFormat, bLightweight);
	}

	/// <summary>
	/// Constant subscriptions use the same missing-instance convention as CSASubscribe: -1 returned
	/// and 256 stored when an error slot is given.
	/// </summary>
	internal unsafe static int CSASubscribeConstant(sbyte* sValue, short* error)
	{
		if (Module1.toPsi == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return -1;
		}
		return Module1.SubscribeConstant(Module1.toPsi, sValue, error);
	}

	internal unsafe static short CSAUnsubscribe(int hSubs)
	{
		return (Module1.toPsi != null) ? Module1.Unsubscribe(Module1.toPsi, hSubs) : (short)256;
	}

	internal unsafe static short CSAUnsubscribeConstant(int hSubs)
	{
		return (Module1.toPsi != null) ? Module1.UnsubscribeConstant(Module1.toPsi, hSubs) : (short)256;
	}

	/// <summary>
	/// Returns 0 rather than a status code when toPsi is null, because the byte result has no room
	/// for 256; the result alone cannot show that the instance was missing.
	/// </summary>
	internal unsafe static byte CSASubscriptionHasValueChanged(int hSubs)
	{
		return (Module1.toPsi != null) ? Module1.SubscriptionHasValueChanged(Module1.toPsi, hSubs) : (byte)0;
	}

	/// <summary>
	/// When toPsi is null, every out pointer is left untouched and only the returned 256 reports
	/// the problem, so callers must check the status before reading the outputs.
	/// </summary>
	internal unsafe static short CSASubscriptionGetValueProperties(int hSubs, CSAValueType* pValueType, ulong* pQuality, ulong* pTimestamp, ulong* pValueTimestamp, ulong* pQualityTimestamp)
	{
		return (Module1.toPsi != null) ? Module1.SubscriptionGetValueProperties(Module1.toPsi, hSubs, pValueType, pQuality, pTimestamp, pValueTimestamp, pQualityTimestamp) : (short)256;
	}

	internal unsafe static short CSASubscriptionGetValueQuality(int hSubs, CtQuality* pQuality)
	{
		return (Module1.toPsi != null) ? Module1.SubscriptionGetValueQuality(Module1.toPsi, hSubs, pQuality) : (short)256;
	}

	internal unsafe static short CSASubscriptionGetValueQualityAsString(CtQuality* pQuality, sbyte* pszBuffer, int nSize)
	{
		return (Module1.toPsi != null) ? Module1.SubscriptionGetValueQualityAsString(Module1.toPsi, pQuality, pszBuffer, nSize) : (short)256;
	}

	internal unsafe static short CSASubscriptionGetValueQualityAsError(int hSubs)
	{
		return (Module1.toPsi != null) ? Module1.SubscriptionGetValueQualityAsError(Module1.toPsi, hSubs) : (short)256;
	}

	/// <summary>
	/// The timestamp getters return 0 when toPsi is null, with 256 in *error if a slot was
	/// supplied; the three getters differ only in which instance method they call.
	/// </summary>
	internal unsafe static long CSASubscriptionGetTimestamp(int hSubs, short* error)
	{
		if (Module1.toPsi == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return 0L;
		}
		return Module1.SubscriptionGetTimestamp(Module1.toPsi, hSubs, error);
	}

	internal unsafe static long CSASubscriptionGetQualityTimestamp(int hSubs, short* error)
	{
		if (Module1.toPsi == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return 0L;
		}
		return Module1.SubscriptionGetQualityTimestamp(Module1.toPsi, hSubs, error);
	}

	internal unsafe static long CSASubscriptionGetValueTimestamp(int hSubs, short* error)
	{
		if (Module1.toPsi == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return 0L;
		}
		return Module1.SubscriptionGetValueTimestamp(Module1.toPsi, hSubs, error);
	}

	internal unsafe static short CSASubscriptionGetValueAsString(int hSubs, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		return (Module1.toPsi != null) ? Module1.SubscriptionGetValueAsString(Module1.toPsi, hSubs, index, pBuffer, nBufSize, bRegionalFormat) : (short)256;
	}

	/// <summary>
	/// The numeric getters return the zero of their own type (0, 0u, 0.0) on a missing instance, so
	/// a zero result can be told from a real zero only by checking *error.
	/// </summary>
	internal unsafe static int CSASubscriptionGetValueAsInt(int hSubs, int index, short* error)
	{
		if (Module1.toPsi == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return 0;
		}
		return Module1.SubscriptionGetValueAsInt(Module1.toPsi, hSubs, index, error);
	}

	internal unsafe static uint CSASubscriptionGetValueAsULong(int hSubs, int index, short* error)
	{
		if (Module1.toPsi == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return 0u;
		}
		return Module1.SubscriptionGetValueAsULong(Module1.toPsi, hSubs, index, error);
	}

	internal unsafe static double CSASubscriptionGetValueAsDouble(int hSubs, int index, short* error)
	{
		if (Module1.toPsi == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return 0.0;
		}
		return Module1.SubscriptionGetValueAsDouble(Module1.toPsi, hSubs, index, error);
	}

	/// <summary>
	/// Text-returning wrappers write a single terminating zero into the caller's buffer when toPsi
	/// is null, so the caller reads an empty string; a null buffer, or an nBufSize of zero or less,
	/// is left untouched.
	/// </summary>
	internal unsafe static short CSASubscriptionGetTag(int hSubs, sbyte* pBuffer, int nBufSize, SubGetTagMode mode)
	{
		if (Module1.toPsi == null)
		{
			if (pBuffer != null && nBufSize > 0)
			{
				*pBuffer = 0;
			}
			return 256;
		}
		return Module1.SubscriptionGetTag(Module1.toPsi, hSubs, pBuffer, nBufSize, mode);
	}

	internal unsafe static short CSASubscriptionGetElement(int hSubs, sbyte* pBuffer, int nBufSize)
	{
		if (Module1.toPsi == null)
		{
			if (pBuffer != null && nBufSize > 0)
			{
				*pBuffer = 0;
			}
			return 256;
		}
		return Module1.SubscriptionGetElement(Module1.toPsi, hSubs, pBuffer, nBufSize);
	}

	internal unsafe static short CSATagGetCachedProperty(sbyte* sClusterName, sbyte* sTagName, sbyte* sPropName, int hVal)
	{
		return (Module1.toPsi != null) ? Module1.TagGetCachedProperty(Module1.toPsi, sClusterName, sTagName, sPropName, hVal) : (short)256;
	}

	/// <summary>
	/// Value wrappers test valueCache rather than toPsi, so the value table works whether or not
	/// the tag client instance exists; a missing cache gives -1 with 256 in *error.
	/// </summary>
	internal unsafe static int CSAValueCreate(short* error)
	{
		if (Module1.valueCache == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return -1;
		}
		return Module1.ValueCreate(Module1.valueCache, error);
	}

	internal unsafe static short CSAValueFree(int hVal)
	{
		return (Module1.valueCache != null) ? Module1.ValueFree(Module1.valueCache, hVal) : (short)256;
	}

	/// <summary>
	/// Same buffer-clearing rule as the subscription text getters: on a missing cache the buffer
	/// gets a terminating zero if it is non-null and nBufSize is positive.
	/// </summary>
	internal unsafe static short CSAValueGetAsString(int hVal, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		if (Module1.valueCache == null)
		{
			if (pBuffer != null && nBufSize > 0)
			{
				*pBuffer = 0;
			}
			return 256;
		}
		return Module1.ValueGetAsString(Module1.valueCache, hVal, index, pBuffer, nBufSize, bRegionalFormat);
	}

	/// <summary>
	/// The string arrives as a raw pointer; ValueSetAsString rejects a null pointer with 274 before
	/// any conversion.
	/// </summary>
	internal unsafe static short CSAValueSetAsString(int hVal, int index, sbyte* val)
	{
		return (Module1.valueCache != null) ? Module1.ValueSetAsString(Module1.valueCache, hVal, index, val) : (short)256;
	}

	internal unsafe static int CSAValueGetAsInt(int hVal, int index, short* error)
	{
		if (Module1.valueCache == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return 0;
		}
		return Module1.ValueGetAsInt(Module1.valueCache, hVal, index, error);
	}

	internal unsafe static short CSAValueSetAsInt(int hVal, int index, int val)
	{
		return (Module1.valueCache != null) ? Module1.ValueSetAsInt(Module1.valueCache, hVal, index, val) : (short)256;
	}

	internal unsafe static uint CSAValueGetAsULong(int hVal, int index, short* error)
	{
		if (Module1.valueCache == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return 0u;
		}
		return Module1.ValueGetAsULong(Module1.valueCache, hVal, index, error);
	}

	internal unsafe static short CSAValueSetAsULong(int hVal, int index, uint val)
	{
		return (Module1.valueCache != null) ? Module1.ValueSetAsULong(Module1.valueCache, hVal, index, val) : (short)256;
	}

	internal unsafe static double CSAValueGetAsDouble(int hVal, int index, short* error)
	{
		if (Module1.valueCache == null)
		{
			if (error != null)
			{
				*error = 256;
			}
			return 0.0;
		}
		return Module1.ValueGetAsDouble(Module1.valueCache, hVal, index, error);
	}

	internal unsafe static short CSAValueSetAsDouble(int hVal, int index, double val)
	{
		return (Module1.valueCache != null) ? Module1.ValueSetAsDouble(Module1.valueCache, hVal, index, val) : (short)256;
	}

	/// <summary>
	/// Stores a ulong through the ulong ValueSetAs overload, which adapts the number to the type of
	/// any value already held.
	/// </summary>
	internal unsafe static short CSAValueSetAsULongLong(int hVal, int index, ulong val)
	{
		return (Module1.valueCache != null) ? Module1.ValueSetAsULongLong(Module1.valueCache, hVal, index, val) : (short)256;
	}

	internal unsafe static short CSAValueGetAsByteString(int hVal, int index, CSAValueType* pValueType, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		if (Module1.valueCache == null)
		{
			if (pBuffer != null && nBufSize > 0)
			{
				*pBuffer = 0;
			}
			return 256;
		}
		return Module1.ValueGetAsByteString(Module1.valueCache, hVal, index, pValueType, pBuffer, nBufSize, bRegionalFormat);
	}

	/// <summary>
	/// The four metadata getters copy one ulong into *pVal on success, and leave it unchanged when
	/// the cache is missing.
	/// </summary>
	internal unsafe static short CSAValueGetQuality(int hVal, int index, ulong* pVal)
	{
		return (Module1.valueCache != null) ? Module1.ValueGetQuality(Module1.valueCache, hVal, index, pVal) : (short)256;
	}

	internal unsafe static short CSAValueGetTimestamp(int hVal, int index, ulong* pVal)
	{
		return (Module1.valueCache != null) ? Module1.ValueGetTimestamp(Module1.valueCache, hVal, index, pVal) : (short)256;
	}

	internal unsafe static short CSAValueGetQualityTimestamp(int hVal, int index, ulong* pVal)
	{
		return (Module1.valueCache != null) ? Module1.ValueGetQualityTimestamp(Module1.valueCache, hVal, index, pVal) : (short)256;
	}

	internal unsafe static short CSAValueGetValueTimestamp(int hVal, int index, ulong* pVal)
	{
		return (Module1.valueCache != null) ? Module1.ValueGetValueTimestamp(Module1.valueCache, hVal, index, pVal) : (short)256;
	}

	internal unsafe static short CSAClusterAdd(sbyte* sClusterName)
	{
		return (Module1.toPsi != null) ? Module1.ClusterAdd(Module1.toPsi, sClusterName) : (short)256;
	}

	internal unsafe static short CSAClusterEnable(sbyte* sClusterName)
	{
		return (Module1.toPsi != null) ? Module1.ClusterEnable(Module1.toPsi, sClusterName) : (short)256;
	}

	internal unsafe static short CSAClusterDisable(sbyte* sClusterName)
	{
		return (Module1.toPsi != null) ? Module1.ClusterDisable(Module1.toPsi, sClusterName) : (short)256;
	}

	/// <summary>
	/// ClusterStatus returns 0 on a missing instance, whereas ClusterAdd, ClusterEnable,
	/// ClusterDisable and ClusterAddSession return 256.
	/// </summary>
	internal unsafe static short CSAClusterStatus(sbyte* sClusterName)
	{
		return (Module1.toPsi != null) ? Module1.ClusterStatus(Module1.toPsi, sClusterName) : (short)0;
	}

	/// <summary>
	/// sessionInst must be the IntPtr form of a GCHandle whose target is a SessionProxy; the
	/// instance overload unwraps it.
	/// </summary>
	internal unsafe static short CSAClusterAddSession(sbyte* sClusterName, void* sessionInst, ClusterServiceType type)
	{
		return (Module1.toPsi != null) ? Module1.ClusterAddSession(Module1.toPsi, sClusterName, sessionInst, type) : (short)256;
	}

	/// <summary>
	/// Returns 0 points on a missing instance; otherwise returns the running total kept in
	/// LicensedTags.
	/// </summary>
	internal unsafe static int CSAGetPointCount()
	{
		return (Module1.toPsi != null) ? Module1.GetPointCount(Module1.toPsi) : 0;
	}

	/// <summary>
	/// Does nothing when toPsi is null, so the point is dropped with no status to report it.
	/// </summary>
	internal unsafe static void CSAAddRemoteClientComponentPoint(LICENSED_POINT licPoint)
	{
		if (Module1.toPsi != null)
		{
			Module1.AddRemoteClientComponentPoint(Module1.toPsi, licPoint);
		}
	}

	/// <summary>
	/// Forwards without testing any instance pointer.
	/// </summary>
	internal static void CSAResetStats()
	{
		Module1.ResetStats();
	}

	/// <summary>
	/// The browse wrappers leave *result unset when toPsi is null; with an instance,
	/// VarTagBrowseNumRecords always writes it before its lookup.
	/// </summary>
	internal unsafe static short CSAVarTagBrowseNumRecords(int sessionHandle, int* result)
	{
		return (Module1.toPsi != null) ? Module1.VarTagBrowseNumRecords(Module1.toPsi, sessionHandle, result) : (short)256;
	}

	internal unsafe static short CSAVarTagBrowseGetField(int sessionHandle, sbyte* fieldName, sbyte* fieldValue, short fieldValueBufSize, byte bRegionalFormat)
	{
		return (Module1.toPsi != null) ? Module1.VarTagBrowseGetField(Module1.toPsi, sessionHandle, fieldName, fieldValue, fieldValueBufSize, bRegionalFormat) : (short)256;
	}

	/// <summary>
	/// Frees the wrapper's single GCHandle by treating the wrapper as a ClientRoot; the slot is
	/// zeroed, so the wrapper must not be read afterwards.
	/// </summary>
	internal unsafe static void DestroyClientWrapper(CSAClientWrapper* r)
	{
		Module1.ClientRootFree((ClientRoot*)r);
	}

	/// <summary>
	/// Copies s into r: the destination gets a fresh GCHandle to the same IClient target, so each
	/// wrapper owns its own handle and must be destroyed separately. Returns r.
	/// </summary>
	[SpecialName]
	internal unsafe static CSAClientWrapper* CopyClientWrapper(CSAClientWrapper* r, CSAClientWrapper* s)
	{
		Module1.ClientRootCopy((ClientRoot*)r, (ClientRoot*)s);
		return r;
	}

	/// <summary>
	/// Allocates a GCHandle with a null target and stores its IntPtr, converted to a 32-bit int, in
	/// the first four bytes. Set assigns the real target later, and Free must be called once to
	/// release it.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static ClientRoot* ClientRootInit(ClientRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	/// <summary>
	/// The destination comes first: the handle read from r is dereferenced, and a new handle to the
	/// same target is written into s, so the two slots never share one handle.
	/// </summary>
	[SpecialName]
	internal unsafe static ClientRoot* ClientRootCopy(ClientRoot* s, ClientRoot* r)
	{
		GCHandle source = (GCHandle)new IntPtr(*(int*)r);
		*(int*)s = ((IntPtr)GCHandle.Alloc(source.Target)).ToInt32();
		return s;
	}

	/// <summary>
	/// Releases the handle and zeroes the slot. A second Free, or any Get afterwards, reads handle
	/// value zero, which the GCHandle conversion rejects with InvalidOperationException.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void ClientRootFree(ClientRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	/// <summary>
	/// Replaces the target of the existing handle in place, so the slot value stays the same and
	/// every reader sees the new IClient without a reallocation.
	/// </summary>
	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static ClientRoot* ClientRootSet(ClientRoot* r, IClient value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	/// <summary>
	/// Applies the handle-copy rule of ClientRootCopy to the subscription table: a new handle on
	/// the same table goes into s.
	/// </summary>
	[SpecialName]
	internal unsafe static SubscriptionTableRoot* SubscriptionTableRootCopy(SubscriptionTableRoot* s, SubscriptionTableRoot* r)
	{
		GCHandle source = (GCHandle)new IntPtr(*(int*)r);
		*(int*)s = ((IntPtr)GCHandle.Alloc(source.Target)).ToInt32();
		return s;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void SubscriptionTableRootFree(SubscriptionTableRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	/// <summary>
	/// Returns the subscription table; CSAToPSI keeps this root at byte offset 52, where
	/// DescribeSubscription reads it.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static TableInt<SubscriptionProxy> SubscriptionTableRootGet(SubscriptionTableRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (TableInt<SubscriptionProxy>)handle.Target;
	}

	/// <summary>
	/// Unlike the Init helpers, allocates the handle directly on the given queue, so no later Set
	/// is needed before Get.
	/// </summary>
	internal unsafe static KernelTaskQueueRoot* KernelTaskQueueRootCreate(KernelTaskQueueRoot* r, KernelTaskQueue value)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(value)).ToInt32();
		return r;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void KernelTaskQueueRootFree(KernelTaskQueueRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static KernelTaskQueueRoot* KernelTaskQueueRootSet(KernelTaskQueueRoot* r, KernelTaskQueue value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	/// <summary>
	/// Get and Target perform the same cast of the handle's target.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static KernelTaskQueue KernelTaskQueueRootGet(KernelTaskQueueRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (KernelTaskQueue)handle.Target;
	}

	[SecuritySafeCritical]
	internal unsafe static KernelTaskQueue KernelTaskQueueRootTarget(KernelTaskQueueRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (KernelTaskQueue)handle.Target;
	}

	/// <summary>
	/// Allocates an entry in the TagValue table rooted at byte offset 4 of the cache, and treats a
	/// negative result from Allocate as failure. Example: Allocate returns 7 gives *error 0 and
	/// result 7; Allocate returns -1 logs a critical entry and gives *error 256 and result -1.
	/// </summary>
	internal unsafe static int ValueCreate(CSA.CSATagValueCache* r, short* error)
	{
		int handle = Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).Allocate();
		int result;
		if (handle < 0)
		{
			Logger.Write("CSATagValueCache::ValueCreate() - Software Error unable to allocate entry in Value Table", 0, TraceEventType.Critical, "CSAToPSI");
			if (error != null)
			{
				*error = 256;
			}
			result = -1;
		}
		else
		{
			if (error != null)
			{
				*error = 0;
			}
			result = handle;
		}
		return result;
	}

	/// <summary>
	/// Frees only handles the table still contains. An unknown or already freed handle logs a
	/// warning and returns 274 without changing the table, so a double free is reported rather than
	/// applied.
	/// </summary>
	internal unsafe static short ValueFree(CSA.CSATagValueCache* r, int hVal)
	{
		short result;
		if (Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).ContainsHandle(hVal))
		{
			Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).Free(hVal);
			result = 0;
		}
		else
		{
			Logger.Write("CSATagValueCache::ValueFree() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			result = 274;
		}
		return result;
	}

	/// <summary>
	/// Thin accessors over the same table. ValueStore writes through the table indexer, and every
	/// caller shown here looks the handle up or allocates it before storing.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ValueTryGet(CSA.CSATagValueCache* r, int hVal, out TagValue value)
	{
		return Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value);
	}

	internal unsafe static void ValueStore(CSA.CSATagValueCache* r, int hVal, TagValue value)
	{
		Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4))[hVal] = value;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool ValueExists(CSA.CSATagValueCache* r, int hVal)
	{
		return Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).ContainsHandle(hVal);
	}

	/// <summary>
	/// An unknown handle returns 274 and leaves the buffer untouched; a known handle is formatted
	/// by TagValueGetAsString.
	/// </summary>
	internal unsafe static short ValueGetAsString(CSA.CSATagValueCache* r, int hVal, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		TagValue value = default(TagValue);
		bool flag = Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value);
		short result;
		if (!flag)
		{
			Logger.Write("CSATagValueCache::ValueGetAsString() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			result = 274;
		}
		else
		{
			result = Module1.TagValueGetAsString(value, index, pBuffer, nBufSize, bRegionalFormat);
		}
		return result;
	}

	/// <summary>
	/// A null string pointer or an unknown handle yields 274 before any conversion. Otherwise the
	/// ANSI text is converted, and the string ValueSetAs overload looks the handle up again and
	/// applies its index rules.
	/// </summary>
	internal unsafe static short ValueSetAsString(CSA.CSATagValueCache* r, int hVal, int index, sbyte* pBuffer)
	{
		string text = null;
		short result;
		if (pBuffer == null || !Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).ContainsHandle(hVal))
		{
			Logger.Write("CSATagValueCache::ValueSetAsString() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			result = 274;
		}
		else
		{
			text = Module1.ToManagedString(pBuffer);
			result = Module1.ValueSetAs(r, hVal, index, text);
		}
		return result;
	}

	/// <summary>
	/// An unknown handle gives result 0 with 274 in *error; a known handle goes to
	/// TagValueGetAsInt, which applies the quality and index checks.
	/// </summary>
	internal unsafe static int ValueGetAsInt(CSA.CSATagValueCache* r, int hVal, int index, short* error)
	{
		TagValue value = default(TagValue);
		bool flag = Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value);
		int result;
		if (!flag)
		{
			Logger.Write("CSATagValueCache::ValueGetAsInt() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			if (error != null)
			{
				*error = 274;
			}
			result = 0;
		}
		else
		{
			result = Module1.TagValueGetAsInt(value, index, error);
		}
		return result;
	}

	/// <summary>
	/// Each typed setter delegates to the ValueSetAs overload chosen by the static type of val, so
	/// an int caller always reaches the int overload whatever type the stored value has.
	/// </summary>
	internal unsafe static short ValueSetAsInt(CSA.CSATagValueCache* r, int hVal, int index, int val)
	{
		return Module1.ValueSetAs(r, hVal, index, val);
	}

	internal unsafe static uint ValueGetAsULong(CSA.CSATagValueCache* r, int hVal, int index, short* error)
	{
		TagValue value = default(TagValue);
		bool flag = Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value);
		uint result;
		if (!flag)
		{
			Logger.Write("CSATagValueCache::ValueGetAsULong() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			if (error != null)
			{
				*error = 274;
			}
			result = 0u;
		}
		else
		{
			result = Module1.TagValueGetAsULong(value, index, error);
		}
		return result;
	}

	internal unsafe static short ValueSetAsULong(CSA.CSATagValueCache* r, int hVal, int index, uint val)
	{
		return Module1.ValueSetAs(r, hVal, index, val);
	}

	internal unsafe static double ValueGetAsDouble(CSA.CSATagValueCache* r, int hVal, int index, short* error)
	{
		TagValue value = default(TagValue);
		bool flag = Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value);
		double result;
		if (!flag)
		{
			Logger.Write("CSATagValueCache::ValueGetAsDouble() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			if (error != null)
			{
				*error = 274;
			}
			result = 0.0;
		}
		else
		{
			result = Module1.TagValueGetAsDouble(value, index, error);
		}
		return result;
	}

	internal unsafe static short ValueSetAsDouble(CSA.CSATagValueCache* r, int hVal, int index, double val)
	{
		return Module1.ValueSetAs(r, hVal, index, val);
	}

	internal unsafe static short ValueSetAsBool(CSA.CSATagValueCache* r, int hVal, int index, [MarshalAs(UnmanagedType.U1)] bool val)
	{
		return Module1.ValueSetAs(r, hVal, index, val);
	}

	internal unsafe static short ValueSetAsULongLong(CSA.CSATagValueCache* r, int hVal, int index, ulong val)
	{
		return Module1.ValueSetAs(r, hVal, index, val);
	}

	/// <summary>
	/// Rejects negative or unknown handles with 274. Otherwise it allocates a second table entry
	/// holding a TagValue built from the same Value, quality and three timestamps, and the two
	/// entries are then freed independently. Example: copying handle 3 into new slot 8 returns 8
	/// with *error 0; an allocation failure returns -1 with 256.
	/// </summary>
	internal unsafe static int ValueCopy(CSA.CSATagValueCache* r, int hVal, short* error)
	{
		TagValue value = default(TagValue);
		bool flag = Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value);
		int result;
		if (hVal < 0 || !flag)
		{
			if (error != null)
			{
				*error = 274;
			}
			result = -1;
		}
		else
		{
			int handle = Module1.ValueCreate(r, error);
			if (handle < 0)
			{
				if (error != null)
				{
					*error = 256;
				}
				result = -1;
			}
			else
			{
				Timestamp valueTimestamp = value.ValueTimestamp;
				Timestamp qualityTimestamp = value.QualityTimestamp;
				Timestamp timestamp = value.Timestamp;
				Quality quality = value.Quality;
				TagValue copy = new TagValue(value.Value, quality, timestamp, qualityTimestamp, valueTimestamp);
				Module1.ValueStore(r, handle, copy);
				if (error != null)
				{
					*error = 0;
				}
				result = handle;
			}
		}
		return result;
	}

	/// <summary>
	/// Writes the raw QualityValue into *pVal and returns 0; an unknown handle returns 274 and
	/// leaves *pVal unchanged.
	/// </summary>
	internal unsafe static short ValueGetQuality(CSA.CSATagValueCache* r, int hVal, int index, ulong* pVal)
	{
		TagValue value = default(TagValue);
		bool flag = Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value);
		short result;
		if (!flag)
		{
			Logger.Write("CSATagValueCache::QualityGetAsByteString() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			result = 274;
		}
		else
		{
			Quality quality = value.Quality;
			*pVal = quality.QualityValue;
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// The Timestamp is converted to long and then cast to ulong, so the caller receives the same
	/// 64 bits without range checking.
	/// </summary>
	internal unsafe static short ValueGetTimestamp(CSA.CSATagValueCache* r, int hVal, int index, ulong* pVal)
	{
		TagValue value = default(TagValue);
		bool flag = Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value);
		short result;
		if (!flag)
		{
			Logger.Write("CSATagValueCache::QualityGetAsByteString() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			result = 274;
		}
		else
		{
			*pVal = (ulong)(long)value.Timestamp;
			result = 0;
		}
		return result;
	}

	internal unsafe static short ValueGetQualityTimestamp(CSA.CSATagValueCache* r, int hVal, int index, ulong* pVal)
	{
		TagValue value = default(TagValue);
		bool flag = Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value);
		short result;
		if (!flag)
		{
			Logger.Write("CSATagValueCache::QualityGetAsByteString() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			result = 274;
		}
		else
		{
			*pVal = (ulong)(long)value.QualityTimestamp;
			result = 0;
		}
		return result;
	}

	internal unsafe static short ValueGetValueTimestamp(CSA.CSATagValueCache* r, int hVal, int index, ulong* pVal)
	{
		TagValue value = default(TagValue);
		bool flag = Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value);
		short result;
		if (!flag)
		{
			Logger.Write("CSATagValueCache::QualityGetAsByteString() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			result = 274;
		}
		else
		{
			*pVal = (ulong)(long)value.ValueTimestamp;
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// Marshal.PtrToStringAnsi returns null for a null pointer, which is why callers that need text
	/// test the pointer first, as ValueSetAsString and MakeTagReference do.
	/// </summary>
	internal unsafe static string ToManagedString(sbyte* unMan)
	{
		string result = Marshal.PtrToStringAnsi((IntPtr)(void*)unMan);
		return result;
	}

	/// <summary>
	/// Takes the error from the value's quality, and returns the PSI value even when that quality
	/// is bad, so a non-null result can come with a nonzero *error. A missing value with good
	/// quality is logged and reported as 256; a missing value with bad quality reports the quality
	/// error.
	/// </summary>
	internal unsafe static IPSIValue TagValueAsPSIValue(TagValue tagValue, short* error)
	{
		short errorFromQuality = Module1.ErrorFromQuality(tagValue.Quality);
		IPSIValue iPSIValue = tagValue.Value;
		IPSIValue result;
		if (iPSIValue == null)
		{
			if (0 == errorFromQuality)
			{
				Logger.Write("CSAUtils::TagValueAsPSIValue() - Illegal operation no internal value but quality good", 0, TraceEventType.Warning, "CSAToPSI");
				if (error != null)
				{
					*error = 256;
				}
			}
			else if (error != null)
			{
				*error = errorFromQuality;
			}
			result = null;
		}
		else
		{
			if (error != null)
			{
				*error = errorFromQuality;
			}
			result = iPSIValue;
		}
		return result;
	}

	/// <summary>
	/// Maps the value's TypeCode onto the flat type set: Boolean, Char and the integer types up to
	/// Int32 become Integer, UInt32 becomes UnsignedLong, Single and Double become Real, and String
	/// stays String. Any other code, such as Int64, is left as None, and a missing value gives
	/// Invalid.
	/// </summary>
	internal static CSAValueType GetValueType(TagValue tagValue)
	{
		CSAValueType result;
		if (tagValue.Value != null)
		{
			TypeCode typeInformation = tagValue.Value.TypeInformation;
			CSAValueType cSAValueType = CSAValueType.None;
			switch (typeInformation)
			{
			case TypeCode.Boolean:
			case TypeCode.Char:
			case TypeCode.SByte:
			case TypeCode.Byte:
			case TypeCode.Int16:
			case TypeCode.UInt16:
			case TypeCode.Int32:
				cSAValueType = CSAValueType.Integer;
				break;
			case TypeCode.UInt32:
				cSAValueType = CSAValueType.UnsignedLong;
				break;
			case TypeCode.Single:
			case TypeCode.Double:
				cSAValueType = CSAValueType.Real;
				break;
			case TypeCode.String:
				cSAValueType = CSAValueType.String;
				break;
			}
			result = cSAValueType;
		}
		else
		{
			result = CSAValueType.Invalid;
		}
		return result;
	}

	/// <summary>
	/// Runs the quality check first, then CheckIndex on the possibly null value, and an index error
	/// overwrites the quality error in *error. The result stays 0 unless the index is valid and a
	/// value exists. Example: bad quality with a valid index returns the converted number together
	/// with the quality code.
	/// </summary>
	internal unsafe static int TagValueGetAsInt(TagValue tagValue, int index, short* error)
	{
		IPSIValue iPSIValue = null;
		iPSIValue = Module1.TagValueAsPSIValue(tagValue, error);
		short indexError = Module1.CheckIndex(iPSIValue, index);
		int result = 0;
		if (indexError == 0)
		{
			if (iPSIValue != null)
			{
				result = iPSIValue.GetAsInt32(index);
			}
		}
		else if (error != null)
		{
			*error = indexError;
		}
		return result;
	}

	/// <summary>
	/// Follows TagValueGetAsInt step for step, reading through GetAsUInt32 and defaulting to 0u.
	/// </summary>
	internal unsafe static uint TagValueGetAsULong(TagValue tagValue, int index, short* error)
	{
		IPSIValue iPSIValue = null;
		iPSIValue = Module1.TagValueAsPSIValue(tagValue, error);
		short indexError = Module1.CheckIndex(iPSIValue, index);
		uint result = 0u;
		if (indexError == 0)
		{
			if (iPSIValue != null)
			{
				result = iPSIValue.GetAsUInt32(index);
			}
		}
		else if (error != null)
		{
			*error = indexError;
		}
		return result;
	}

	/// <summary>
	/// Follows TagValueGetAsInt step for step, reading through GetAsDouble and defaulting to 0.0.
	/// </summary>
	internal unsafe static double TagValueGetAsDouble(TagValue tagValue, int index, short* error)
	{
		IPSIValue iPSIValue = null;
		iPSIValue = Module1.TagValueAsPSIValue(tagValue, error);
		short indexError = Module1.CheckIndex(iPSIValue, index);
		double result = 0.0;
		if (indexError == 0)
		{
			if (iPSIValue != null)
			{
				result = iPSIValue.GetAsDouble(index);
			}
		}
		else if (error != null)
		{
			*error = indexError;
		}
		return result;
	}

	/// <summary>
	/// Booleans always format as "1" or "0" whatever the culture. Other types use the current
	/// culture when bRegionalFormat is nonzero and the invariant culture otherwise, so 1234.5 may
	/// read "1234,5" regionally but always reads "1234.5" invariantly. A null value writes nothing,
	/// leaving the buffer as it was.
	/// </summary>
	internal unsafe static void PSIValueToBuffer(IPSIValue psiValue, int index, sbyte* pBuffer, int nBufSize, byte bRegionalFormat)
	{
		string text = null;
		if (psiValue != null)
		{
			if (psiValue.GetTypeCode() == TypeCode.Boolean)
			{
				text = (psiValue.GetAsBoolean(index) ? "1" : "0");
			}
			else if (bRegionalFormat != 0)
			{
				text = psiValue.GetAsString(index);
			}
			else
			{
				text = psiValue.GetAsString(index, CultureInfo.InvariantCulture);
			}
		}
		if (text != null)
		{
			Module1.CopyToBuffer(text, pBuffer, nBufSize);
		}
	}

	/// <summary>
	/// Root for the TagValue table stored at byte offset 4 of each CSATagValueCache; every Value
	/// method reaches the table through TagValueTableRootGet.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static TagValueTableRoot* TagValueTableRootInit(TagValueTableRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void TagValueTableRootFree(TagValueTableRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static TagValueTableRoot* TagValueTableRootSet(TagValueTableRoot* r, TableInt<TagValue> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static TableInt<TagValue> TagValueTableRootGet(TagValueTableRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (TableInt<TagValue>)handle.Target;
	}

	/// <summary>
	/// Applies a string to a value entry. With no value yet, index 0 creates a scalar of this
	/// overload's type with GoodGeneral quality and timestamp zero, and a positive index returns
	/// 256. A scalar accepts only index 0 and is rebuilt in its existing type through
	/// PSIValueFactory, keeping its quality and all three timestamps. An array gets a new array
	/// with the element at index replaced, and a scalar with any other index returns 274.
	/// </summary>
	internal unsafe static short ValueSetAs(CSA.CSATagValueCache* r, int hVal, int index, string val)
	{
		TagValue value = default(TagValue);
		if (!Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value))
		{
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		IPSIValue iPSIValue = value.Value;
		try
		{
			if (iPSIValue == null && index == 0)
			{
				Timestamp timestamp = new Timestamp(0L);
				Module1.ValueStore(r, hVal, new TagValue(new PSIValue<string>(val), Quality.GoodGeneral, timestamp));
				return 0;
			}
			if (iPSIValue == null && index > 0)
			{
				return 256;
			}
			if (!iPSIValue.IsArray && index == 0)
			{
				Timestamp valueTimestamp = value.ValueTimestamp;
				Timestamp qualityTimestamp = value.QualityTimestamp;
				Timestamp timestamp2 = value.Timestamp;
				Quality quality = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val), quality, timestamp2, qualityTimestamp, valueTimestamp));
				return 0;
			}
			if (iPSIValue.IsArray)
			{
				int[] indices = new int[1] { index };
				Timestamp valueTimestamp2 = value.ValueTimestamp;
				Timestamp qualityTimestamp2 = value.QualityTimestamp;
				Timestamp timestamp3 = value.Timestamp;
				Quality quality2 = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValueArray(iPSIValue, indices, PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val)), quality2, timestamp3, qualityTimestamp2, valueTimestamp2));
				return 0;
			}
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		catch (IndexOutOfRangeException ex)
		{
			// Failures are sorted by exception type: an index outside the array returns 259, an
			// OverflowException during conversion returns 257, and any other exception returns
			// 256; each is logged as critical.
			Logger.Write(ex, 0, TraceEventType.Critical, "CSAToPSI");
			return 259;
		}
		catch (OverflowException ex2)
		{
			Logger.Write(ex2, 0, TraceEventType.Critical, "CSAToPSI");
			return 257;
		}
		catch (Exception ex3)
		{
			Logger.Write(ex3, 0, TraceEventType.Critical, "CSAToPSI");
			return 256;
		}
	}

	/// <summary>
	/// Follows the string overload step for step; only the type of a brand-new scalar differs, here
	/// PSIValue&lt;int&gt;. Example: setting 5 at index 0 on an existing Double scalar rebuilds it
	/// through CreatePSIValue with the Double type code and keeps its old quality.
	/// </summary>
	internal unsafe static short ValueSetAs(CSA.CSATagValueCache* r, int hVal, int index, int val)
	{
		TagValue value = default(TagValue);
		if (!Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value))
		{
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		IPSIValue iPSIValue = value.Value;
		try
		{
			if (iPSIValue == null && index == 0)
			{
				Timestamp timestamp = new Timestamp(0L);
				Module1.ValueStore(r, hVal, new TagValue(new PSIValue<int>(val), Quality.GoodGeneral, timestamp));
				return 0;
			}
			if (iPSIValue == null && index > 0)
			{
				return 256;
			}
			if (!iPSIValue.IsArray && index == 0)
			{
				Timestamp valueTimestamp = value.ValueTimestamp;
				Timestamp qualityTimestamp = value.QualityTimestamp;
				Timestamp timestamp2 = value.Timestamp;
				Quality quality = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val), quality, timestamp2, qualityTimestamp, valueTimestamp));
				return 0;
			}
			if (iPSIValue.IsArray)
			{
				int[] indices = new int[1] { index };
				Timestamp valueTimestamp2 = value.ValueTimestamp;
				Timestamp qualityTimestamp2 = value.QualityTimestamp;
				Timestamp timestamp3 = value.Timestamp;
				Quality quality2 = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValueArray(iPSIValue, indices, PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val)), quality2, timestamp3, qualityTimestamp2, valueTimestamp2));
				return 0;
			}
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		catch (IndexOutOfRangeException ex)
		{
			Logger.Write(ex, 0, TraceEventType.Critical, "CSAToPSI");
			return 259;
		}
		catch (OverflowException ex2)
		{
			Logger.Write(ex2, 0, TraceEventType.Critical, "CSAToPSI");
			return 257;
		}
		catch (Exception ex3)
		{
			Logger.Write(ex3, 0, TraceEventType.Critical, "CSAToPSI");
			return 256;
		}
	}

	/// <summary>
	/// Same rules as the other ValueSetAs overloads; a brand-new scalar is created as
	/// PSIValue&lt;uint&gt;.
	/// </summary>
	internal unsafe static short ValueSetAs(CSA.CSATagValueCache* r, int hVal, int index, uint val)
	{
		TagValue value = default(TagValue);
		if (!Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value))
		{
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		IPSIValue iPSIValue = value.Value;
		try
		{
			if (iPSIValue == null && index == 0)
			{
				Timestamp timestamp = new Timestamp(0L);
				Module1.ValueStore(r, hVal, new TagValue(new PSIValue<uint>(val), Quality.GoodGeneral, timestamp));
				return 0;
			}
			if (iPSIValue == null && index > 0)
			{
				return 256;
			}
			if (!iPSIValue.IsArray && index == 0)
			{
				Timestamp valueTimestamp = value.ValueTimestamp;
				Timestamp qualityTimestamp = value.QualityTimestamp;
				Timestamp timestamp2 = value.Timestamp;
				Quality quality = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val), quality, timestamp2, qualityTimestamp, valueTimestamp));
				return 0;
			}
			if (iPSIValue.IsArray)
			{
				int[] indices = new int[1] { index };
				Timestamp valueTimestamp2 = value.ValueTimestamp;
				Timestamp qualityTimestamp2 = value.QualityTimestamp;
				Timestamp timestamp3 = value.Timestamp;
				Quality quality2 = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValueArray(iPSIValue, indices, PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val)), quality2, timestamp3, qualityTimestamp2, valueTimestamp2));
				return 0;
			}
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		catch (IndexOutOfRangeException ex)
		{
			Logger.Write(ex, 0, TraceEventType.Critical, "CSAToPSI");
			return 259;
		}
		catch (OverflowException ex2)
		{
			Logger.Write(ex2, 0, TraceEventType.Critical, "CSAToPSI");
			return 257;
		}
		catch (Exception ex3)
		{
			Logger.Write(ex3, 0, TraceEventType.Critical, "CSAToPSI");
			return 256;
		}
	}

	/// <summary>
	/// Same rules as the other ValueSetAs overloads; a brand-new scalar is PSIValue&lt;double&gt;,
	/// and if converting into an existing narrower type throws OverflowException the result is 257.
	/// </summary>
	internal unsafe static short ValueSetAs(CSA.CSATagValueCache* r, int hVal, int index, double val)
	{
		TagValue value = default(TagValue);
		if (!Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value))
		{
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		IPSIValue iPSIValue = value.Value;
		try
		{
			if (iPSIValue == null && index == 0)
			{
				Timestamp timestamp = new Timestamp(0L);
				Module1.ValueStore(r, hVal, new TagValue(new PSIValue<double>(val), Quality.GoodGeneral, timestamp));
				return 0;
			}
			if (iPSIValue == null && index > 0)
			{
				return 256;
			}
			if (!iPSIValue.IsArray && index == 0)
			{
				Timestamp valueTimestamp = value.ValueTimestamp;
				Timestamp qualityTimestamp = value.QualityTimestamp;
				Timestamp timestamp2 = value.Timestamp;
				Quality quality = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val), quality, timestamp2, qualityTimestamp, valueTimestamp));
				return 0;
			}
			if (iPSIValue.IsArray)
			{
				int[] indices = new int[1] { index };
				Timestamp valueTimestamp2 = value.ValueTimestamp;
				Timestamp qualityTimestamp2 = value.QualityTimestamp;
				Timestamp timestamp3 = value.Timestamp;
				Quality quality2 = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValueArray(iPSIValue, indices, PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val)), quality2, timestamp3, qualityTimestamp2, valueTimestamp2));
				return 0;
			}
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		catch (IndexOutOfRangeException ex)
		{
			Logger.Write(ex, 0, TraceEventType.Critical, "CSAToPSI");
			return 259;
		}
		catch (OverflowException ex2)
		{
			Logger.Write(ex2, 0, TraceEventType.Critical, "CSAToPSI");
			return 257;
		}
		catch (Exception ex3)
		{
			Logger.Write(ex3, 0, TraceEventType.Critical, "CSAToPSI");
			return 256;
		}
	}

	/// <summary>
	/// Same rules as the other ValueSetAs overloads; a brand-new scalar is PSIValue&lt;bool&gt;,
	/// which GetValueType later reports as Integer.
	/// </summary>
	internal unsafe static short ValueSetAs(CSA.CSATagValueCache* r, int hVal, int index, [MarshalAs(UnmanagedType.U1)] bool val)
	{
		TagValue value = default(TagValue);
		if (!Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value))
		{
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		IPSIValue iPSIValue = value.Value;
		try
		{
			if (iPSIValue == null && index == 0)
			{
				Timestamp timestamp = new Timestamp(0L);
				Module1.ValueStore(r, hVal, new TagValue(new PSIValue<bool>(val), Quality.GoodGeneral, timestamp));
				return 0;
			}
			if (iPSIValue == null && index > 0)
			{
				return 256;
			}
			if (!iPSIValue.IsArray && index == 0)
			{
				Timestamp valueTimestamp = value.ValueTimestamp;
				Timestamp qualityTimestamp = value.QualityTimestamp;
				Timestamp timestamp2 = value.Timestamp;
				Quality quality = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val), quality, timestamp2, qualityTimestamp, valueTimestamp));
				return 0;
			}
			if (iPSIValue.IsArray)
			{
				int[] indices = new int[1] { index };
				Timestamp valueTimestamp2 = value.ValueTimestamp;
				Timestamp qualityTimestamp2 = value.QualityTimestamp;
				Timestamp timestamp3 = value.Timestamp;
				Quality quality2 = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValueArray(iPSIValue, indices, PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val)), quality2, timestamp3, qualityTimestamp2, valueTimestamp2));
				return 0;
			}
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		catch (IndexOutOfRangeException ex)
		{
			Logger.Write(ex, 0, TraceEventType.Critical, "CSAToPSI");
			return 259;
		}
		catch (OverflowException ex2)
		{
			Logger.Write(ex2, 0, TraceEventType.Critical, "CSAToPSI");
			return 257;
		}
		catch (Exception ex3)
		{
			Logger.Write(ex3, 0, TraceEventType.Critical, "CSAToPSI");
			return 256;
		}
	}

	/// <summary>
	/// Same rules as the other ValueSetAs overloads; a brand-new scalar is created as
	/// PSIValue&lt;ulong&gt;.
	/// </summary>
	internal unsafe static short ValueSetAs(CSA.CSATagValueCache* r, int hVal, int index, ulong val)
	{
		TagValue value = default(TagValue);
		if (!Module1.TagValueTableRootGet((TagValueTableRoot*)((byte*)r + 4)).TryGetValue(hVal, out value))
		{
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		IPSIValue iPSIValue = value.Value;
		try
		{
			if (iPSIValue == null && index == 0)
			{
				Timestamp timestamp = new Timestamp(0L);
				Module1.ValueStore(r, hVal, new TagValue(new PSIValue<ulong>(val), Quality.GoodGeneral, timestamp));
				return 0;
			}
			if (iPSIValue == null && index > 0)
			{
				return 256;
			}
			if (!iPSIValue.IsArray && index == 0)
			{
				Timestamp valueTimestamp = value.ValueTimestamp;
				Timestamp qualityTimestamp = value.QualityTimestamp;
				Timestamp timestamp2 = value.Timestamp;
				Quality quality = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val), quality, timestamp2, qualityTimestamp, valueTimestamp));
				return 0;
			}
			if (iPSIValue.IsArray)
			{
				int[] indices = new int[1] { index };
				Timestamp valueTimestamp2 = value.ValueTimestamp;
				Timestamp qualityTimestamp2 = value.QualityTimestamp;
				Timestamp timestamp3 = value.Timestamp;
				Quality quality2 = value.Quality;
				Module1.ValueStore(r, hVal, new TagValue(PSIValueFactory.CreatePSIValueArray(iPSIValue, indices, PSIValueFactory.CreatePSIValue(iPSIValue.TypeInformation, val)), quality2, timestamp3, qualityTimestamp2, valueTimestamp2));
				return 0;
			}
			Logger.Write("CSATagValueCache::ValueSetAs<T>() - Invalid Argument", 0, TraceEventType.Warning, "CSAToPSI");
			return 274;
		}
		catch (IndexOutOfRangeException ex)
		{
			Logger.Write(ex, 0, TraceEventType.Critical, "CSAToPSI");
			return 259;
		}
		catch (OverflowException ex2)
		{
			Logger.Write(ex2, 0, TraceEventType.Critical, "CSAToPSI");
			return 257;
		}
		catch (Exception ex3)
		{
			Logger.Write(ex3, 0, TraceEventType.Critical, "CSAToPSI");
			return 256;
		}
	}

	/// <summary>
	/// The IClient is held through the ClientRoot at byte offset 8 of CSAToPSI.
	/// </summary>
	internal unsafe static IClient GetClient(CSA.CSAToPSI* r)
	{
		return Module1.ClientRootGet((ClientRoot*)((byte*)r + 8));
	}

	/// <summary>
	/// Returns the static currentToPsi; OnRemoteTagAdded relies on it because its event arguments
	/// carry no instance pointer.
	/// </summary>
	internal unsafe static CSA.CSAToPSI* GetInstance()
	{
		return Module1.currentToPsi;
	}

	/// <summary>
	/// Writes zero into the byte at offset 72 of the instance currentToPsi points to.
	/// </summary>
	internal unsafe static void MarkNormalExit()
	{
		*(sbyte*)((byte*)Module1.currentToPsi + 72) = 0;
	}

	/// <summary>
	/// sessionInstance is the IntPtr of a GCHandle; its target is cast to SessionProxy, and the
	/// inner Session goes to the overload that takes a session object. The handle is only read
	/// here, not freed.
	/// </summary>
	internal unsafe static short ClusterAddSession(CSA.CSAToPSI* r, sbyte* sClusterName, void* sessionInstance, ClusterServiceType type)
	{
		SessionProxy sessionProxy = null;
		GCHandle gCHandle = GCHandle.FromIntPtr(new IntPtr(sessionInstance));
		sessionProxy = (SessionProxy)gCHandle.Target;
		return Module1.ClusterAddSession(r, sClusterName, sessionProxy.Session, type);
	}

	/// <summary>
	/// Reads the LicensedTags pointer stored at byte offset 68 of CSAToPSI and returns its running
	/// point total.
	/// </summary>
	internal unsafe static int GetPointCount(CSA.CSAToPSI* r)
	{
		return Module1.LicensedTagsPointCount(*(CSA.LicensedTags**)((byte*)r + 68));
	}

	/// <summary>
	/// Starts an enumeration over either every counted point or only the frame map, depending on
	/// getAllPoints being nonzero, fills e2 with the first entry and returns e2.
	/// </summary>
	internal unsafe static LICENSED_POINT* GetLicensedPoints(CSA.CSAToPSI* r, LICENSED_POINT* e2, byte getAllPoints)
	{
		bool getAllPoints2 = getAllPoints != 0;
		Module1.LicensedTagsGetPoints(*(CSA.LicensedTags**)((byte*)r + 68), e2, getAllPoints2);
		return e2;
	}

	/// <summary>
	/// Advances the enumerator stored by GetLicensedPoints and writes the next entry into e2.
	/// </summary>
	internal unsafe static LICENSED_POINT* GetNextLicensedPoint(CSA.CSAToPSI* r, LICENSED_POINT* e2)
	{
		Module1.LicensedTagsNextPoint(*(CSA.LicensedTags**)((byte*)r + 68), e2);
		return e2;
	}

	internal static void OnTagReadCompleted(Task<TagValue> task)
	{
	}

	internal static void OnTagWriteCompleted(Task<TagWriteStatus, IList<PSIAttribute>> task)
	{
	}

	/// <summary>
	/// Builds a diagnostic line for a subscription handle, printing the handle in hex, so 255 gives
	/// "SubID=0xFF". An unknown handle names the failed table lookup, a subscription without a tag
	/// reference is described as a constant with its TagValue, and any other prints its tag
	/// reference.
	/// </summary>
	internal unsafe static string DescribeSubscription(CSA.CSAToPSI* r, int hSubs)
	{
		string text = null;
		TagReference tagReference = null;
		SubscriptionProxy value = null;
		bool flag = Module1.SubscriptionTableRootGet((SubscriptionTableRoot*)((byte*)r + 52)).TryGetValue(hSubs, out value);
		string result;
		if (!flag)
		{
			text = string.Format("Tag=<unknown>: SubscriptionProxy object not found in m_subsTable due to invalid SubID=0x{0:X}", hSubs);
			result = text;
		}
		else
		{
			tagReference = ((BaseSubscription)value).TagElemRef;
			if (tagReference == null)
			{
				TagValue value2 = ((BaseSubscription)value).Value;
				text = string.Format("a constant with SubID=0x{0:X} and TagValue: {1} ", hSubs, value2);
			}
			else
			{
				text = string.Format("Tag={0} SubID=0x{1:X}", tagReference.ToString(), hSubs);
			}
			result = text;
		}
		return result;
	}

	/// <summary>
	/// Keeps the cluster name only when more than one cluster is registered in the map at offset 56
	/// and a name pointer was passed. Example: with a single cluster "A", asking for "A" and "T"
	/// yields a reference with cluster "" and tag "T".
	/// </summary>
	internal unsafe static TagReference MakeTagReference(CSA.CSAToPSI* r, sbyte* sClusterName, sbyte* sTagName)
	{
		string text = null;
		string tagName = null;
		text = "";
		if (Module1.ClusterMapRootGet((ClusterMapRoot*)((byte*)r + 56)).Count > 1 && sClusterName != null)
		{
			text = Module1.ToManagedString(sClusterName);
		}
		tagName = Module1.ToManagedString(sTagName);
		return new TagReference(text, tagName);
	}

	/// <summary>
	/// Handles a remote-tag-added event by fetching the tag without licence counting, then calling
	/// Resolve and Unresolve on it in turn.
	/// </summary>
	internal unsafe static void OnRemoteTagAdded(RemoteTagAddedEventArgs args)
	{
		ITag tag = null;
		TagReference reference = null;
		CSA.CSAToPSI* instance = Module1.GetInstance();
		reference = args.Reference;
		tag = Module1.GetTag(instance, reference, false);
		tag.Resolve();
		tag.Unresolve();
	}

	/// <summary>
	/// A tag with no cluster name goes first to the local resolver at offset 12, and is counted
	/// only when mustCount is set and a tag is found. If that finds nothing, or a cluster is named,
	/// a RemoteTagProxy is taken from or added to the map at offset 24, built on the task queue at
	/// 16 and the client at 8, and passed to LicensedTagsAddTag with mustCount. One proxy per
	/// reference is reused across calls.
	/// </summary>
	internal unsafe static ITag GetTag(CSA.CSAToPSI* r, TagReference tagRef, [MarshalAs(UnmanagedType.U1)] bool mustCount)
	{
		RemoteTagProxy value = null;
		ITag tag = null;
		LocalTag localTag = null;
		if (!tagRef.HasClusterName)
		{
			localTag = Module1.LocalTagResolverRootGet((LocalTagResolverRoot*)((byte*)r + 12)).ResolveTag(tagRef);
			if (mustCount && localTag != null)
			{
				Module1.LicensedTagsAddLocalTag(*(CSA.LicensedTags**)((byte*)r + 68), localTag);
			}
			tag = localTag;
		}
		if (tag == null)
		{
			value = null;
			if (!Module1.RemoteTagMapRootGet((RemoteTagMapRoot*)((byte*)r + 24)).TryGetValue(tagRef, out value))
			{
				value = new RemoteTagProxy(Module1.TaskQueueRootGet((TaskQueueRoot*)((byte*)r + 16)), tagRef, Module1.ClientRootGet((ClientRoot*)((byte*)r + 8)));
				Module1.RemoteTagMapRootGet((RemoteTagMapRoot*)((byte*)r + 24)).Add(tagRef, value);
			}
			Module1.LicensedTagsAddTag(*(CSA.LicensedTags**)((byte*)r + 68), value, mustCount);
			tag = value;
		}
		return tag;
	}

	/// <summary>
	/// A local tag counts as one point, or as its ArraySize when its data type is an array; a null
	/// data type counts as one.
	/// </summary>
	internal unsafe static void LicensedTagsAddLocalTag(CSA.LicensedTags* r, LocalTag localTag)
	{
		TypeDescriptor dataType = ((BaseTag)localTag).DataType;
		int num = 1;
		if (dataType != null && dataType.IsArray)
		{
			num = dataType.ArraySize;
		}
		Module1.LicensedTagsAddPoints(r, ((BaseTag)localTag).Reference, num);
	}

	/// <summary>
	/// Keeps the highest point count seen for each tag. A first sighting adds the whole count to
	/// the total at offset 20, a larger later count adds only the difference, and an equal or
	/// smaller count changes nothing. Example: 10, then 25, then 5 for the same tag leaves the
	/// total at 25. Each increase is also recorded in the frame map.
	/// </summary>
	internal unsafe static void LicensedTagsAddPoints(CSA.LicensedTags* r, TagReference tagRef, int pointCount)
	{
		int current = 0;
		bool found = Module1.PointCountMapRootGet((PointCountMapRoot*)((byte*)r + 8)).TryGetValue(tagRef, out current);
		if (!found)
		{
			Module1.PointCountMapRootGet((PointCountMapRoot*)((byte*)r + 8)).Add(tagRef, pointCount);
			*(int*)((byte*)r + 20) = *(int*)((byte*)r + 20) + pointCount;
			Module1.LicensedTagsSetFramePoints(r, tagRef, pointCount);
		}
		else if (pointCount > current)
		{
			Module1.PointCountMapRootGet((PointCountMapRoot*)((byte*)r + 8))[tagRef] = pointCount;
			*(int*)((byte*)r + 20) = *(int*)((byte*)r + 20) + (pointCount - current);
			Module1.LicensedTagsSetFramePoints(r, tagRef, pointCount);
		}
	}

	/// <summary>
	/// Writes into the second map, at offset 12, through the indexer, which adds the tag's entry or
	/// overwrites it.
	/// </summary>
	internal unsafe static void LicensedTagsSetFramePoints(CSA.LicensedTags* r, TagReference tagRef, int pointCount)
	{
		Module1.PointCountMapRootGet((PointCountMapRoot*)((byte*)r + 12))[tagRef] = pointCount;
	}

	internal unsafe static void LicensedTagsAdd(CSA.LicensedTags* r, TagReference tagRef, int pointCount)
	{
		Module1.LicensedTagsAddPoints(r, tagRef, pointCount);
	}

	/// <summary>
	/// The total is kept up to date by LicensedTagsAddPoints rather than summed on request.
	/// </summary>
	internal unsafe static int LicensedTagsPointCount(CSA.LicensedTags* r)
	{
		return *(int*)((byte*)r + 20);
	}

	/// <summary>
	/// Picks the map at offset 8 for all points or offset 12 for frame points, stores its
	/// enumerator boxed in the handle at offset 16, and fills s with the first entry via
	/// LicensedTagsNextPoint. Adding points to the chosen dictionary while this enumeration is open
	/// makes its next MoveNext throw InvalidOperationException, as Dictionary enumerators do.
	/// </summary>
	internal unsafe static LICENSED_POINT* LicensedTagsGetPoints(CSA.LicensedTags* r, LICENSED_POINT* s, [MarshalAs(UnmanagedType.U1)] bool getAllPoints)
	{
		if (getAllPoints)
		{
			Dictionary<TagReference, int>.Enumerator enumerator = Module1.PointCountMapRootGet((PointCountMapRoot*)((byte*)r + 8)).GetEnumerator();
			Module1.PointCountEnumeratorRootSet((PointCountEnumeratorRoot*)((byte*)r + 16), enumerator);
		}
		else
		{
			Dictionary<TagReference, int>.Enumerator enumerator = Module1.PointCountMapRootGet((PointCountMapRoot*)((byte*)r + 12)).GetEnumerator();
			Module1.PointCountEnumeratorRootSet((PointCountEnumeratorRoot*)((byte*)r + 16), enumerator);
		}
		Module1.LicensedTagsNextPoint(r, s);
		return s;
	}

	/// <summary>
	/// *result is preset to TagBrowseSession.InvalidRecordCount, so an unknown session still leaves
	/// a defined value. The method returns 256 for an unknown session or when the session reports
	/// that same invalid count, and 0 otherwise.
	/// </summary>
	internal unsafe static short VarTagBrowseNumRecords(CSA.CSAToPSI* r, int sessionHandle, int* result)
	{
		TagBrowseProxy value = null;
		*result = TagBrowseSession.InvalidRecordCount;
		short status;
		if (Module1.TagBrowseSessionMapRootGet((TagBrowseSessionMapRoot*)((byte*)r + 60)).TryGetValue(sessionHandle, out value))
		{
			*result = value.RecordCount;
			status = (short)((*result == TagBrowseSession.InvalidRecordCount) ? 256 : 0);
		}
		else
		{
			status = 256;
		}
		return status;
	}

	/// <summary>
	/// An unknown session gives 410 and an unknown field name 414; the name is lowercased before
	/// lookup in TagBrowseField.IdLookup. GetField errors are mapped by TagBrowseErrorToCode and
	/// leave the buffer as it was. On success only element 0 is formatted into fieldValue, and an
	/// index failure clears the buffer and returns that index error.
	/// </summary>
	internal unsafe static short VarTagBrowseGetField(CSA.CSAToPSI* r, int sessionHandle, sbyte* fieldName, sbyte* fieldValue, short fieldValueBufSize, byte bRegionalFormat)
	{
		IPSIValue value = null;
		TagBrowseProxy browseProxy = null;
		short errorCode;
		if (Module1.TagBrowseSessionMapRootGet((TagBrowseSessionMapRoot*)((byte*)r + 60)).TryGetValue(sessionHandle, out browseProxy))
		{
			string text = Module1.ToManagedString(fieldName);
			TagBrowseFieldId fieldId;
			if (!TagBrowseField.IdLookup.TryGetValue(text.ToLower(), out fieldId))
			{
				errorCode = 414;
			}
			else
			{
				errorCode = 0;
				TagBrowseError field = Module1.TagBrowseErrorOf(browseProxy.GetField(fieldId, out value));
				errorCode = Module1.TagBrowseErrorToCode(field);
				if (errorCode == 0)
				{
					int item = 0;
					short indexError = Module1.CheckIndex(value, item);
					if (indexError == 0)
					{
						Module1.PSIValueToBuffer(value, item, fieldValue, fieldValueBufSize, bRegionalFormat);
					}
					else
					{
						if (fieldValue != null && fieldValueBufSize > 0)
						{
							*fieldValue = 0;
						}
						errorCode = indexError;
					}
				}
			}
		}
		else
		{
			errorCode = 410;
		}
		return errorCode;
	}

	/// <summary>
	/// Several browse errors share a code. NoMoreRecords maps to 0 just like None, so an exhausted
	/// browse is not an error at this level, and any value not listed maps to 256.
	/// </summary>
	internal static short TagBrowseErrorToCode(TagBrowseError error)
	{
		switch (error)
		{
		case TagBrowseError.None:
			return 0;
		case TagBrowseError.UnexpectedError:
			return 256;
		case TagBrowseError.InvalidSession:
			return 414;
		case TagBrowseError.UnsupportedFieldValue:
			return 274;
		case TagBrowseError.InvalidFieldValue:
			return 274;
		case TagBrowseError.NoMoreRecords:
			return 0;
		case TagBrowseError.BrowseError:
			return 412;
		case TagBrowseError.OperationInProgress:
			return 412;
		case TagBrowseError.UnsupportedOperation:
			return 407;
		case TagBrowseError.InvalidParameter:
			return 256;
		case TagBrowseError.NonExistent:
			return 410;
		case TagBrowseError.InvalidQueryFilter:
			return 403;
		case TagBrowseError.EndOfLine:
			return 256;
		default:
			return 256;
		}
	}

	/// <summary>
	/// Root for the map from TagReference to StatusChangedEventHandler, with the same Init, Set,
	/// Get and Free lifecycle as the other roots.
	/// </summary>
	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static StatusHandlerMapRoot* StatusHandlerMapRootInit(StatusHandlerMapRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void StatusHandlerMapRootFree(StatusHandlerMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static StatusHandlerMapRoot* StatusHandlerMapRootSet(StatusHandlerMapRoot* r, Dictionary<TagReference, StatusChangedEventHandler> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static Dictionary<TagReference, StatusChangedEventHandler> StatusHandlerMapRootGet(StatusHandlerMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (Dictionary<TagReference, StatusChangedEventHandler>)handle.Target;
	}

	/// <summary>
	/// Target performs the same cast as Get.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static Dictionary<TagReference, StatusChangedEventHandler> StatusHandlerMapRootTarget(StatusHandlerMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (Dictionary<TagReference, StatusChangedEventHandler>)handle.Target;
	}

	/// <summary>
	/// Roots for TagReference point-count maps; each LicensedTags record holds two of them, at byte
	/// offsets 8 and 12.
	/// </summary>
	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static PointCountMapRoot* PointCountMapRootInit(PointCountMapRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void PointCountMapRootFree(PointCountMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static PointCountMapRoot* PointCountMapRootSet(PointCountMapRoot* r, Dictionary<TagReference, int> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static Dictionary<TagReference, int> PointCountMapRootGet(PointCountMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (Dictionary<TagReference, int>)handle.Target;
	}

	/// <summary>
	/// Root for the point enumerator at byte offset 16 of LicensedTags. Set stores the enumerator
	/// as an object, so a Dictionary struct enumerator is boxed and then advanced through that box.
	/// </summary>
	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static PointCountEnumeratorRoot* PointCountEnumeratorRootInit(PointCountEnumeratorRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void PointCountEnumeratorRootFree(PointCountEnumeratorRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static PointCountEnumeratorRoot* PointCountEnumeratorRootSet(PointCountEnumeratorRoot* r, IEnumerator<KeyValuePair<TagReference, int>> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static IEnumerator<KeyValuePair<TagReference, int>> PointCountEnumeratorRootGet(PointCountEnumeratorRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (IEnumerator<KeyValuePair<TagReference, int>>)handle.Target;
	}

	/// <summary>
	/// Readers of the client root, used by GetClient and by GetTag when it builds remote proxies.
	/// </summary>
	[SecuritySafeCritical]
	internal unsafe static IClient ClientRootGet(ClientRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (IClient)handle.Target;
	}

	[SecuritySafeCritical]
	internal unsafe static IClient ClientRootTarget(ClientRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (IClient)handle.Target;
	}

	/// <summary>
	/// Root of the local resolver at offset 12 of CSAToPSI, which GetTag consults for tags without
	/// a cluster name.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static LocalTagResolverRoot* LocalTagResolverRootInit(LocalTagResolverRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void LocalTagResolverRootFree(LocalTagResolverRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static LocalTagResolverRoot* LocalTagResolverRootSet(LocalTagResolverRoot* r, LocalTagResolver value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static LocalTagResolver LocalTagResolverRootGet(LocalTagResolverRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (LocalTagResolver)handle.Target;
	}

	/// <summary>
	/// Root of the task queue at offset 16, handed to each new RemoteTagProxy.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static TaskQueueRoot* TaskQueueRootInit(TaskQueueRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void TaskQueueRootFree(TaskQueueRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static TaskQueueRoot* TaskQueueRootSet(TaskQueueRoot* r, ITaskQueue value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static ITaskQueue TaskQueueRootGet(TaskQueueRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (ITaskQueue)handle.Target;
	}

	/// <summary>
	/// Root of the remote proxy cache at offset 24, keyed by TagReference so that each reference
	/// gets one proxy.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static RemoteTagMapRoot* RemoteTagMapRootInit(RemoteTagMapRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void RemoteTagMapRootFree(RemoteTagMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static RemoteTagMapRoot* RemoteTagMapRootSet(RemoteTagMapRoot* r, Dictionary<TagReference, RemoteTagProxy> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static Dictionary<TagReference, RemoteTagProxy> RemoteTagMapRootGet(RemoteTagMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (Dictionary<TagReference, RemoteTagProxy>)handle.Target;
	}

	/// <summary>
	/// Root for a map whose keys and values are both SubsEventBuffer.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static SubsEventBufferMapRoot* SubsEventBufferMapRootInit(SubsEventBufferMapRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void SubsEventBufferMapRootFree(SubsEventBufferMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static SubsEventBufferMapRoot* SubsEventBufferMapRootSet(SubsEventBufferMapRoot* r, Dictionary<CSA.SubsEventBuffer, CSA.SubsEventBuffer> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static Dictionary<CSA.SubsEventBuffer, CSA.SubsEventBuffer> SubsEventBufferMapRootGet(SubsEventBufferMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (Dictionary<CSA.SubsEventBuffer, CSA.SubsEventBuffer>)handle.Target;
	}

	/// <summary>
	/// Roots for one-to-one maps from ITask to buffers; the tag browse variant follows at
	/// TagBrowseTaskMapRootInit.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static AsyncTaskMapRoot* AsyncTaskMapRootInit(AsyncTaskMapRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void AsyncTaskMapRootFree(AsyncTaskMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static AsyncTaskMapRoot* AsyncTaskMapRootSet(AsyncTaskMapRoot* r, DictionaryOneToOne<ITask, CSA.AsyncTaskBuffer> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static DictionaryOneToOne<ITask, CSA.AsyncTaskBuffer> AsyncTaskMapRootGet(AsyncTaskMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (DictionaryOneToOne<ITask, CSA.AsyncTaskBuffer>)handle.Target;
	}

	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static TagBrowseTaskMapRoot* TagBrowseTaskMapRootInit(TagBrowseTaskMapRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void TagBrowseTaskMapRootFree(TagBrowseTaskMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static TagBrowseTaskMapRoot* TagBrowseTaskMapRootSet(TagBrowseTaskMapRoot* r, DictionaryOneToOne<ITask, CSA.TagBrowseBuffer> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static DictionaryOneToOne<ITask, CSA.TagBrowseBuffer> TagBrowseTaskMapRootGet(TagBrowseTaskMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (DictionaryOneToOne<ITask, CSA.TagBrowseBuffer>)handle.Target;
	}

	/// <summary>
	/// Root holding a TaskCallbackMethod&lt;ITask&gt; delegate by handle.
	/// </summary>
	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static TaskCallbackRoot* TaskCallbackRootInit(TaskCallbackRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void TaskCallbackRootFree(TaskCallbackRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static TaskCallbackRoot* TaskCallbackRootSet(TaskCallbackRoot* r, TaskCallbackMethod<ITask> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static TaskCallbackMethod<ITask> TaskCallbackRootGet(TaskCallbackRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (TaskCallbackMethod<ITask>)handle.Target;
	}

	/// <summary>
	/// Root holding the delegate for the remote-tag-added callback.
	/// </summary>
	[DebuggerStepThrough]
	[SecuritySafeCritical]
	internal unsafe static RemoteTagAddedCallbackRoot* RemoteTagAddedCallbackRootInit(RemoteTagAddedCallbackRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void RemoteTagAddedCallbackRootFree(RemoteTagAddedCallbackRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static RemoteTagAddedCallbackRoot* RemoteTagAddedCallbackRootSet(RemoteTagAddedCallbackRoot* r, TaskCallbackMethod<RemoteTagAddedEventArgs> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static TaskCallbackMethod<RemoteTagAddedEventArgs> RemoteTagAddedCallbackRootGet(RemoteTagAddedCallbackRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (TaskCallbackMethod<RemoteTagAddedEventArgs>)handle.Target;
	}

	/// <summary>
	/// Init and Set for the subscription table root; with the Copy, Free and Get helpers above they
	/// make up the same lifecycle as the other roots.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static SubscriptionTableRoot* SubscriptionTableRootInit(SubscriptionTableRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static SubscriptionTableRoot* SubscriptionTableRootSet(SubscriptionTableRoot* r, TableInt<SubscriptionProxy> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	/// <summary>
	/// Root of the cluster map at offset 56, whose Count decides in MakeTagReference whether
	/// cluster names are kept.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static ClusterMapRoot* ClusterMapRootInit(ClusterMapRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void ClusterMapRootFree(ClusterMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static ClusterMapRoot* ClusterMapRootSet(ClusterMapRoot* r, Dictionary<string, ClusterProxy> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static Dictionary<string, ClusterProxy> ClusterMapRootGet(ClusterMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (Dictionary<string, ClusterProxy>)handle.Target;
	}

	/// <summary>
	/// Root of the browse session map at offset 60, keyed by the session handle that the
	/// VarTagBrowse methods receive.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static TagBrowseSessionMapRoot* TagBrowseSessionMapRootInit(TagBrowseSessionMapRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static void TagBrowseSessionMapRootFree(TagBrowseSessionMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[SecurityCritical]
	[DebuggerStepThrough]
	internal unsafe static TagBrowseSessionMapRoot* TagBrowseSessionMapRootSet(TagBrowseSessionMapRoot* r, Dictionary<int, TagBrowseProxy> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static Dictionary<int, TagBrowseProxy> TagBrowseSessionMapRootGet(TagBrowseSessionMapRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (Dictionary<int, TagBrowseProxy>)handle.Target;
	}

	/// <summary>
	/// Root of a TableInt&lt;ITag&gt; table, with the same lifecycle as the other roots.
	/// </summary>
	[SecuritySafeCritical]
	[DebuggerStepThrough]
	internal unsafe static TagTableRoot* TagTableRootInit(TagTableRoot* r)
	{
		*(int*)r = ((IntPtr)GCHandle.Alloc(null)).ToInt32();
		return r;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static void TagTableRootFree(TagTableRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Free();
		*(int*)r = 0;
	}

	[DebuggerStepThrough]
	[SecurityCritical]
	internal unsafe static TagTableRoot* TagTableRootSet(TagTableRoot* r, TableInt<ITag> value)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		handle.Target = value;
		return r;
	}

	[SecuritySafeCritical]
	internal unsafe static TableInt<ITag> TagTableRootGet(TagTableRoot* r)
	{
		GCHandle handle = (GCHandle)new IntPtr(*(int*)r);
		return (TableInt<ITag>)handle.Target;
	}
}
