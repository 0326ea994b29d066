/*
 * Runs PSI tag browses for OPC DA clients as a chain of tasks on a single browse task queue and
 * turns each browsed record into an OPCTag, either as a flat array or wrapped in an
 * OpcTagHierarchy. BrowseTags drives a small state machine: Open, then First, then repeated Next,
 * then Close, then Complete. Each PSI request reports back to one shared callback, which enqueues
 * the next step. Release aborts any browse still in flight through the private Released event, and
 * later queued steps check IsReleased so they stop. Configuration flags decide which value
 * properties are exposed, and static helpers build PSI filter strings from parsed item IDs.
 */
using System;
using System.Collections.Generic;
using Torleren.Platform.PSI;
using Torleren.Platform.PSI.Client;
using Torleren.Platform.PSI.Client.Interfaces;
using Torleren.Platform.Tasks;
using Torleren.Platform.Logging;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;
using MELSALIO.SCADA.OPC.DaServer.Interfaces;

namespace MELSALIO.SCADA.OPC.DaServer
{
	internal class BrowseProxyBase
	{
		protected const string LOG_EMPTY = "<Empty>";
		protected const string LOG_ROOT = "<Root>";

		protected IServerConfiguration Configuration { get; private set; }
		protected ITaskQueue OpcBrowseTaskQueue { get; private set; }
		protected virtual string LoggingCategory { get { return "OpcDaBrowse"; } }

		internal BrowseProxyBase(ITaskQueue taskQueue, ITagBrowseFactory tagBrowseFactory, IServerConfiguration configuration, IClientProxy clientProxy)
		{
			OpcBrowseTaskQueue = taskQueue;
			_tagBrowseFactory = tagBrowseFactory;
			Configuration = configuration;
			_clientProxy = clientProxy;

			// Paired with the unsubscribe in OnRelease, so a released proxy stops receiving I/O
			// state changes.
			_clientProxy.IOStateChanged += HandleClientIOStateChangedEvent;
		}

		~BrowseProxyBase()
		{
		}

		public Task Release()
		{
			// The returned task is only constructed here and does nothing until the caller
			// enqueues it on OpcBrowseTaskQueue.
			Task releaseTask = new Task(OpcBrowseTaskQueue, (Task myTask) =>
			{
				// Makes release idempotent: a second release task finds the flag set and does
				// nothing.
				if (!IsReleased())
				{
					// Set before OnRelease raises Released. Any browse step already queued then
					// sees IsReleased() as true and stops, while the Released handlers finish the
					// browses themselves.
					_released = true;
					OnRelease();
					GC.SuppressFinalize(this);
				}
			});

			return releaseTask;
		}

		/// <summary>
		/// Returns whether this proxy has been released.
		/// </summary>
		/// <remarks>
		/// Can only be called on OpcBrowseTaskQueue thread.
		/// </remarks>
		protected bool IsReleased()
		{
			return _released;
		}

		/// <summary>
		/// Called when this proxy is released.
		/// </summary>
		/// <remarks>
		/// Can only be called on OpcBrowseTaskQueue thread.
		/// </remarks>
		protected virtual void OnRelease()
		{
			// Clear factory reference to avoid dependency loop causing garbage collector backlog
			_tagBrowseFactory = null;

			_clientProxy.IOStateChanged -= HandleClientIOStateChangedEvent;

			// The delegate is copied to a local before the null check, so the handler list checked
			// is the same one invoked.
			var fh = Released;
			if (fh != null) { fh(); }
		}

		/// <summary>
		/// Called when the PSI client proxy has detected a change in server I/O state.
		/// </summary>
		protected virtual void OnClientIOStateChanged()
		{
		}


		/// <summary>
		/// Gets tag information.
		/// </summary>
		/// <param name="tagFilters">Filter for tag browse.</param>
		/// <param name="propertyIDs">Array of property IDs to return. Null for names and metadata.</param>
		/// <param name="returnPropertyValues">Return property values as well as names and metadata.</param>
		/// <returns>A task containing an error code and a list of tags.</returns>
		/// <remarks>
		/// All protected and internal methods are private to OpcBrowseTaskQueue
		/// and must only be called from that queue.
		/// </remarks>
		protected virtual Task<OpcError, OPCTag[]> BrowseTags(string tagFilters, PropertyIDEnum[] propertyIDs, bool returnPropertyValues)
		{
			// Declared outside the task body so the completion handler below can unsubscribe the
			// exact delegate that the body assigns and subscribes.
			ReleasedEventHandler proxyOnReleasedHandler = null;

			Task<OpcError, OPCTag[]> tagBrowseTask = new Task<OpcError, OPCTag[]>(OpcBrowseTaskQueue, (Task<OpcError, OPCTag[]> browseTask) =>
			{
				// These locals are captured by every closure for this browse and passed by ref to
				// the TagBrowse helpers. Each helper records the step it issued here, and the
				// shared callback reads it back to know which kind of result it received.
				BrowseProxyState state = BrowseProxyState.Open;
				ITagBrowse tagBrowseProxy = null;

				// On release, a browse with an Open, First or Next request in flight gets a Close
				// issued with no callback, so the chain does not continue. Any browse not yet
				// Complete is then failed with E_FAIL.
				proxyOnReleasedHandler = delegate()
				{
					if (state == BrowseProxyState.Open || state == BrowseProxyState.First || state == BrowseProxyState.Next)
					{
						TagBrowseClose(tagBrowseProxy, ref state, null);
					}
					if (state != BrowseProxyState.Complete)
					{
						TagBrowseComplete(browseTask, ref state, null, OpcError.E_FAIL);
					}
				};
				Released += proxyOnReleasedHandler;

				// Covers a release that happens before this body runs. The handler added above
				// stays subscribed until the completion handler removes it.
				if (IsReleased())
				{
					TagBrowseComplete(browseTask, ref state, null, OpcError.E_FAIL);
					return;
				}

				List<OPCTag> opcTags = new List<OPCTag>();
				OpcError browseError = OpcError.S_OK;
				TaskCallbackMethod<ITask> browseProxyStateHandler = null;

				// One handler serves every PSI request of this browse. It never acts on the result
				// directly: each branch enqueues a follow-up task that first checks IsReleased(),
				// so a release between steps ends the chain.
				browseProxyStateHandler = delegate(ITask completedTask)
				{
					Task nextTask = null;

					switch (state)
					{
						case BrowseProxyState.Open:
							// The open result is in Prop2 of the open task, whereas First, Next
							// and Close report theirs in Prop1.
							TagBrowseError openTagBrowseError = ((Task<TagBrowseOpenInputData, TagBrowseError>)completedTask).Prop2;
							if (openTagBrowseError == TagBrowseError.OK)
							{
								nextTask = new Task(OpcBrowseTaskQueue, (Task myTask) =>
								{
									if (!IsReleased())
									{
										TagBrowseFirst(tagBrowseProxy, ref state, browseProxyStateHandler);
									}
								});
							}
							else
							{
								// A failed open completes the browse straight away without a
								// Close. DATABASE_NOT_OPEN maps to FACILITY_NOT_AVAILABLE, and
								// every other error maps to E_FAIL.
								browseError = (openTagBrowseError == TagBrowseError.DATABASE_NOT_OPEN) ? OpcError.FACILITY_NOT_AVAILABLE : OpcError.E_FAIL;
								nextTask = new Task(OpcBrowseTaskQueue, (Task myTask) =>
								{
									if (!IsReleased())
									{
										TagBrowseComplete(browseTask, ref state, null, browseError);
									}
								});
							}
							break;

						case BrowseProxyState.First:
							// OK means a record is positioned and its fields can be read. Any
							// other code closes the browse. Only PARAMETER marks it failed; other
							// codes end the browse as a success with the tags gathered so far.
							TagBrowseError firstTagBrowseError = ((Task<TagBrowseError>)completedTask).Prop1;
							if (firstTagBrowseError == TagBrowseError.OK)
							{
								OPCTag opcTag;
								// Fields are read inside the callback, but the tag is only added
								// to the list by the follow-up task. A release in between
								// therefore drops this tag.
								bool bSuccess = TagBrowseGetFields(tagBrowseProxy, propertyIDs, returnPropertyValues, out opcTag);
								if (!bSuccess)
								{
									browseError = OpcError.E_FAIL;
								}
								nextTask = new Task(OpcBrowseTaskQueue, (Task myTask) =>
								{
									if (!IsReleased())
									{
										if (bSuccess)
										{
											opcTags.Add(opcTag);
											TagBrowseNext(tagBrowseProxy, ref state, browseProxyStateHandler);
										}
										else
										{
											// browseError is already E_FAIL here. The Close step
											// therefore completes the browse with E_FAIL, and
											// TagBrowseComplete discards any collected tags.
											TagBrowseClose(tagBrowseProxy, ref state, browseProxyStateHandler);
										}
									}
								});
							}
							else
							{
								if (firstTagBrowseError == TagBrowseError.PARAMETER)
								{
									browseError = OpcError.E_FAIL;
								}
								nextTask = new Task(OpcBrowseTaskQueue, (Task myTask) =>
								{
									if (!IsReleased())
									{
										TagBrowseClose(tagBrowseProxy, ref state, browseProxyStateHandler);
									}
								});
							}
							break;

						// Same handling as First, which forms the loop. For three records: First
						// OK adds tag 1, Next OK adds tag 2, Next OK adds tag 3, and a fourth Next
						// returning non-OK leads to Close and then completion with three tags.
						case BrowseProxyState.Next:
							TagBrowseError nextTagBrowseError = ((Task<TagBrowseError>)completedTask).Prop1;
							if (nextTagBrowseError == TagBrowseError.OK)
							{
								OPCTag opcTag;
								bool bSuccess = TagBrowseGetFields(tagBrowseProxy, propertyIDs, returnPropertyValues, out opcTag);
								if (!bSuccess)
								{
									browseError = OpcError.E_FAIL;
								}
								nextTask = new Task(OpcBrowseTaskQueue, (Task myTask) =>
								{
									if (!IsReleased())
									{
										if (bSuccess)
										{
											opcTags.Add(opcTag);
											TagBrowseNext(tagBrowseProxy, ref state, browseProxyStateHandler);
										}
										else
										{
											TagBrowseClose(tagBrowseProxy, ref state, browseProxyStateHandler);
										}
									}
								});
							}
							else
							{
								if (nextTagBrowseError == TagBrowseError.PARAMETER)
								{
									browseError = OpcError.E_FAIL;
								}
								nextTask = new Task(OpcBrowseTaskQueue, (Task myTask) =>
								{
									if (!IsReleased())
									{
										TagBrowseClose(tagBrowseProxy, ref state, browseProxyStateHandler);
									}
								});
							}
							break;

						// The Close result is not examined. The browse completes with the
						// collected tags and whatever browseError has accumulated.
						case BrowseProxyState.Close:
							nextTask = new Task(OpcBrowseTaskQueue, (Task myTask) =>
							{
								if (!IsReleased())
								{
									TagBrowseComplete(browseTask, ref state, opcTags.ToArray(), browseError);
								}
							});
							break;

						// Reached when state is already Complete. The queued task still fails the
						// browse unless the proxy has been released.
						default:
							nextTask = new Task(OpcBrowseTaskQueue, (Task myTask) =>
							{
								if (!IsReleased())
								{
									TagBrowseComplete(browseTask, ref state, null, OpcError.E_FAIL);
								}
							});
							break;
					}

					if (nextTask != null)
					{
						nextTask.Enqueue();
					}

					// The same handler is attached to each request task in turn, so it detaches
					// itself from the request that just finished.
					completedTask.Completed.Unregister(browseProxyStateHandler);
				};

				// _tagBrowseFactory is cleared in OnRelease, which is why the IsReleased() check
				// above must come first.
				tagBrowseProxy = _tagBrowseFactory.CreateTagBrowse();
				// Property IDs only widen the PSI field list when values are requested; otherwise
				// only the name and location fields are fetched.
				TagBrowseOpen(BuildTagBrowseOpenInputData(tagFilters, returnPropertyValues ? propertyIDs : null), tagBrowseProxy, ref state, browseProxyStateHandler);
			});

			TaskCallbackMethod<ITask> browseTaskCompletedHandler = null;
			// Once the browse task completes by any path, the Released handler is removed so a
			// later release does not touch a finished browse.
			browseTaskCompletedHandler = delegate (ITask completedTask)
			{
				Released -= proxyOnReleasedHandler;
				completedTask.Completed.Unregister(browseTaskCompletedHandler);
			};
			tagBrowseTask.Completed.Register(OpcBrowseTaskQueue, browseTaskCompletedHandler);

			// The body returns right after issuing Open, so the task is completed explicitly by
			// TagBrowseComplete through Complete() instead.
			tagBrowseTask.CompleteManually = true;
			// Not enqueued here; callers such as BrowseTagsAsHierarchy enqueue it themselves.
			return tagBrowseTask;
		}

		/// <summary>
		/// Gets tag information as a hierarchy.
		/// </summary>
		/// <param name="tagFilters">Filter for tag browse.</param>
		/// <param name="propertyIDs">Array of property IDs to return. Null for names and metadata.</param>
		/// <param name="returnPropertyValues">Return property values as well as names and metadata.</param>
		/// <returns>A task containing an error code and a list of tags.</returns>
		/// <remarks>
		/// All protected and internal methods are private to OpcBrowseTaskQueue
		/// and must only be called from that queue.
		/// </remarks>
		protected virtual Task<OpcError, OpcTagHierarchy> BrowseTagsAsHierarchy(string tagFilters, PropertyIDEnum[] propertyIDs, bool returnPropertyValues)
		{
			// Wraps BrowseTags: enqueues an inner flat browse and completes this task from the
			// inner task's result.
			Task<OpcError, OpcTagHierarchy> hierarchyTask = new Task<OpcError, OpcTagHierarchy>(OpcBrowseTaskQueue, (Task<OpcError, OpcTagHierarchy> browseTask) =>
			{
				Task<OpcError, OPCTag[]> opcTagHierarchyTask = BrowseTags(tagFilters, propertyIDs, returnPropertyValues);

				TaskCallbackMethod<ITask> tagBrowseCompletedHandler = null;
				tagBrowseCompletedHandler = delegate (ITask completedTask)
				{
					Task<OpcError, OPCTag[]> opcTagBrowseCompletedTask = completedTask as Task<OpcError, OPCTag[]>;
					OpcError opcTagError = opcTagBrowseCompletedTask.Prop1;
					// A successful inner browse that still carries no array is reported as E_FAIL.
					// Any inner error is passed through, with no hierarchy attached.
					if (opcTagError == OpcError.S_OK)
					{
						OPCTag[] opcTags = opcTagBrowseCompletedTask.Prop2;
						if (opcTags != null)
						{
							browseTask.Prop1 = OpcError.S_OK;
							browseTask.Prop2 = new OpcTagHierarchy(opcTags);
						}
						else
						{
							browseTask.Prop1 = OpcError.E_FAIL;
							browseTask.Prop2 = null;
						}
					}
					else
					{
						browseTask.Prop1 = opcTagError;
						browseTask.Prop2 = null;
					}

					completedTask.Completed.Unregister(tagBrowseCompletedHandler);
					browseTask.Complete();
				};
				opcTagHierarchyTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCompletedHandler);
				opcTagHierarchyTask.Enqueue();
			});

			hierarchyTask.CompleteManually = true;
			return hierarchyTask;
		}

		/// <summary>
		/// Maps one of six value properties to an item ID, but only when its configuration flag is
		/// on. Any other ID, or a disabled one, yields null. For example, PID_V_STATUS with Status
		/// enabled gives TagElementReference(cluster, tag, "Status").ToString().
		/// </summary>
		protected string BuildPropertyItemID(PropertyIDEnum propertyID, string cluster, string tag)
		{
			string field = null;
			if (propertyID == PropertyIDEnum.PID_V_FIELD) { if (Configuration.FieldValue) { field = "Field"; } else { return null; } }
			else if (propertyID == PropertyIDEnum.PID_V_VALID) { if (Configuration.ValidValue) { field = "Valid"; } else { return null; } }
			else if (propertyID == PropertyIDEnum.PID_V_OVERRIDE) { if (Configuration.Override) { field = "Override"; } else { return null; } }
			else if (propertyID == PropertyIDEnum.PID_V_OVERRIDEMODE) { if (Configuration.OverrideMode) { field = "OverrideMode"; } else { return null; } }
			else if (propertyID == PropertyIDEnum.PID_V_CONTROLMODE) { if (Configuration.ControlMode) { field = "ControlMode"; } else { return null; } }
			else if (propertyID == PropertyIDEnum.PID_V_STATUS) { if (Configuration.Status) { field = "Status"; } else { return null; } }
			else { return null; }

			return new TagElementReference(cluster, tag, field).ToString();
		}

		protected PropertyIDEnum[] GetAllAvailablePropertyIDs()
		{
			// Starts from every defined property ID and removes the six value properties whose
			// configuration flags are off. These are the same six flags checked in
			// BuildPropertyItemID and TagBrowseGetFields.
			List<PropertyIDEnum> properties = new List<PropertyIDEnum>(OpcPropertyIdDefinitions.GetAllPropertyIDs());
			if (!Configuration.FieldValue) { properties.Remove(PropertyIDEnum.PID_V_FIELD); }
			if (!Configuration.ValidValue) { properties.Remove(PropertyIDEnum.PID_V_VALID); }
			if (!Configuration.Override) { properties.Remove(PropertyIDEnum.PID_V_OVERRIDE); }
			if (!Configuration.OverrideMode) { properties.Remove(PropertyIDEnum.PID_V_OVERRIDEMODE); }
			if (!Configuration.ControlMode) { properties.Remove(PropertyIDEnum.PID_V_CONTROLMODE); }
			if (!Configuration.Status) { properties.Remove(PropertyIDEnum.PID_V_STATUS); }
			return properties.ToArray();
		}

		/// <summary>
		/// Error, brief and verbose logging use levels 0, 10 and 30 with the matching trace event
		/// type. Each checks ShouldLog before writing.
		/// </summary>
		protected void LogError(string title, string message)
		{
			if (Logger.ShouldLog(0, System.Diagnostics.TraceEventType.Error, LoggingCategory))
			{
				Logger.Write(title, message, 0, System.Diagnostics.TraceEventType.Error, LoggingCategory);
			}
		}

		protected void LogBrief(string title, string message)
		{
			if (Logger.ShouldLog(10, System.Diagnostics.TraceEventType.Information, LoggingCategory))
			{
				Logger.Write(title, message, 10, System.Diagnostics.TraceEventType.Information, LoggingCategory);
			}
		}

		protected void LogVerbose(string title, string message)
		{
			if (Logger.ShouldLog(30, System.Diagnostics.TraceEventType.Verbose, LoggingCategory))
			{
				Logger.Write(title, message, 30, System.Diagnostics.TraceEventType.Verbose, LoggingCategory);
			}
		}

		/// <summary>
		/// Each of the four request helpers sets state before creating and enqueuing its PSI task,
		/// so the shared callback sees the step that produced the result. A null handler means no
		/// callback is registered; the release path uses this to close without continuing the
		/// chain.
		/// </summary>
		private void TagBrowseOpen(TagBrowseOpenInputData openInputData, ITagBrowse tagBrowseProxy, ref BrowseProxyState state, TaskCallbackMethod<ITask> tagBrowseOpenCompletedHandler)
		{
			state = BrowseProxyState.Open;
			Task<TagBrowseOpenInputData, TagBrowseError> openTask = tagBrowseProxy.Open(openInputData);
			if (tagBrowseOpenCompletedHandler != null)
			{
				openTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseOpenCompletedHandler);
			}
			openTask.Enqueue();
		}

		private void TagBrowseFirst(ITagBrowse tagBrowseProxy, ref BrowseProxyState state, TaskCallbackMethod<ITask> tagBrowseFirstCompletedHandler)
		{
			state = BrowseProxyState.First;
			Task<TagBrowseError> firstTask = tagBrowseProxy.First();
			if (tagBrowseFirstCompletedHandler != null)
			{
				firstTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseFirstCompletedHandler);
			}
			firstTask.Enqueue();
		}

		private void TagBrowseNext(ITagBrowse tagBrowseProxy, ref BrowseProxyState state, TaskCallbackMethod<ITask> tagBrowseNextCompletedHandler)
		{
			state = BrowseProxyState.Next;
			Task<TagBrowseError> nextTask = tagBrowseProxy.Next();
			if (tagBrowseNextCompletedHandler != null)
			{
				nextTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseNextCompletedHandler);
			}
			nextTask.Enqueue();
		}

		private void TagBrowseClose(ITagBrowse tagBrowseProxy, ref BrowseProxyState state, TaskCallbackMethod<ITask> tagBrowseCloseCOmpletedHandler)
		{
			state = BrowseProxyState.Close;
			Task<TagBrowseError> closeTask = tagBrowseProxy.Close();
			if (tagBrowseCloseCOmpletedHandler != null)
			{
				closeTask.Completed.Register(OpcBrowseTaskQueue, tagBrowseCloseCOmpletedHandler);
			}
			closeTask.Enqueue();
		}

		private void TagBrowseComplete(Task<OpcError, OPCTag[]> browseTask, ref BrowseProxyState state, OPCTag[] opcTags, OpcError error)
		{
			// Tags are kept only on S_OK; any error result carries a null array.
			state = BrowseProxyState.Complete;
			browseTask.Prop1 = error;
			browseTask.Prop2 = (error == OpcError.S_OK) ? opcTags : null;
			browseTask.Complete();
		}

		/// <summary>
		/// Builds an OPCTag from the record the browse is positioned on. Any failed field read
		/// returns false and leaves opcTag null. A field that comes back as null PSI value becomes
		/// an empty string for the name, cluster and equipment.
		/// </summary>
		private bool TagBrowseGetFields(ITagBrowse tagBrowseProxy, PropertyIDEnum[] propertyIDs, bool returnPropertyValues, out OPCTag opcTag)
		{
			opcTag = null;

			string itemID;
			string nodeName;
			string branchName;
			OPCTagProperty[] properties = null;

			IPSIValue value;

			if (tagBrowseProxy.GetField(TagBrowseFieldId.Name, out value) != TagBrowseError.OK)
			{
				return false;
			}
			itemID = (value == null) ? string.Empty : value.GetAsString();

			if (tagBrowseProxy.GetField(TagBrowseFieldId.Cluster, out value) != TagBrowseError.OK)
			{
				return false;
			}
			nodeName = (value == null) ? string.Empty : value.GetAsString();

			// Equipment is read only in hierarchy mode, matching BuildTagBrowseOpenInputData,
			// which requests that field only in that mode.
			if (Configuration.BrowseHierarchy == ScadaBrowseHierarchy.Hierarchy)
			{
				if (tagBrowseProxy.GetField(TagBrowseFieldId.Equipment, out value) != TagBrowseError.OK)
				{
					return false;
				}
				branchName = (value == null) ? string.Empty : value.GetAsString();
			}
			else
			{
				branchName = string.Empty;
			}

			if (propertyIDs != null)
			{
				// properties runs parallel to propertyIDs by index. An undefined ID, or a value
				// property switched off in configuration, gets an OPC_E_INVALID_PID entry instead
				// of failing the whole tag.
				properties = new OPCTagProperty[propertyIDs.Length];
				for (int i = 0; i < propertyIDs.Length; ++i)
				{
					if (Enum.IsDefined(typeof(PropertyIDEnum), propertyIDs[i]) == false
						|| (propertyIDs[i] == PropertyIDEnum.PID_V_FIELD && !Configuration.FieldValue)
						|| (propertyIDs[i] == PropertyIDEnum.PID_V_VALID && !Configuration.ValidValue)
						|| (propertyIDs[i] == PropertyIDEnum.PID_V_OVERRIDE && !Configuration.Override)
						|| (propertyIDs[i] == PropertyIDEnum.PID_V_OVERRIDEMODE && !Configuration.OverrideMode)
						|| (propertyIDs[i] == PropertyIDEnum.PID_V_CONTROLMODE && !Configuration.ControlMode)
						|| (propertyIDs[i] == PropertyIDEnum.PID_V_STATUS && !Configuration.Status))
					{
						properties[i] = new OPCTagProperty(propertyIDs[i], null, null, OpcError.OPC_E_INVALID_PID);
					}
					else
					{
						// Without returnPropertyValues, each valid entry carries its property info
						// but a null value.
						OPCTagPropertyInfo propertyInfo = OpcPropertyIdDefinitions.PropertyIdToInfo(propertyIDs[i]);

						object propertyValue = null;
						if (returnPropertyValues)
						{
							if (propertyIDs[i] == PropertyIDEnum.PID_DATATYPE)
							{
								if (tagBrowseProxy.GetField(TagBrowseFieldId.ScaledType, out value) != TagBrowseError.OK)
								{
									return false;
								}
								// The data type is derived from two fields. scaled_type is
								// converted to a canonical VarEnum, and an arr_size greater than 1
								// ORs in VT_ARRAY; a size of 4, for example, yields an array of
								// the scalar type.
								System.Runtime.InteropServices.VarEnum scaletType = OpcDatatypeDefinitions.ConvertToCanonicalDatatype((TypeCode)value.GetAsInt16());

								if (tagBrowseProxy.GetField(TagBrowseFieldId.ArraySize, out value) != TagBrowseError.OK)
								{
									return false;
								}
								if (value.GetAsInt32() > 1)
								{
									scaletType |= System.Runtime.InteropServices.VarEnum.VT_ARRAY;
								}

								propertyValue = (short)scaletType;
							}
							else if (propertyIDs[i] == PropertyIDEnum.PID_ITEM_QUALITY)
							{
								// Browsing reads no live value, so quality is reported as waiting
								// for initial data rather than taken from PSI.
								Quality initialQuality = Torleren.Platform.PSI.Quality.BadWaitingForInitialData;
								propertyValue = (short)initialQuality.Generic;
							}
							else if (propertyIDs[i] == PropertyIDEnum.PID_ITEM_TIMESTAMP)
							{
								// The timestamp is the local time of the browse, not a value read
								// from PSI.
								propertyValue = DateTime.Now;
							}
							else if (propertyIDs[i] == PropertyIDEnum.PID_ITEM_ACCESS_RIGHTS)
							{
								propertyValue = 3;
							}
							else if (propertyIDs[i] == PropertyIDEnum.PID_SERVER_SCAN_RATE)
							{
								propertyValue = (float)Configuration.MinimumUpdateInterval;
							}
							else if (propertyIDs[i] == PropertyIDEnum.PID_EU_TYPE)
							{
								propertyValue = 0;
							}
							else if (propertyIDs[i] == PropertyIDEnum.PID_EU_INFO)
							{
								propertyValue = null;
							}
							else
							{
								// All other properties are read through the PSI field named for
								// them. That field was added to the open request by
								// BuildTagBrowseOpenInputData using the same name mapping.
								string fieldName = OpcPropertyIdDefinitions.PropertyIdToFieldName(propertyIDs[i]);
								if (tagBrowseProxy.GetField(TagBrowseField.IdLookup[fieldName], out value) != TagBrowseError.OK)
								{
									return false;
								}
								propertyValue = (value == null) ? null : OpcPropertyIdDefinitions.ConvertPSIValueToPropertyValue(value, propertyInfo.DataType);
							}
						}

						properties[i] = new OPCTagProperty(propertyIDs[i], propertyInfo, propertyValue, OpcError.S_OK);
					}
				}
			}

			opcTag = new OPCTag(nodeName, itemID, branchName, properties);
			return true;
		}

		/// <summary>
		/// Always requests cluster and tag, plus equipment in hierarchy mode. PID_DATATYPE adds
		/// scaled_type and arr_size, other IDs add their mapped field name when there is one, and
		/// duplicates are skipped. For example, [PID_DATATYPE, PID_DATATYPE] in flat mode gives
		/// "cluster,tag,scaled_type,arr_size".
		/// </summary>
		private TagBrowseOpenInputData BuildTagBrowseOpenInputData(string filters, PropertyIDEnum[] propertyIDs)
		{
			List<string> fields = new List<string>();
			fields.Add("cluster");
			fields.Add("tag");
			if (Configuration.BrowseHierarchy == ScadaBrowseHierarchy.Hierarchy)
			{
				fields.Add("equipment");
			}
			if (propertyIDs != null)
			{
				for (int i = 0; i < propertyIDs.Length; ++i)
				{
					if (propertyIDs[i] == PropertyIDEnum.PID_DATATYPE)
					{
						if (!fields.Contains("scaled_type")) { fields.Add("scaled_type"); }
						if (!fields.Contains("arr_size")) { fields.Add("arr_size"); }
					}
					else
					{
						string fieldName = OpcPropertyIdDefinitions.PropertyIdToFieldName(propertyIDs[i]);
						if (fieldName != null)
						{
							if (!fields.Contains(fieldName)) { fields.Add(fieldName); }
						}
					}
				}
			}

			return new TagBrowseOpenInputData(filters, String.Join(",", fields), String.Empty, String.Empty, true);
		}

		private void HandleClientIOStateChangedEvent(string ioServerName, IOServerStateChange stateChange)
		{
			// Queues the log entry and the OnClientIOStateChanged hook onto the browse queue, so
			// overrides run where the class requires its members to run.
			Task releaseTask = new Task(OpcBrowseTaskQueue, (Task myTask) =>
			{
				LogBrief("IOStateChange", String.Format("The following IO state change occurred: {0} {1}.", ioServerName, stateChange.ToString()));
				OnClientIOStateChanged();
			});
			releaseTask.Enqueue();
		}

		/// <summary>
		/// BrowseTags reads this to interpret each request result. Open, First and Next mean a
		/// request is in flight and the browse must be closed on release.
		/// </summary>
		enum BrowseProxyState
		{
			Open,
			First,
			Next,
			Close,
			Complete
		}

		private ITagBrowseFactory _tagBrowseFactory;
		private IClientProxy _clientProxy;

		private delegate void ReleasedEventHandler();
		private event ReleasedEventHandler Released;
		/// <summary>
		/// Read and written only by tasks on OpcBrowseTaskQueue.
		/// </summary>
		private bool _released;

		#region Static

		/// <summary>
		/// Builds a filter for the PSI tag browse call.
		/// </summary>
		/// <param name="itemIDInfo">Item ID to build the filter from.</param>
		/// <returns>The filter for the PSI tag browse call.</returns>
		/// <remarks>
		/// May be called on any thread.
		/// </remarks>
		protected static string BuildTagBrowseFilterFromItemID(ItemIDInfo itemIDInfo)
		{
			// A null item ID gives an empty filter. Tag info takes precedence over branch info,
			// and an item ID with neither yields null.
			if (itemIDInfo == null)
			{
				return String.Empty;
			}
			else if (itemIDInfo.TagInfo != null)
			{
				return BuildTagBrowseFilterFromTag(itemIDInfo.TagInfo);
			}
			else if (itemIDInfo.BranchInfo != null)
			{
				return BuildTagBrowseFilterFromBranch(itemIDInfo.BranchInfo);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Finds a tag by item ID in the passed list.
		/// </summary>
		/// <param name="tags">List of tags to search in.</param>
		/// <param name="itemIDInfo">Item ID of the tag to search for.</param>
		/// <returns>The found tag or null in not found.</returns>
		/// <remarks>
		/// May be called on any thread.
		/// </remarks>
		protected static OPCTag FindTagByItemID(List<OPCTag> tags, ItemIDInfo itemIDInfo)
		{
			// Returns the first tag whose name matches case-insensitively. An empty cluster in the
			// item ID matches any cluster, and itemIDInfo.TagInfo must be non-null.
			return tags.Find((OPCTag tag) =>
			{
				TagInfo tagInfo = itemIDInfo.TagInfo;
				bool tagMatch = (String.Compare(tag.TagName, tagInfo.TagName, true) == 0);
				bool clusterMatch = String.IsNullOrEmpty(tagInfo.ClusterName) || (String.Compare(tag.ClusterName, tagInfo.ClusterName, true) == 0);
				return tagMatch && clusterMatch;
			});
		}

		// Private 

		private static string BuildTagBrowseFilterFromBranch(BranchInfo branchInfo)
		{
			// Names are inserted as they are. Cluster "C1" alone gives "(cluster=C1)", and with
			// equipment "Pump" it gives "(cluster=C1 AND equipment=Pump.*)".
			if (String.IsNullOrEmpty(branchInfo.EquipmentName))
			{
				return String.Format("({0}={1})", "cluster", branchInfo.ClusterName);
			}
			else
			{
				return String.Format("({0}={1} AND {2}={3}.*)", "cluster", branchInfo.ClusterName, "equipment", branchInfo.EquipmentName);
			}
		}

		private static string BuildTagBrowseFilterFromTag(TagInfo tagInfo)
		{
			// Tag "T1" with no cluster gives "(tag=T1)". With cluster "C1" it gives "(tag=T1 AND
			// cluster=C1)".
			if (String.IsNullOrEmpty(tagInfo.ClusterName))
			{
				return String.Format("({0}={1})", "tag", tagInfo.TagName);
			}
			else
			{
				return String.Format("({0}={1} AND {2}={3})", "tag", tagInfo.TagName, "cluster", tagInfo.ClusterName);
			}
		}

		#endregion // Static
	}
}
