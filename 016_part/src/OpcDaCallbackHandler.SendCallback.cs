/*
 * Hands item results to the OPC client's data callback without blocking the caller. Each
 * SendCallback fetches the group's callback pointer at once, bundles it with the results into a
 * data object, and enqueues a task that makes the native call later on taskQueue. That task
 * releases the pointer however the call ends, so every reference fetched here is released once.
 */
using System;
using System.Diagnostics;
using Torleren.Platform.Tasks;
using PlatformLogging = Torleren.Platform.Logging;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

public unsafe partial class OpcDaCallbackHandler
{
	/// <summary>
	/// Category for both the failed-HRESULT warnings and the exception errors written below.
	/// </summary>
	private const string LoggingCategory = "OpcDaDataCallback";

	/// <summary>
	/// Takes the group's data callback now and calls the client's OnDataChange/OnReadComplete
	/// from the task queue.
	/// </summary>
	private void SendCallback(uint clientGroupHandle, OpcItemState[] itemStates, uint transactionID,
		OnDataChangeCallbackType callbackType)
	{
		// Fetched at send time rather than in the task, so the task calls the callback that was
		// advised when these results were produced; CallOnDataChange releases the reference it
		// carries.
		IOPCDataCallback* callback = OpcDaHostNative.COpcDaGroup_GetDataCallback(_parentGroup);
		if (callback == null)
		{
			// The client has no connection point on this group: nothing to call.
			return;
		}

		OnDataChangeData data = new OnDataChangeData();
		data.clientGroupHandle = clientGroupHandle;
		// A null array becomes empty, so Length is 0 and the native call gets a count and array
		// that agree.
		data.itemStates = itemStates ?? new OpcItemState[0];
		data.transactionID = transactionID;
		data.callback = callback;
		data.callbackType = callbackType;

		// The task reads only data, so it does not depend on the handler's state when it later
		// runs.
		new Task(taskQueue, task => CallOnDataChange(data)).Enqueue();
	}

	/// <summary>
	/// Takes the group's data callback now and calls the client's OnWriteComplete from the task
	/// queue.
	/// </summary>
	private void SendCallback(uint clientGroupHandle, OpcWriteItemResult[] writeResults, uint transactionID)
	{
		IOPCDataCallback* callback = OpcDaHostNative.COpcDaGroup_GetDataCallback(_parentGroup);
		if (callback == null)
		{
			// Nothing was fetched, so there is nothing to release and no task is queued.
			return;
		}

		OnWriteCompleteData data = new OnWriteCompleteData();
		data.clientGroupHandle = clientGroupHandle;
		data.writeResults = writeResults ?? new OpcWriteItemResult[0];
		data.transactionID = transactionID;
		data.callback = callback;
		data.callbackType = OnDataChangeCallbackType.Write;

		new Task(taskQueue, task => CallOnWriteComplete(data)).Enqueue();
	}

	private static void CallOnDataChange(OnDataChangeData data)
	{
		try
		{
			int hr = OpcDaHostNative.IOPCDataCallback_OnDataChange(data.callback, data.transactionID,
				data.clientGroupHandle, (int)data.callbackType, data.itemStates.Length, data.itemStates);
			// A negative HRESULT is a failure; it is logged as a warning in eight hex digits, so
			// for example -2147467259 appears as 0x80004005.
			if (hr < 0)
			{
				PlatformLogging.Logger.Write("OnDataChange", "Client callback for group " + data.clientGroupHandle +
					" (" + data.callbackType + ", transaction " + data.transactionID + ") failed: 0x" + hr.ToString("X8"),
					0, TraceEventType.Warning, LoggingCategory);
			}
		}
		catch (Exception exception)
		{
			// Exceptions from the native call are logged and swallowed here, and the finally still
			// releases the callback.
			PlatformLogging.Logger.Write(exception, 0, TraceEventType.Error, LoggingCategory);
		}
		finally
		{
			// Runs on success, failure and exception alike, balancing the reference
			// COpcDaGroup_GetDataCallback added.
			OpcDaHostNative.IOPCDataCallback_Release(data.callback);
		}
	}

	/// <summary>
	/// Same pattern as CallOnDataChange, for OnWriteComplete and its write results.
	/// </summary>
	private static void CallOnWriteComplete(OnWriteCompleteData data)
	{
		try
		{
			int hr = OpcDaHostNative.IOPCDataCallback_OnWriteComplete(data.callback, data.transactionID,
				data.clientGroupHandle, data.writeResults.Length, data.writeResults);
			if (hr < 0)
			{
				PlatformLogging.Logger.Write("OnWriteComplete", "Client callback for group " + data.clientGroupHandle +
					" (transaction " + data.transactionID + ") failed: 0x" + hr.ToString("X8"),
					0, TraceEventType.Warning, LoggingCategory);
			}
		}
		catch (Exception exception)
		{
			PlatformLogging.Logger.Write(exception, 0, TraceEventType.Error, LoggingCategory);
		}
		finally
		{
			OpcDaHostNative.IOPCDataCallback_Release(data.callback);
		}
	}
}
