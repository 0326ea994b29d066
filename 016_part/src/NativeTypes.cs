// The native half of the OPC DA server host (the C++ COM server, not in this repository).
// Its objects are reached only through pointers; the managed code never looks inside them.
using System.Runtime.InteropServices;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

/// <summary>
/// The host's native OPC group object (the COM object behind IOPCItemMgt, IOPCAsyncIO2, ...), opaque.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
public struct COpcDaGroup
{
}

/// <summary>
/// The OPC client's IOPCDataCallback interface pointer (OPC DA 2.0/3.0), opaque.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1)]
public struct IOPCDataCallback
{
}

/// <summary>
/// The entry points of the native host that the item callbacks go through.
/// </summary>
internal static unsafe class OpcDaHostNative
{
	internal const string Library = "OpcDaServerHost.dll";

	/// <summary>
	/// The data callback the client has advised on the group (AddRef'd), or null when it has none.
	/// </summary>
	[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
	internal static extern IOPCDataCallback* COpcDaGroup_GetDataCallback(COpcDaGroup* group);

	/// <summary>
	/// Calls IOPCDataCallback::OnDataChange (update, refresh) or OnReadComplete (read) with the
	/// item states converted to handles, VARIANTs, qualities, timestamps and errors.
	/// </summary>
	[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int IOPCDataCallback_OnDataChange(IOPCDataCallback* callback, uint transactionID,
		uint clientGroupHandle, int callbackType, int count, [In] OpcItemState[] itemStates);

	/// <summary>
	/// Calls IOPCDataCallback::OnWriteComplete with the items' client handles and errors.
	/// </summary>
	[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
	internal static extern int IOPCDataCallback_OnWriteComplete(IOPCDataCallback* callback, uint transactionID,
		uint clientGroupHandle, int count, [In] OpcWriteItemResult[] writeResults);

	[DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
	internal static extern uint IOPCDataCallback_Release(IOPCDataCallback* callback);
}
