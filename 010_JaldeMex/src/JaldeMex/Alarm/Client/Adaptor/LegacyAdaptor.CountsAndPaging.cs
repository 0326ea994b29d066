/*
 * Keeps a row cursor per alarm-view handle, runs alarm count sessions, pages through views, and
 * switches the current user session. MoveTo caches the chosen row as AlarmData in m_alarmViewData
 * and its index in m_alarmViewPositions, and GetCurrentRow, MoveNext and GetFieldsCount read those
 * two tables, so MoveTo must succeed first. Count sessions live both in m_alarmCountManager and in
 * m_countSessionsByID. Handles parked through AlarmCountBlock in m_blockedCicode keep
 * GarbageCollect from discarding their session until AlarmCountUnblock fires them. Login and
 * logout replace m_userSession and hand the same session to m_eventQueueManager.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using Torleren.PelnoVik.Kernel;

using JaldeMex.Alarm.Client.Connection.Manager;
using JaldeMex.Alarm.Client.Model;
using JaldeMex.Alarm.Client.Model.Interfaces;


#pragma warning disable 1591 // disable warnings for missing comment tags
#pragma warning disable 0419 // disable warnings for ambiguous references

namespace JaldeMex.Alarm.Client.Adaptor
{
	public partial class LegacyAdaptor : System.IDisposable
	{

		/*==========================================================================
		 * $FUNCTION:  MoveTo()
		 *=========================================================================*/
		[return: MarshalAs(UnmanagedType.U1)]
		public bool            MoveTo(Int16 handle, int rowNo)                
		{            
  			// Succeeds only for rowNo from 0 to GetNoRecords - 1, and GetNoRecords is 0 for a
  			// missing, not-Ok or row-less view. With 10 rows, rowNo 10 returns false and leaves
  			// the cached row and position as they were.
  			IAlarmView           alarmView;
			AlarmData            alarmData = null;
	
			alarmView = null;

			if (rowNo >= 0 && rowNo < GetNoRecords(handle))
			{
				alarmView = m_alarmViews.Find(handle);

				if (null != alarmView)
				{
					// The new row is converted before the old one is disposed, so a failure here
					// leaves the previous cursor intact.
					alarmData = AlarmData.GetAlarmDataFromRow(alarmView[rowNo]);

					if (m_alarmViewData.ContainsKey(handle) == true)
					{
						// m_alarmViewData owns the AlarmData of each handle. An instance handed
						// out earlier by GetCurrentRow is disposed here once the cursor moves.
						AlarmData alarmDataOld = m_alarmViewData[handle];
						if (null != alarmDataOld)
						{
							alarmDataOld.Dispose();
						}
					}

					m_alarmViewData[handle] = alarmData;
					// The index is kept apart from the data so that MoveNext can step from it and
					// GetFieldsCount can re-read the row.
					m_alarmViewPositions[handle] = rowNo;
					return true;
				}
			}

			return false;
		}

		/*=========================================================================
		 * Move view to next record
		 *=========================================================================*/
		[return: MarshalAs(UnmanagedType.U1)]
		public bool            MoveNext(Int16 handle)
		{
			bool ret = false;
			// Without a successful MoveTo on this handle there is no position and the result is
			// false. At the last row the next index is out of range. For example, with 3 rows at
			// index 2, the call tries 3 and returns false, and the position stays at 2.
			if (m_alarmViewPositions.ContainsKey(handle) == true)
			{
				ret =  MoveTo(handle, m_alarmViewPositions[handle] + 1);
			}
			return ret;
		}



		/*=========================================================================
		 * FUNCTION:    GetCurrentRow()
		 * DESCRIPTION: Returns the current row data of the specified view.
		 *=========================================================================*/
		public AlarmData GetCurrentRow(Int16 handle)
		{
			AlarmData ret = null;

			ret = null;

			m_alarmViewData.TryGetValue(handle, out ret);

			// When no MoveTo has succeeded for the handle, the caller gets a fresh empty AlarmData
			// instead of null. That record is not stored in m_alarmViewData, so MoveTo will not
			// dispose it.
			if (null == ret)
			{
				Logger.Write("Exception", "Could not find requested alarm data - returning empty record", 0, TraceEventType.Warning, LoggingCategory);
				// Set to empty record if something is wrong
				ret = new AlarmData(null);
			}

			return ret;
		}


		/*==========================================================================
		 * $FUNCTION:    GetNoRecords()
		 *=========================================================================*/
		public int GetNoRecords(Int16 handle)
		{
			IAlarmView view = null;
			int ret = 0;

			view = m_alarmViews.Find(handle);

			// A missing view, a view not in the Ok state, and an empty view all give 0, so callers
			// cannot tell them apart.
			if (null != view && view.State == AlarmViewState.Ok && view.Rows != null)
			{
				ret = view.Rows.Count;
			}

			return ret;
		}
		/*=========================================================================
		 * FUNCTION:    GetFieldsCount()
		 * DESCRIPTION: Get the number of FIELDS currently active in the view...
		 *=========================================================================*/
		public int                       GetFieldsCount(Int16 handle)
		{
			IAlarmView view = null;
			IAlarmRow  row  = null;
			// -1 means no usable view, no recorded position, or no row at that position.
			int        ret  = -1;

			view = m_alarmViews.Find(handle);

			if (null != view && view.State == AlarmViewState.Ok && view.Rows != null && m_alarmViewPositions.ContainsKey(handle))
			{
				int viewPos = m_alarmViewPositions[handle];

				// The live row at the stored index is read here, not the AlarmData cached by
				// MoveTo.
				row = view[viewPos];

				if (null != row)
				{
					ret = row.FieldsCount;
				}
			}

			return ret;
		}

		/*========================================================================
		 * FUNCTION:    CreateDataCount().
		 * DESCRIPTION: Creates a data count using the supplied filter.
		 *========================================================================*/
		public ITask<IDataCount> CreateDataCount(IAlarmFilter filter)
		{
			ITask<IDataCount> asyncCall =  null;

			asyncCall = null;

			// Until m_userSession is set, for example by LoginUser or SetUserSession, a warning is
			// logged and null is returned instead of a task.
			if (null == m_userSession)
			{
				LoggingHelper.WriteLog(
					LoggingConstraint.Create(0, TraceEventType.Warning, "AlarmClient") ,
					FormattedMethodName("LegacyAdaptor::CreateDataCount"), FormatHelper.Create(" Attempted to create data count before session fully created"));
			}
			else
			{
				asyncCall = m_userSession.CreateDataCount(filter);
			}

			return asyncCall;
		}
	 #region  Count Session implementation
		/*============================================================================
		 * FUNCTION:    AlarmCountFactoryCreate
		 * DESCRIPTION: Set up a view containing the counts for display on a background 
		 *              analog indicator.
		 *============================================================================*/
		public LegacyAdaptorAlarmCount AlarmCountFactoryCreate(IAlarmFilter filter, string identity, AlarmCountType type)
		{

			string          areaFilterString = null;
			string          showAlarmsCategoryFilter = null;
			LegacyAdaptorAlarmCount alarmCount = null;
			ITask<AlarmError> taskAreaFilter = null;
			ITask<AlarmError> taskCategoryFilter = null;
			alarmCount = null;
	
			// A null filter or a null identity returns null without writing any log.
			if ((null == filter) || (null == identity))
			{
				return null;
			}

			LoggingHelper.WriteLog(
				LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient") ,
				FormattedMethodName("LegacyAdaptor::AlarmCountFactoryCreate"), 
				FormatHelper.Create(" filter=({0}:{1}) identity={2}", filter.Type, filter.RowFiltersAsString, identity));


			//
			// Do not create count session when the user of the specified is found.
			//
			if (null != m_alarmCountManager.LocateByIdentity(identity))
			{
				return null;
			}

			int nCountID = AlarmCountNextID();
			// -1 from AlarmCountNextID means no ID could be assigned, so no session is made.
			if (-1 == nCountID)
			{
				return null;
			}

			areaFilterString = GetDefaultUserAreaFilterString();
			// Any area filter the caller put on the filter is replaced with the user's default
			// area filter string. The task is run with Execute, unlike the Enqueue calls elsewhere
			// in this class.
			taskAreaFilter = filter.SetAreaFilterAsString(areaFilterString);

			if (null != taskAreaFilter)
			{
				taskAreaFilter.Execute();
			}

			// A category filter is filled in only when the caller gave none and the type is one of
			// these five. Any other type keeps a null category filter.
			if ((null == filter.CategoryFilterAsString) &&
				(filter.Type == FilterType.Historical || filter.Type == FilterType.Journal || filter.Type == FilterType.Alarm ||
				filter.Type == FilterType.Disabled || filter.Type == FilterType.Suppressed))
			{
				//
				// If the caller does not specify the Alarm Category filter and the filter type
				// belongs to either Alarm, Journal Current or Journal Historical, set the filter 
				// with the value of key "ShowAlarmsCategory" in the AlarmClient.ini file.
				//
				showAlarmsCategoryFilter = GetShowAlarmCategoryFilterString();
				taskCategoryFilter = filter.SetCategoryFilterAsString(showAlarmsCategoryFilter);

				if (null != taskCategoryFilter)
				{
					taskCategoryFilter.Execute();
				}
			}


			alarmCount = new LegacyAdaptorAlarmCount(this, filter, identity, nCountID, type);

			// Only a session the manager accepts is entered in m_countSessionsByID, which is the
			// table GarbageCollect walks.
			if ((null != alarmCount) && m_alarmCountManager.Add(alarmCount))
			{
				m_countSessionsByID.Add(nCountID, alarmCount);
			}

			return alarmCount;
		}


		/*============================================================================
		 * FUNCTION:    AlarmCountCreate
		 *============================================================================*/
		public int AlarmCountCreate(Int16 type, string filterString, string fields, string orderKeys, string clusterNames, int iKeepAliveMilliseconds, AlarmCountType countType)
		{
			LegacyAdaptorAlarmCount alarmCount = null;
			IAlarmFilter filter = null;

			alarmCount = null;


			// The runtime's display type is mapped to a filter type before any lookup. The same
			// filter type later picks the default fields.
			FilterType filterType = DisplayTypeToFilterType((AlarmDisplayType)type);
			string request       = null;
			string identityString = null;

			filter = null;

			// GetAlarmCount fills request and identityString through ref, and filter through out.
			// These are used below when no existing count comes back.
			alarmCount = GetAlarmCount(filterString, filterType, countType, ref request, ref identityString, out filter);

			if (null != alarmCount)
			{
				// Update keep alive (count is "shared" between clients)
				if (iKeepAliveMilliseconds > alarmCount.KeepAlive)
				{
					alarmCount.KeepAlive = iKeepAliveMilliseconds;
				}
				return alarmCount.ID;
			}
			else 
			{
				//Need to create a new count object...
				if (null == filter)
				{
					// With no fields given, the primary keys of the filter type are joined with
					// commas and used as the field list.
					if (string.IsNullOrEmpty(fields))
					{
						// Apply default fields
						fields = string.Join(",", AlarmFilterConstants.PrimaryKeysByType[filterType]);
					}

					filter = AlarmCreateFilter(filterType, filterString, fields, orderKeys, clusterNames, false);
				}


				// The request and identity filled in by GetAlarmCount are passed on, so the alias
				// and identity of the new session match that lookup.
				return AlarmCountCreate(filter, iKeepAliveMilliseconds, request, identityString, countType);
			}
		}

		/*============================================================================
		 * FUNCTION:    AlarmCountCreate
		 * DESCRIPTION: Creates the count session for a filter, under the identity and
		 *              the request alias GetAlarmCount gave, and returns its ID.
		 *============================================================================*/
		private int AlarmCountCreate(IAlarmFilter filter, int iKeepAliveMilliseconds, string request, string identityString, AlarmCountType countType)
		{
			LegacyAdaptorAlarmCount alarmCount = null;

			// No session comes back for a null filter or identity, an identity already in use,
			// or when no ID is free; -1 then tells the runtime no count was made.
			alarmCount = AlarmCountFactoryCreate(filter, identityString, countType);

			if (null == alarmCount)
			{
				return -1;
			}

			// A new session takes the caller's keep-alive as given. The grow-only rule applies
			// only when an existing count is reused.
			alarmCount.KeepAlive = iKeepAliveMilliseconds;

			// The alias leads the next request written the same way straight to this count.
			m_alarmCountManager.AddAlias(request, alarmCount);

			return alarmCount.ID;
		}

		/// <summary>
		/// Returns null with bReady false when the manager is null or the ID is unknown. Otherwise
		/// the results come back whether or not they are ready, and the access time is refreshed on
		/// every read.
		/// </summary>
		public IAlarmCountResults AlarmCountRead(int hCountSession, ref bool bReady)
		{
			IAlarmCountResults countResults = null;
			LegacyAdaptorAlarmCount alarmCount = null;

			bReady = false;

			if (null == m_alarmCountManager)
			{
				return null;
			}

			countResults = null;

			if (TryGetByID(hCountSession, ref alarmCount))
			{
				alarmCount.UpdateAccessTime();
				countResults = alarmCount.Results;

				// Only the Complete and Stopped states report ready. Any other state returns the
				// current results with bReady false.
				if ((DataCountState.Complete == countResults.CountState) ||
					(DataCountState.Stopped == countResults.CountState))
				{
					bReady = true;
				}
				else
				{
					bReady = false;
				}

				LoggingHelper.WriteLog(
					LoggingConstraint.Create(40, TraceEventType.Information, "AlarmClient") ,
					FormattedMethodName("LegacyAdaptor::AlarmCountRead"), 
					FormatHelper.Create("nCountID={0} bReady={1} Count={2} Identity={3}", hCountSession, bReady, countResults.RecordCount, alarmCount.Identity));
			}

			return countResults;
		}


		/// <summary>
		/// Reads counts from a view handle, not from a count session ID. An unknown view returns -1
		/// with bReady still true. Otherwise GetAvailableRecords sets both the count and bReady.
		/// </summary>
		public int AlarmCountReadAn(Int16 viewHandle, ref bool bReady)
		{
			int nCount = -1;
			IAlarmView alarmView = null;

			bReady = true;

			nCount = -1;
			alarmView = GetView(viewHandle);

			if (null != alarmView)
			{
				nCount = alarmView.GetAvailableRecords(out bReady);
			}

			LoggingHelper.WriteLog(
				LoggingConstraint.Create(40, TraceEventType.Information, "AlarmClient") ,
				FormattedMethodName("LegacyAdaptor::AlarmCountReadAn"), 
				FormatHelper.Create(" hView={0} bReady={1} iCount={2}", viewHandle, bReady, nCount));

			return nCount;
		}


		/// <summary>
		/// An unknown count ID is ignored silently. The handles are kept in a List, so blocking the
		/// same hCode twice makes AlarmCountUnblock raise the event twice for it.
		/// </summary>
		public void AlarmCountBlock(int nCountID, Int16 hCode)
		{
			LegacyAdaptorAlarmCount alarmCount = null;

			if (TryGetByID(nCountID, ref alarmCount))
			{
				//
				// Saving the blocked cicode handle here...
				//
				if (null == m_blockedCicode)
				{
					// The table is created lazily, so every reader checks m_blockedCicode for null
					// first.
					m_blockedCicode = new Dictionary<LegacyAdaptorAlarmCount, List<Int16> >();
				}

				if (false == m_blockedCicode.ContainsKey(alarmCount))
				{
					m_blockedCicode.Add(alarmCount, new List<Int16>());
				}

				m_blockedCicode[alarmCount].Add(hCode);

				LoggingHelper.WriteLog(
					LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient") ,
					FormattedMethodName("LegacyAdaptor::AlarmCountBlock"), 
					FormatHelper.Create(" nCountID={0} hCode={1} Identity={2}", nCountID, hCode, alarmCount.Identity));
			}
		}


		public void AlarmCountUnblock(LegacyAdaptorAlarmCount alarmCount)
		{
			List<Int16> blockedCicode = null;

			// The session must still be registered under its ID, as this very object. The
			// reference comparison skips a session whose ID now maps to a different object.
			if ((null != alarmCount)      &&
				(null != m_countSessionsByID) &&
				(true == m_countSessionsByID.ContainsKey(alarmCount.ID)) &&
				((object)m_countSessionsByID[alarmCount.ID] == (object)alarmCount) &&
				(null != m_blockedCicode) &&
				true == m_blockedCicode.TryGetValue(alarmCount, out blockedCicode))
			{
				// With no subscriber, no callbacks are made, but the blocked handles are still
				// dropped below, and later handles cannot receive these results.
				if (null != AlarmCountUnblockedEvent)
				{
					//
					// Unblock any "blocked" cicode.
					//
					foreach (Int16 hCode in blockedCicode)
					{
						// Results are read anew for each handle, and the access time is refreshed
						// once per handle raised.
						IAlarmCountResults countResult = alarmCount.Results;

						LoggingHelper.WriteLog(
							LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient") ,
							FormattedMethodName("LegacyAdaptor::AlarmCountUnblock"), 
							FormatHelper.Create(" blockedCicode={0} RecordCount={1} CountState={2} Identity={3}", hCode, countResult.RecordCount, countResult.CountState, alarmCount.Identity));

						alarmCount.UpdateAccessTime();

						AlarmCountUnblockedEvent(hCode, countResult, alarmCount.Type);
					}

				}

				// Remove from list of blocked Cicode. Removal is done in a separate step so that
				// the removal does not affect the list enumerator in the foreach loop.
				m_blockedCicode.Remove(alarmCount);


			}
		}


		/*=========================================================================
		 * FUNCTION:   AlarmCountDiscard
		 *=========================================================================*/
		public void AlarmCountDiscard(LegacyAdaptorAlarmCount alarmCount)
		{
			ITask asyncAction = null;

			// Debug.Assert is compiled only in debug builds. In other builds a null session fails
			// at the log call below, so callers must pass a non-null session.
			Debug.Assert(null != alarmCount);


			LoggingHelper.WriteLog(
				LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient") ,
				FormattedMethodName("LegacyAdaptor::AlarmCountDiscard"), 
				FormatHelper.Create(" alarmCount={0} {1}", alarmCount.ID, alarmCount.Identity));

			// The release task is queued first, and then the session is removed from the ID table
			// and from the manager.
			asyncAction = alarmCount.Release();

			if (null != asyncAction)
			{
				asyncAction.Enqueue();
			}

			if (null != m_countSessionsByID)
			{
				m_countSessionsByID.Remove(alarmCount.ID);
			}

			if (null != m_alarmCountManager)
			{
				m_alarmCountManager.Remove(alarmCount);
			}
		}

		public void GarbageCollectNow(ref int nLimitMS)
		{
			// The current local time is the reference that IsExpired is checked against.
			DateTime startTime = DateTime.Now;
			DateTime stopTime = startTime.AddMilliseconds(nLimitMS);
			GarbageCollect(startTime, stopTime);
		}
   
		[return: MarshalAs(UnmanagedType.U1)]
		public bool GarbageCollect(DateTime startTime, DateTime stopTime)
		{

			LegacyAdaptorAlarmCount          alarmCount = null;
			List<LegacyAdaptorAlarmCount> discardList = null;

			alarmCount = null;

			if (null != m_countSessionsByID)
			{
				// Expired sessions are collected first and discarded in a second loop.
				// AlarmCountDiscard removes entries from m_countSessionsByID, which must not
				// change while its Values are being enumerated.
				discardList = new List<LegacyAdaptorAlarmCount>(new List<LegacyAdaptorAlarmCount>());
				//
				// Search through the list and discard any alarm count session "only if" it is not 
				// given the blocked result from cicode.
				//

				foreach (LegacyAdaptorAlarmCount count in m_countSessionsByID.Values)
				{
		    
					if (null != count)
					{
						// A session with blocked handles is kept even when it has expired, until
						// AlarmCountUnblock clears its entry.
						bool bBlocked = ((null != m_blockedCicode) ? (m_blockedCicode.ContainsKey(count)) : (false));

						if (false == bBlocked && count.IsExpired(startTime))
						{
							discardList.Add(count);
						}				
					}
				} // end foreach...

				foreach (LegacyAdaptorAlarmCount count in discardList)
				{
					AlarmCountDiscard(count);
				}
			}

			// The result is true in every case.
			return true;
		}

#endregion

		/*=============================================================================
		 * FUNCTION:    Paging
		 * DESCRIPTION: Client side paging using an alarm filter.
		 *=============================================================================*/

		public int TotalNumberOfRecords(short hView)
		{
			// Returns -1 for an unknown view. For a view that implements IBrowseResults it returns
			// the browse total cast to int, and otherwise the row count from GetNoRecords.
			int            nRet       = 0;
			IBrowseResults pagingView = null;
			IAlarmView     alarmView  = null;

			pagingView = null;

			alarmView = GetView(hView);

			if (null != alarmView)
			{
				pagingView = alarmView as IBrowseResults;

				if (null != pagingView)
				{
					nRet = (int)pagingView.TotalNumberOfRecords;
				}
				else
				{
					nRet = GetNoRecords(hView);
				}
			}
			else
			{
				nRet = -1;
			}

			return nRet;
		}
		public int TotalPages(short hView)
		{
			// Returns -1 for an unknown view, and 1 for a view without paging support, which
			// counts as a single page.
			int            nRet = 0;
			IBrowseResults pagingView = null;
			IAlarmView     alarmView = null;

			pagingView = null;

			alarmView = GetView(hView);

			if (null != alarmView)
			{
				pagingView = alarmView as IBrowseResults;

				if (null != pagingView)
				{
					nRet = pagingView.TotalPages;
				}
				else
				{
					nRet = 1;
				}
			}
			else
			{
				nRet = -1;
			}

			return nRet; 
		}
		public int PageIndex(short hView)
		{
			// Returns -1 for an unknown view, and 0 for a view without paging support.
			int            nRet = 0;
			IBrowseResults pagingView = null;
			IAlarmView     alarmView = null;

			pagingView = null;

			alarmView = GetView(hView);

			if (null != alarmView)
			{
				pagingView = alarmView as IBrowseResults;

				if (null != pagingView)
				{
					nRet = pagingView.PageIndex;
				}
				else
				{
					nRet = 0;
				}
			}
			else
			{
				nRet = -1;
			}

			return nRet;
		}

		public Int16 PageNext(Int16 hView)
		{
			IBrowseResults pagingView = null;
			// -1 means an unknown view, no paging support, or no task. 412 means the view is
			// already on the last page. 0 means the load task was queued, not finished. With 5
			// pages, index 4 gives 412 and index 3 queues page 4.
			Int16          nRet       = -1;
			ITask          task       = null;
			IAlarmView     alarmView  = null;

			pagingView = null;
			task = null;

			alarmView = GetView(hView);

			if (null != alarmView)
			{
				pagingView = alarmView as IBrowseResults;

				if (null != pagingView)
				{
					if (pagingView.PageIndex < (pagingView.TotalPages - 1))
					{
						task = pagingView.LoadNextPage();

						if (null != task)
						{
							task.Enqueue();
							nRet = 0;
						}
					}
					else
					{
						nRet = 412;
					}
				} // end if pagingView != null
			} // end if view != null


			return nRet;
		}

		public Int16 PagePrevious(Int16 hView)
		{
			IBrowseResults pagingView = null;
			// The codes match PageNext, except that 412 is returned at index 0.
			Int16          nRet = -1;
			ITask          task = null;
			IAlarmView     alarmView = null;

			pagingView = null;
			task = null;

			alarmView = GetView(hView);

			if (null != alarmView)
			{
				pagingView = alarmView as IBrowseResults;

				if (null != pagingView)
				{
					if (pagingView.PageIndex > 0)
					{
						task = pagingView.LoadPreviousPage();

						if (null != task)
						{
							task.Enqueue();
							nRet = 0;
						}
					}
					else
					{
						nRet = 412;
					}
				}  // end if pagingView != null
			} // end if view != null


			return nRet;

		}

		public Int16 PageFirst(Int16 hView)
		{
			ITask          task = null;
			IBrowseResults pagingView = null;
			IAlarmView     alarmView = null;

			pagingView = null;
			task = null;


			// There is no bounds check, so this returns 0 even when the view is already on the
			// first page, and it never returns 412.
			Int16 nRet = -1;

			alarmView = GetView(hView);

			if (null != alarmView)
			{
				pagingView = alarmView as IBrowseResults;

				if (null != pagingView)
				{
					task = pagingView.LoadFirstPage();

					if (null != task)
					{
						task.Enqueue();
						nRet = 0;
					}
				} // end if pagingView != null
			} // end if view != null

			return nRet;
		}

		public Int16 PageLast(Int16 hView)
		{
			ITask          task = null;
			IBrowseResults pagingView = null;
			IAlarmView     alarmView = null;

			pagingView = null;
			task = null;

			// Like PageFirst, this queues the load without checking whether the view is already on
			// the last page.
			Int16 nRet = -1;

			alarmView = GetView(hView);

			if (null != alarmView)
			{
				pagingView = alarmView as IBrowseResults;

				if (null != pagingView)
				{
					task = pagingView.LoadLastPage();

					if (null != task)
					{
						task.Enqueue();
						nRet = 0;
					}
				} // end if pagingView != null

			} // end if view != null

			return nRet;

		}

		public Int16 Page(Int16 hView, int num)
		{
			IBrowseResults pagingView = null;
			Int16          nRet = -1;
			ITask          task = null;
			IAlarmView     alarmView = null;

			pagingView = null;
			task = null;

			alarmView = GetView(hView);

			if (null != alarmView)
			{
				pagingView = alarmView as IBrowseResults;

				if (null != pagingView)
				{
					// Accepted numbers are those from 0 to TotalPages - 1. With 5 pages,
					// that is 0 to 4.
					if ((num >= 0) && (num < pagingView.TotalPages))
					{
						task = pagingView.ChangePage(num);

						if (null != task)
						{
							task.Enqueue();
							nRet = 0;
						}
					}
					else
					{
						// For example, with 5 pages, a num of -1 or 5 ends here.
						nRet = 412;
					}
				} // end if pagingView != null
			} // end if view != null

			return nRet;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool            IsFirstPage(Int16 hView)
		{
			// An unknown view gives -1 and so false. A view without paging support gives 0 and so
			// true.
			return (PageIndex(hView) == 0) ? (true) : (false);
		}
		[return: MarshalAs(UnmanagedType.U1)]
		public bool            IsLastPage(Int16 hView)
		{
			// A view without paging support has index 0 and total 1, so it is both first and last.
			// An unknown view compares -1 with -2 and gives false.
			int pageIndex     = PageIndex(hView);
			int pageIndexLast = TotalPages(hView) - 1;
			return (pageIndex == pageIndexLast) ? (true) : (false);
		}

		public static void SetRuntimeCallbackForGetDefaultUserArea(RuntimeCallbackForGetBooleanArray fn)
		{
			// The callback is held in a static field, so the last call applies to every
			// LegacyAdaptor instance.
			m_AlarmClientGetDefaultUserArea = fn;
		}

		public ITask LoginUser(IDBCredential credential, int localeId)
		{
			ITask task = null;

			task = null;

			if (null == credential)
			{
				// A null credential throws before any session is looked up or changed.
				throw new ArgumentNullException("Credentials can not be null");
			}

			LoggingHelper.WriteLog(
				LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient") ,
				FormattedMethodName("LegacyAdaptor::LoginUser"), 
				FormatHelper.Create(" userName={0}", (null != credential.UserName) ? (credential.UserName) : ("<nullptr>")));


			//
			// Find the existing user session or create a new session.
			//
			m_userSession = GetUserSession(credential);
			//
			// Update the session.
			//
			m_eventQueueManager.UserSession = m_userSession;



			// When a named Windows account maps to the guest session, the session's credential is
			// switched. That task is queued before LogIn is requested.
			if (DBCredentialType.WindowsAccount == credential.CredentialType && 
				DBCredentialType.Guest == m_userSession.UserCredential.CredentialType &&
				false == string.IsNullOrEmpty(credential.UserName))
			{
				//
				// Change credential to the Windows Credential!!!
				//            
				ITask setCredentialTask = SetCredential(credential);

				if (null != setCredentialTask)
				{
					setCredentialTask.Enqueue();
				}
			}


			//
			// Login asynchronously!
			//
			task = m_userSession.LogIn(localeId);

			// OnChangeUser runs on m_callbackTaskQueue when the login completes. The returned task
			// is not queued here, so the caller must run it.
			if (null != task)
			{
				task.Completed.Register(m_callbackTaskQueue, OnChangeUser);
			}

			return task;
		}

		public ITask LoginUser(IDBCredential credential)
		{
			// Uses locale 0 for callers that have no locale.
			ITask task = LoginUser(credential, 0);

			return task;
		}


		[return: MarshalAs(UnmanagedType.U1)]
		public bool LogoutUser(string userName)
		{
			ITask asyncLogout = null;
			IUserConnectionSession userSession = null;

			asyncLogout = null;


			LoggingHelper.WriteLog(
				LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient") ,
				FormattedMethodName("LegacyAdaptor::ClientLogout"));


			userSession = FindUserSession(userName);

			// An unknown name or the guest session returns false, and nothing is queued.
			if (null != userSession && false == userSession.IsGuestUserSession)
			{
				asyncLogout = userSession.LogOut();

				if (null != asyncLogout)
				{
					// Unlike the parameterless overload, m_userSession is not changed here. The
					// switch is left to OnChangeUser once the logout completes.
					asyncLogout.Completed.Register(m_callbackTaskQueue, OnChangeUser);
					asyncLogout.Enqueue();
					return true;
				}
			}

			return false;

		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool LogoutUser()
		{
			ITask task = null;

			LoggingHelper.WriteLog(
				LoggingConstraint.Create(30, TraceEventType.Information, "AlarmClient") ,
				FormattedMethodName("LegacyAdaptor::LogoutUser"));


			// Returns false when there is no session or the current session is already the guest
			// session.
			if (null != m_userSession && false == m_userSession.IsGuestUserSession)
			{
				task = m_userSession.LogOut();

				if (null != task)
				{
					task.Enqueue();
				}


				// The guest session is installed right away, without waiting for the logout task.
				// UpdateUserContexts then runs directly, and OnChangeUser is not registered.
				IDBCredential userCredential = new GuestDBCredential();
				m_userSession = GetUserSession(userCredential);
				m_eventQueueManager.UserSession = m_userSession;
				UpdateUserContexts();

				return true;
			}



			return false;
		}

		public void SetUserSession(string userName)
		{
			// No login or logout task is run. Only the current session and the event queue's
			// session are switched.
			m_userSession = FindUserSession(userName);

			if (null == m_userSession)
			{
				// User session was not found, so we will switch to the guest user session
				// No UI elements need to be notified, because this was an anticipated
				// event used in the UI for a situation where we wanted to logout.
				// The fact this was not successful is not important.
				m_userSession = FindUserSession(null);
			}

			//
			// Update the session.
			//
			m_eventQueueManager.UserSession = m_userSession;
		
		}


	} // end LegacyAdaptor class

}

	#pragma warning restore 0419 // enable warnings for ambiguous references
	#pragma warning restore 1591 // enable warnings for missing comment tags
