/*
 * Wraps an internal OPC DA group behind the external IGroup interface so that every public
 * operation except Cancel runs as a Task on a shared task queue instead of on the caller's thread.
 * Each method has the same shape: prepare local result variables, queue a delegate that checks
 * whether the group is disposed and otherwise calls the internal group, turn any
 * OpcDaServerException into the returned OpcError, wait on the task, then copy the locals into the
 * out parameters. Item reads and writes come back from the internal group as fork-join tasks whose
 * sub-task and completion events are handled on the same queue. The synchronous variants keep the
 * outer task open until the fork-join completes. The asynchronous variants and Refresh return with
 * a cancel ID and report later through ItemUpdateCallback or ItemWriteCompletedCallback, and group
 * updates pushed by the internal group reach ItemUpdateCallback through a handler subscribed in
 * the constructor.
 */
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using IGroup = MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces.IGroup;

namespace MELSALIO.SCADA.OPC.DaServer
{
	/// <summary>
	/// Adapter from the queue-bound internal group to the public IGroup contract. Apart from the
	/// constructor's event subscription, the wrapped group is only read or changed inside delegates
	/// queued on _taskQueue.
	/// </summary>
	internal class GroupTaskAdapter : IGroup
	{
		/// <summary>
		/// The wrapped group. Every queued delegate calls IsDisposed on it before doing anything
		/// else, and the error log messages read its Name and ServerGroupHandle even when it is
		/// already disposed.
		/// </summary>
		private readonly MELSALIO.SCADA.OPC.DaServer.Interfaces.IGroupInternal _group;

		/// <summary>
		/// Queue that runs every wrapped call and every fork-join event handler registered here. It
		/// is also handed to the factory, so a cloned group's adapter uses the same queue.
		/// </summary>
		private readonly ITaskQueue _taskQueue;

		/// <summary>
		/// Used only by CloneGroup, to wrap the internal clone in a new public IGroup.
		/// </summary>
		private readonly IGroupFactory _groupFactory;

		/// <summary>
		/// Counter for the cancel IDs returned by AsyncReadMaxAge, AsyncWrite and Refresh. It is
		/// post-incremented inside queued delegates, so the first successful call gets 0, the next
		/// gets 1, and so on. A call that fails before reaching the increment consumes no ID.
		/// </summary>
		private uint _currentCancelID;

		public string Name
		{
			get
			{
				// The result is captured by the delegate and read only after the task has been
				// waited on.
				string result = null;
				Task task = new Task(_taskQueue, delegate(Task x)
				{
					result = _group.Name;
				});
				task.EnqueueAndWait();
				return result;
			}
		}

		/// <summary>
		/// Returns 0 instead of the real handle once the internal group is disposed, so callers can
		/// tell a removed group from a live one.
		/// </summary>
		public uint ServerGroupHandle
		{
			get
			{
				uint result = 0u;
				Task task = new Task(_taskQueue, delegate(Task x)
				{
					if (_group.IsDisposed())
					{
						result = 0u;
					}
					else
					{
						result = _group.ServerGroupHandle;
					}
				});
				task.EnqueueAndWait();
				return result;
			}
		}

		/// <summary>
		/// Raised with the client group handle, the item states, a transaction ID and the callback
		/// kind. AsyncReadMaxAge raises it as Read, Refresh as Refresh, and HandleGroupUpdate as
		/// Update with transaction ID 0.
		/// </summary>
		public event Action<uint, OpcItemState[], uint, OnDataChangeCallbackType> ItemUpdateCallback;

		/// <summary>
		/// Raised by AsyncWrite once all its write sub-tasks have completed, but only when at least
		/// one write result was collected.
		/// </summary>
		public event Action<uint, OpcWriteItemResult[], uint> ItemWriteCompletedCallback;

		public GroupTaskAdapter(MELSALIO.SCADA.OPC.DaServer.Interfaces.IGroupInternal group, ITaskQueue taskQueue, IGroupFactory groupFactory)
		{
			_group = group;
			_taskQueue = taskQueue;
			_groupFactory = groupFactory;
			// Subscribes so that updates raised by the internal group are forwarded to
			// ItemUpdateCallback. No matching unsubscribe exists in this class.
			_group.GroupUpdate += HandleGroupUpdate;
		}

		/// <summary>
		/// Reads the whole group state in one queued call. On a disposed group it returns E_FAIL,
		/// and every out parameter keeps the default assigned below.
		/// </summary>
		public OpcError GetState(out uint updateRate, out bool isActive, out string groupName, out int timeBias, out float percentDeadband, out int locale, out uint clientGroupHandle, out uint serverGroupHandle)
		{
			OpcError error = OpcError.S_OK;
			// C# lambdas cannot capture out parameters, so each value is gathered into a local
			// that the delegate writes and the method copies out after the wait.
			uint localUpdateRate = 0u;
			bool localIsActive = false;
			string localGroupName = "";
			int localTimeBias = 0;
			float localPercentDeadband = 0f;
			int localLocale = 0;
			uint localclientGroupHandle = 0u;
			uint localserverGroupHandle = 0u;
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					// ShouldLog is checked first so the message string is only built when error
					// tracing is on for the OpcDaGroup category.
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("GetState", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					_group.GetState(out localUpdateRate, out localIsActive, out localGroupName, out localTimeBias, out localPercentDeadband, out localLocale, out localclientGroupHandle, out localserverGroupHandle);
				}
			});
			task.EnqueueAndWait();
			updateRate = localUpdateRate;
			isActive = localIsActive;
			groupName = localGroupName;
			timeBias = localTimeBias;
			percentDeadband = localPercentDeadband;
			locale = localLocale;
			clientGroupHandle = localclientGroupHandle;
			serverGroupHandle = localserverGroupHandle;
			return error;
		}

		/// <summary>
		/// Null arguments are passed through to the internal group unchanged. The revised rate and
		/// refresh flag come back through locals because out parameters cannot be captured.
		/// </summary>
		public OpcError SetState(uint? requestedUpdateRate, out uint revisedUpdateRate, bool? isActive, int? timeBias, int? locale, float? percentDeadband, uint? clientGroupHandle, out bool refreshRequired)
		{
			OpcError error = OpcError.S_OK;
			uint localRevisedUpdateRate = 0u;
			bool localRefreshRequired = false;
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("SetState", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						_group.SetState(requestedUpdateRate, out localRevisedUpdateRate, isActive, timeBias, locale, percentDeadband, clientGroupHandle, out localRefreshRequired);
						// A lifted nullable comparison: it applies only when a rate was requested.
						// For example, requesting 250 and getting back a revised 500 yields
						// OPC_S_UNSUPPORTEDRATE, a success code, while the revised rate is still
						// returned.
						if (requestedUpdateRate != null && localRevisedUpdateRate != requestedUpdateRate)
						{
							error = OpcError.OPC_S_UNSUPPORTEDRATE;
						}
					}
					catch (OpcDaServerException ex)
					{
						// Server exceptions become the returned OpcError instead of propagating to
						// the caller. Exceptions of other types are not caught here.
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("SetState", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to SetState, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			revisedUpdateRate = localRevisedUpdateRate;
			refreshRequired = localRefreshRequired;
			return error;
		}

		/// <summary>
		/// Renames the group on the queue. A disposed group gives E_FAIL, and a rejected name gives
		/// the error carried by the server exception.
		/// </summary>
		public OpcError SetName(string newName)
		{
			OpcError error = OpcError.S_OK;
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("SetName", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						_group.SetName(newName);
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("SetName", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to SetName, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			return error;
		}

		/// <summary>
		/// Clones the internal group, then wraps the clone with the factory on the same queue, so
		/// both steps happen in one queued task.
		/// </summary>
		public OpcError CloneGroup(string newName, uint serverGroupHandle, out IGroup clonedGroup)
		{
			// Stays null when the group is disposed or when the clone or its wrapping throws a
			// server exception.
			IGroup localClonedGroup = null;
			OpcError error = OpcError.S_OK;
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("CloneGroup", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						localClonedGroup = _groupFactory.CreatePublicGroup(_taskQueue, _group.CloneGroup(newName, serverGroupHandle));
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("CloneGroup", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Clone Group, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			clonedGroup = localClonedGroup;
			return error;
		}

		/// <summary>
		/// Same pattern as the other setters but without logging. A disposed group or a server
		/// exception is reported only through the return value.
		/// </summary>
		public OpcError SetKeepAliveTime(uint keepAliveTime, out uint revisedKeepAliveTime)
		{
			OpcError error = OpcError.S_OK;
			uint localRevisedKeepAliveTime = 0u;
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
				}
				else
				{
					try
					{
						localRevisedKeepAliveTime = _group.SetKeepAliveInterval(keepAliveTime);
						// The internal group may revise the interval. For example, asking for 1000
						// and getting 1500 back returns OPC_S_UNSUPPORTEDRATE along with the
						// revised 1500.
						if (keepAliveTime != localRevisedKeepAliveTime)
						{
							error = OpcError.OPC_S_UNSUPPORTEDRATE;
						}
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
					}
				}
			});
			task.EnqueueAndWait();
			revisedKeepAliveTime = localRevisedKeepAliveTime;
			return error;
		}

		/// <summary>
		/// Reads the keep-alive interval on the queue. Only the exception path logs, and the out
		/// value stays 0 on failure.
		/// </summary>
		public OpcError GetKeepAliveTime(out uint keepAliveTime)
		{
			OpcError error = OpcError.S_OK;
			uint localKeepAliveTime = 0u;
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
				}
				else
				{
					try
					{
						localKeepAliveTime = _group.GetKeepAliveInterval();
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("GetKeepAliveTime Failed: Error= " + error, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			keepAliveTime = localKeepAliveTime;
			return error;
		}

		/// <summary>
		/// Adds items through a fork-join of per-item sub-tasks and waits for all of them. The
		/// result and error arrays are sized from the input before queuing, so a null
		/// itemDefinitions throws NullReferenceException on the calling thread.
		/// </summary>
		public OpcError AddItems(OpcItemDef[] itemDefinitions, out OpcAddItemResult[] addResults, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcAddItemResult[] localResults = new OpcAddItemResult[itemDefinitions.LongLength];
			OpcError[] localErrors = new OpcError[itemDefinitions.LongLength];
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("AddItems", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						// The internal group returns one sub-task per definition instead of adding
						// the items directly.
						ForkJoinTask forkJoin = _group.AddItems(itemDefinitions);
						// Stops the outer task from completing when this delegate returns. It is
						// completed from the fork-join's Completed handler instead, so the wait
						// below covers every item sub-task.
						x.CompleteManually = true;
						forkJoin.Completed.Register(_taskQueue, delegate
						{
							x.Complete();
						});
						// Each sub-task carries its own position in the input (prop.Index), so
						// results land in input order whatever order the sub-tasks finish in. Any
						// failed item turns the overall result into S_FALSE.
						forkJoin.SubTaskCompleted.Register(_taskQueue, delegate(ITask y)
						{
							AddItemResult prop = ((IterativeTask<AddItemResult>)y).Prop1;
							localResults[prop.Index] = prop.Result;
							localErrors[prop.Index] = prop.Error;
							if (prop.Error != OpcError.S_OK)
							{
								error = OpcError.S_FALSE;
								if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
								{
									Logger.Write("AddItems", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Add Item " + itemDefinitions[prop.Index].ItemId + ", Error: " + error, 0, TraceEventType.Error, "OpcDaGroup");
								}
							}
						});
						// Both handlers are registered before Execute starts the sub-tasks.
						forkJoin.Execute();
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("AddItems", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Add Items, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			addResults = localResults;
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// Removes items by server handle. The internal call fills localErrors per handle and
		/// returns false when any removal failed, which becomes S_FALSE.
		/// </summary>
		public OpcError RemoveItems(uint[] serverHandles, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			Task task = new Task(_taskQueue, delegate
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("RemoveItems", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						// The error array is filled in place by the internal group, so it keeps
						// the length of serverHandles.
						if (!_group.RemoveItems(serverHandles, localErrors))
						{
							error = OpcError.S_FALSE;
							if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
							{
								int index = 0;
								foreach (OpcError item in from localError in localErrors
									where localError != OpcError.S_OK
									select localError)
								{
									Logger.Write("RemoveItems", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Remove Item with Server Handle:0x" + serverHandles[index].ToString("X") + ", Error: " + item, 0, TraceEventType.Error, "OpcDaGroup");
									index++;
								}
							}
						}
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("RemoveItems", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Remove Items, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// Same per-handle pattern as RemoveItems, applying one active flag to every listed item.
		/// </summary>
		public OpcError SetActiveState(uint[] serverHandles, bool active, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			Task task = new Task(_taskQueue, delegate
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("SetActiveState", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						if (!_group.SetActiveState(serverHandles, active, localErrors))
						{
							error = OpcError.S_FALSE;
							if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
							{
								int index = 0;
								foreach (OpcError item in from localError in localErrors
									where localError != OpcError.S_OK
									select localError)
								{
									Logger.Write("SetActiveState", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Set Active to " + active + " for Item with Server Handle:0x" + serverHandles[index].ToString("X") + ", Error: " + item, 0, TraceEventType.Error, "OpcDaGroup");
									index++;
								}
							}
						}
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("SetActiveState", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Set active state on Items, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// Sets the group's OnDataChangeEnabled flag directly. Refresh reads the group's Enabled
		/// state when deciding whether to report.
		/// </summary>
		public OpcError SetEnable(bool isEnabled)
		{
			OpcError error = OpcError.S_OK;
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("SetEnable", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					_group.OnDataChangeEnabled = isEnabled;
				}
			});
			task.EnqueueAndWait();
			return error;
		}

		/// <summary>
		/// Reads OnDataChangeEnabled on the queue. isEnabled stays false when the group is
		/// disposed.
		/// </summary>
		public OpcError GetEnable(out bool isEnabled)
		{
			OpcError error = OpcError.S_OK;
			bool localIsEnabled = false;
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("SetEnable", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					localIsEnabled = _group.OnDataChangeEnabled;
				}
			});
			task.EnqueueAndWait();
			isEnabled = localIsEnabled;
			return error;
		}

		/// <summary>
		/// Assigns new client handles pairwise by position: clientHandles[i] goes to the item with
		/// serverHandles[i]. Per-item failures are reported through errors and S_FALSE.
		/// </summary>
		public OpcError SetClientHandles(uint[] serverHandles, uint[] clientHandles, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			Task task = new Task(_taskQueue, delegate
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("SetClientHandles", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						if (!_group.SetClientHandles(serverHandles, clientHandles, localErrors))
						{
							error = OpcError.S_FALSE;
							if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
							{
								int index = 0;
								foreach (OpcError item in from localError in localErrors
									where localError != OpcError.S_OK
									select localError)
								{
									Logger.Write("SetClientHandles", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Set Client Handle to: 0x" + clientHandles[index].ToString("X") + " for Item with Server Handle: 0x" + serverHandles[index].ToString("X") + ", Error: " + item, 0, TraceEventType.Error, "OpcDaGroup");
									index++;
								}
							}
						}
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("SetClientHandles", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Set client handles on Items, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// Changes requested data types per item, with variantTypes and dataTypes passed
		/// positionally alongside serverHandles.
		/// </summary>
		public OpcError SetDataTypes(uint[] serverHandles, VarEnum[] variantTypes, TypeCode[] dataTypes, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			Task task = new Task(_taskQueue, delegate
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("SetDataTypes", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						if (!_group.SetDataTypes(serverHandles, variantTypes, dataTypes, localErrors))
						{
							error = OpcError.S_FALSE;
							if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
							{
								int index = 0;
								foreach (OpcError item in from localError in localErrors
									where localError != OpcError.S_OK
									select localError)
								{
									Logger.Write("SetDataTypes", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Set Data Type to: " + dataTypes[index] + " for Item with Server Handle: 0x" + serverHandles[index].ToString("X") + ", Error: " + item, 0, TraceEventType.Error, "OpcDaGroup");
									index++;
								}
							}
						}
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("SetDataTypes", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Set data-types on Items, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// Deadband setters and getters below report only through return codes and never log.
		/// </summary>
		public OpcError SetItemDeadband(uint[] serverHandles, float[] deadbands, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			Task task = new Task(_taskQueue, delegate
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
				}
				else
				{
					try
					{
						if (!_group.SetItemDeadband(serverHandles, deadbands, localErrors))
						{
							error = OpcError.S_FALSE;
						}
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
					}
				}
			});
			task.EnqueueAndWait();
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// The deadband array is preallocated to the handle count and filled in place by the
		/// internal group. Entries for failed handles keep 0.
		/// </summary>
		public OpcError GetItemDeadband(uint[] serverHandles, out float[] deadbands, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			float[] localDeadbandValues = new float[serverHandles.LongLength];
			Task task = new Task(_taskQueue, delegate
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
				}
				else
				{
					try
					{
						if (!_group.GetItemDeadband(serverHandles, localDeadbandValues, localErrors))
						{
							error = OpcError.S_FALSE;
						}
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
					}
				}
			});
			task.EnqueueAndWait();
			errors = localErrors;
			deadbands = localDeadbandValues;
			return error;
		}

		/// <summary>
		/// Clears per-item deadbands. A false return from the internal group, meaning some handles
		/// failed, becomes S_FALSE.
		/// </summary>
		public OpcError ClearItemDeadband(uint[] serverHandles, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			Task task = new Task(_taskQueue, delegate
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
				}
				else
				{
					try
					{
						if (!_group.ClearItemDeadband(serverHandles, localErrors))
						{
							error = OpcError.S_FALSE;
						}
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
					}
				}
			});
			task.EnqueueAndWait();
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// Expands the single MaxAge into one entry per handle. For example, three handles yield a
		/// three-element array holding the same value, and the work is delegated to SyncReadMaxAge.
		/// </summary>
		public OpcError SyncRead(MaxAge maxAgeValue, uint[] serverHandles, out OpcItemState[] itemStates, out OpcError[] errors)
		{
			uint[] maxAgeValues = new uint[serverHandles.LongLength];
			for (long i = 0L; i < serverHandles.LongLength; i++)
			{
				maxAgeValues[i] = (uint)maxAgeValue;
			}
			return SyncReadMaxAge(maxAgeValues, serverHandles, out itemStates, out errors);
		}

		/// <summary>
		/// Reads items through a fork-join and waits for all reads before returning states and
		/// errors in request order.
		/// </summary>
		public OpcError SyncReadMaxAge(uint[] maxAgeValues, uint[] serverHandles, out OpcItemState[] itemStates, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcItemState[] localResults = new OpcItemState[serverHandles.LongLength];
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("SyncReadMaxAge", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						// ReadAllItems replaces localErrors through its out parameter with the
						// upfront per-handle validation result. An upfront failure already makes
						// the call S_FALSE before any read runs.
						ForkJoinTask forkJoinTask = _group.ReadAllItems(maxAgeValues, serverHandles, out localErrors);
						if (localErrors.Any((OpcError y) => y != OpcError.S_OK))
						{
							error = OpcError.S_FALSE;
						}
						// As in AddItems, the outer task is completed from the fork-join's
						// Completed handler, so the caller gets the states only after every read
						// sub-task has reported.
						x.CompleteManually = true;
						forkJoinTask.Completed.Register(_taskQueue, delegate
						{
							x.Complete();
						});
						forkJoinTask.SubTaskCompleted.Register(_taskQueue, delegate(ITask y)
						{
							// Each read result carries its request position, so both the state and
							// the error are written back by index, overwriting the upfront entry.
							ReadItemResult prop = ((IterativeTask<ReadItemResult>)(object)y).Prop1;
							localResults[prop.Index] = prop.Result;
							localErrors[prop.Index] = prop.Error;
							if (prop.Error != OpcError.S_OK)
							{
								error = OpcError.S_FALSE;
								if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
								{
									Logger.Write("SyncReadMaxAge", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Read Item with Item with Server Handle: 0x" + serverHandles[prop.Index].ToString("X") + ", Error: " + prop.Error, 0, TraceEventType.Error, "OpcDaGroup");
								}
							}
						});
						forkJoinTask.Enqueue();
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("SyncReadMaxAge", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Read Items, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			itemStates = localResults;
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// Same per-handle expansion as SyncRead, followed by the MaxAge variant.
		/// </summary>
		public OpcError AsyncRead(MaxAge maxAgeValue, uint[] serverHandles, uint transactionID, out uint cancelID, out OpcError[] errors)
		{
			uint[] maxAgeValues = new uint[serverHandles.LongLength];
			for (long i = 0L; i < serverHandles.LongLength; i++)
			{
				maxAgeValues[i] = (uint)maxAgeValue;
			}
			return AsyncReadMaxAge(maxAgeValues, serverHandles, transactionID, out cancelID, out errors);
		}

		/// <summary>
		/// Starts reads and returns without waiting for them. The states are delivered later
		/// through ItemUpdateCallback tagged with transactionID and the Read kind.
		/// </summary>
		public OpcError AsyncReadMaxAge(uint[] maxAgeValues, uint[] serverHandles, uint transactionID, out uint cancelID, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			uint localCancelID = 0u;
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("AsyncReadMaxAge", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						List<OpcItemState> itemStates = new List<OpcItemState>();
						// ReadValidItems gives back the upfront per-handle errors, and those are
						// what the caller receives. Failures of individual read sub-tasks are only
						// logged.
						ForkJoinTask forkJoinTask = _group.ReadValidItems(maxAgeValues, serverHandles, out localErrors);
						if (localErrors.Any((OpcError y) => y != OpcError.S_OK))
						{
							error = OpcError.S_FALSE;
						}
						// States are appended in completion order, not request order, and a state
						// is appended even when its read reported an error.
						forkJoinTask.SubTaskCompleted.Register(_taskQueue, delegate(ITask y)
						{
							ReadItemResult prop = ((IterativeTask<ReadItemResult>)(object)y).Prop1;
							itemStates.Add(prop.Result);
							if (prop.Error != OpcError.S_OK && Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
							{
								Logger.Write("AsyncReadMaxAge", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Read Item with Item with Client Handle: 0x" + prop.Result.ClientHandle.ToString("X") + ", Error: " + prop.Error, 0, TraceEventType.Error, "OpcDaGroup");
							}
						});
						forkJoinTask.Completed.Register(_taskQueue, delegate
						{
							// The callback is skipped when no state was collected or nobody
							// subscribed.
							if (itemStates.Count > 0 && this.ItemUpdateCallback != null)
							{
								this.ItemUpdateCallback(_group.ClientGroupHandle, itemStates.ToArray(), transactionID, OnDataChangeCallbackType.Read);
							}
						});
						forkJoinTask.Enqueue();
						// The cancel ID is taken only after the fork-join is enqueued. If anything
						// above throws a server exception, cancelID stays 0 and the counter does
						// not move.
						localCancelID = _currentCancelID++;
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("AsyncReadMaxAge", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Read Items, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			cancelID = localCancelID;
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// Writes items through a fork-join and waits for all writes, returning per-item errors in
		/// request order.
		/// </summary>
		public OpcError SyncWrite(uint[] serverHandles, OpcItemVQT[] values, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("SyncWrite", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						ForkJoinTask forkJoinTask = _group.Write(serverHandles, values, out localErrors);
						if (localErrors.Any((OpcError y) => y != OpcError.S_OK))
						{
							error = OpcError.S_FALSE;
						}
						// Holds the outer task open until the fork-join's Completed handler runs,
						// so the errors are final before the caller reads them.
						x.CompleteManually = true;
						forkJoinTask.Completed.Register(_taskQueue, delegate
						{
							x.Complete();
						});
						forkJoinTask.SubTaskCompleted.Register(_taskQueue, delegate(ITask y)
						{
							WriteItemResult result = ((IterativeTask<WriteItemResult>)(object)y).Prop1;
							// Write results are matched back by server handle instead of by index.
							// Array.FindIndex returns the first match, so if a handle appears
							// twice, every result for it lands in the first matching slot.
							localErrors[Array.FindIndex(serverHandles, (uint z) => z == result.ServerHandle)] = result.Error;
							if (result.Error != OpcError.S_OK)
							{
								error = OpcError.S_FALSE;
								if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
								{
									Logger.Write("SyncWrite", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Write Item with Item with Server Handle: 0x" + result.ServerHandle.ToString("X") + ", Error: " + result.Error, 0, TraceEventType.Error, "OpcDaGroup");
								}
							}
						});
						forkJoinTask.Enqueue();
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("SyncWrite", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Write Items, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// Starts writes and returns without waiting for them. Each write result, with its error
		/// and the item's client handle, is collected and delivered by ItemWriteCompletedCallback
		/// under transactionID.
		/// </summary>
		public OpcError AsyncWrite(uint[] serverHandles, OpcItemVQT[] values, uint transactionID, out uint cancelID, out OpcError[] errors)
		{
			OpcError error = OpcError.S_OK;
			OpcError[] localErrors = new OpcError[serverHandles.LongLength];
			uint localCancelID = 0u;
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("AsyncWrite", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						List<OpcWriteItemResult> writeResponses = new List<OpcWriteItemResult>();
						ForkJoinTask forkJoinTask = _group.Write(serverHandles, values, out localErrors);
						if (localErrors.Any((OpcError y) => y != OpcError.S_OK))
						{
							error = OpcError.S_FALSE;
						}
						// Responses are collected in completion order. When a result has no Item,
						// its ClientHandle keeps its default value.
						forkJoinTask.SubTaskCompleted.Register(_taskQueue, delegate(ITask y)
						{
							WriteItemResult result = ((IterativeTask<WriteItemResult>)(object)y).Prop1;
							int index = Array.FindIndex(serverHandles, (uint z) => z == result.ServerHandle);
							OpcWriteItemResult opcWriteItemResult = new OpcWriteItemResult();
							opcWriteItemResult.Error = result.Error;
							if (result.Item != null)
							{
								opcWriteItemResult.ClientHandle = result.Item.ClientHandle;
							}
							writeResponses.Add(opcWriteItemResult);
							if (result.Error != OpcError.S_OK)
							{
								error = OpcError.S_FALSE;
								if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
								{
									Logger.Write("AsyncWrite", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Write Item with Item with Server Handle: 0x" + result.ServerHandle.ToString("X") + ", Error: " + result.Error, 0, TraceEventType.Error, "OpcDaGroup");
								}
							}
						});
						forkJoinTask.Completed.Register(_taskQueue, delegate
						{
							if (writeResponses.Count > 0 && this.ItemWriteCompletedCallback != null)
							{
								this.ItemWriteCompletedCallback(_group.ClientGroupHandle, writeResponses.ToArray(), transactionID);
							}
						});
						forkJoinTask.Enqueue();
						// As in AsyncReadMaxAge, an ID is consumed only after the fork-join has
						// been enqueued without a server exception.
						localCancelID = _currentCancelID++;
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("AsyncWrite", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Write Items, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			cancelID = localCancelID;
			errors = localErrors;
			return error;
		}

		/// <summary>
		/// Re-reads every item of the group at the given max age and reports the states
		/// asynchronously under transactionID with the Refresh kind.
		/// </summary>
		public OpcError Refresh(uint maxAgeValue, uint transactionID, bool overrideEnabled, out uint cancelID)
		{
			OpcError error = OpcError.S_OK;
			uint localCancelID = 0u;
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("Refresh", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						List<OpcItemState> itemStates = new List<OpcItemState>();
						ForkJoinTask forkJoinTask = _group.Refresh(maxAgeValue);
						forkJoinTask.SubTaskCompleted.Register(_taskQueue, delegate(ITask y)
						{
							ReadItemResult prop = ((IterativeTask<ReadItemResult>)(object)y).Prop1;
							itemStates.Add(prop.Result);
							if (prop.Error != OpcError.S_OK && Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
							{
								Logger.Write("Refresh", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Read Item with Item with Client Handle: 0x" + prop.Result.ClientHandle.ToString("X") + ", Error: " + prop.Error, 0, TraceEventType.Error, "OpcDaGroup");
							}
						});
						forkJoinTask.Completed.Register(_taskQueue, delegate
						{
							// overrideEnabled bypasses the group's Enabled flag but not its Active
							// flag. For example, with overrideEnabled false and Enabled false, the
							// reads still run but no callback is raised. Unlike AsyncReadMaxAge,
							// an empty state list is still reported.
							bool enabled = overrideEnabled || _group.Enabled;
							if (_group.Active && enabled && this.ItemUpdateCallback != null)
							{
								this.ItemUpdateCallback(_group.ClientGroupHandle, itemStates.ToArray(), transactionID, OnDataChangeCallbackType.Refresh);
							}
						});
						forkJoinTask.Enqueue();
						localCancelID = _currentCancelID++;
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("Read", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Read Items, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			cancelID = localCancelID;
			return error;
		}

		/// <summary>
		/// Returns E_FAIL for every cancel ID without queuing any work or consulting
		/// _currentCancelID.
		/// </summary>
		public OpcError Cancel(uint cancelID)
		{
			return OpcError.E_FAIL;
		}

		/// <summary>
		/// Returns the attributes of the group's items. On a disposed group or a server exception,
		/// attributes is an empty array, not null.
		/// </summary>
		public OpcError GetItemAttributes(out OpcItemAttributes[] attributes)
		{
			OpcError error = OpcError.S_OK;
			OpcItemAttributes[] localAttributes = new OpcItemAttributes[0];
			Task task = new Task(_taskQueue, delegate(Task x)
			{
				if (_group.IsDisposed())
				{
					error = OpcError.E_FAIL;
					if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
					{
						Logger.Write("GetItemAttributes ", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + " has already been removed from the OPC DA Server, operation could not proceed", 0, TraceEventType.Error, "OpcDaGroup");
					}
				}
				else
				{
					try
					{
						localAttributes = _group.GetItemAttributes();
					}
					catch (OpcDaServerException ex)
					{
						error = ex.Error;
						if (Logger.ShouldLog(0, TraceEventType.Error, "OpcDaGroup"))
						{
							Logger.Write("GetItemAttributes ", "Group: " + _group.Name + " with server Handle:0x" + _group.ServerGroupHandle.ToString("X") + ", Failed to Get item atributes, Error: " + ex.Error + "; " + ex.ErrorMessage, 0, TraceEventType.Error, "OpcDaGroup");
						}
					}
				}
			});
			task.EnqueueAndWait();
			attributes = localAttributes;
			return error;
		}

		/// <summary>
		/// Runs when the internal group raises GroupUpdate. It is not queued by this class, copies
		/// each item's State into a new array in list order, and raises ItemUpdateCallback with
		/// transaction ID 0 and the Update kind.
		/// </summary>
		private void HandleGroupUpdate(uint clientGroupHandle, IList<IItem> items)
		{
			OpcItemState[] array = new OpcItemState[items.Count];
			for (int i = 0; i < items.Count; i++)
			{
				IItem item = items[i];
				array[i] = item.State;
			}
			// An empty item list still raises the callback, with a zero-length array.
			if (this.ItemUpdateCallback != null)
			{
				this.ItemUpdateCallback(clientGroupHandle, array, 0u, OnDataChangeCallbackType.Update);
			}
		}
	}
}
