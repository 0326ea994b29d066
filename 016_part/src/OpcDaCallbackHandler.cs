using Torleren.Platform.Tasks;
using PlatformLogging = Torleren.Platform.Logging;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

public unsafe partial class OpcDaCallbackHandler
{
	/// <summary>
	/// Raw pointer to the group that owns this handler; the caller must keep that group alive for
	/// as long as the handler is used.
	/// </summary>
	private COpcDaGroup* _parentGroup;
	/// <summary>
	/// Queue the callbacks are routed through, so clients are not called back on the event's own
	/// thread.
	/// </summary>
	private ITaskQueue taskQueue;
	public OpcDaCallbackHandler(ITaskQueue taskQueue, COpcDaGroup* parentGroup)
	{
		_parentGroup = parentGroup;
		this.taskQueue = taskQueue;
	}

	//=========================================================================
	// This method is an event handler that is invoked when the handler receives the event
	// which notifies it that data has changed in the Data Source.
	public void HandleItemUpdateEvent(
		uint clientGroupHandle,
		OpcItemState[] itemStates,
		uint transactionID,
		OnDataChangeCallbackType callbackType)
	{
		// Both handlers only forward to SendCallback; the overload is chosen by whether a callback
		// type is passed.
		SendCallback(clientGroupHandle, itemStates, transactionID, callbackType);
	}

	//=========================================================================
	// This method is an event handler that is invoked when the handler receives the event
	// which notifies it that the the Data Source has completed a write operation.
	public void HandleItemWriteCompletedEvent(
		uint clientGroupHandle, 
		OpcWriteItemResult[] writeResults,
		uint transactionID)
	{
		SendCallback(clientGroupHandle, writeResults, transactionID);
	}

	/// <summary>
	/// This class contains all information needed to call the application
	/// to indicate that data have changed
	/// </summary>
	private class OnDataChangeData
	{
		/// <summary>
		/// Snapshot of one data-change notification, kept so the client call can run later from the
		/// task queue.
		/// </summary>
		public uint										clientGroupHandle;
		public OpcItemState[]							itemStates;
		public uint										transactionID;
		public IOPCDataCallback*						callback;
		public OnDataChangeCallbackType					callbackType;
	}

	/// <summary>
	/// This class contains all information needed to call the application
	/// to indicate that asynchronous write operations have been completed
	/// </summary>
	private class OnWriteCompleteData
	{
		/// <summary>
		/// Same shape as OnDataChangeData, but holds write results instead of item states.
		/// </summary>
		public uint										clientGroupHandle;
		public OpcWriteItemResult[]						writeResults;
		public uint										transactionID;
		public IOPCDataCallback*						callback;
		public OnDataChangeCallbackType					callbackType;
	}
}
