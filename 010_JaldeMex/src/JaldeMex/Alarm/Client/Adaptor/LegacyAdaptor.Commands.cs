/*
 * Turns calls that use numeric view handles, row ranges, clusters and command codes into tasks on
 * the alarm model or the current user session. Acknowledge, enable and disable requests are
 * logged, then passed to one of three shared helpers: by filter string, by a row range of a view,
 * or by a category or priority list. The comment, event and archive methods build their own
 * command object. Each records its task in m_commands against the caller's hCommandCode, hooks
 * CommandCallBack to completion on m_callbackTaskQueue, then enqueues it. For these methods, true
 * means a task was created and queued, not that it finished. The user queries read the
 * m_userSessions dictionary, while the view and command methods use the single m_userSession.
 */
namespace JaldeMex.Alarm.Client.Adaptor
{
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Collections;
	using System.Collections.Generic;

	using Torleren.Platform.Logging;
	using Torleren.Platform.Tasks;
	using JaldeMex.Alarm.Client.Model;
	using JaldeMex.Alarm.Client.Model.Interfaces;

	public partial class LegacyAdaptor : IDisposable
	{
		/// <summary>
		/// Connects the current user session to the named cluster. The session's Connect only
		/// produces a task, which is queued here and not awaited. Returns true in every case, even
		/// with no session or no task, so the result says nothing about the connection.
		/// </summary>
		public Boolean Connect(System.String clusterName)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::Connect"),
											 FormatHelper.Create(" cluster={0}", new Object[] { clusterName }) });

			ITask connectTask = null;
			if (null != m_userSession)
			{
				connectTask = m_userSession.Connect(clusterName);
				if (null != connectTask)
				{
					connectTask.Enqueue();
				}
			}

			return true;
		}

		/// <summary>
		/// Asks the session to update every view whose type is ContextView, queueing one task per
		/// view, then flushes alarm counts. Views of other types are not touched.
		/// </summary>
		public void UpdateUserContexts()
        {            
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::UpdateUserContexts") });
			
			IAlarmView alarmView = null;

			if (m_userSession != null)
			{
					foreach (Int16 viewHandle in m_alarmViews.Handles)
					{
						// Find can return null for a handle, so each result is checked before its
						// ViewType is read.
						alarmView = m_alarmViews.Find(viewHandle);

						if (null != alarmView && alarmView.ViewType == ViewType.ContextView)
						{
							ITask updateTask = m_userSession.UpdateSessionOfView(alarmView);
							if (null != updateTask)
							{
									updateTask.Enqueue();
							}
						}
					}
				
			}

			// Runs even when there is no session and nothing was queued.
			AlarmCountFlush();
		}

		/// <summary>
		/// Collects the keys of m_userSessions whose credential type is Dynamic. The result is an
		/// empty list, never null, when the dictionary is null or has no such entry. Its order
		/// follows the dictionary's key enumeration.
		/// </summary>
		public IList<String> GetDynamicHashedUsers()
		{
			String userName = null;
			IList<String> dynamicUsers = null;
			dynamicUsers = new List<String>();
			if (null != m_userSessions)
			{
				foreach (String key in m_userSessions.Keys)
				{
					userName = key;
					if (m_userSessions[userName].UserCredential.CredentialType == DBCredentialType.Dynamic)
					{
						dynamicUsers.Add(userName);
					}
				}
			}

			return dynamicUsers;
		}

		/// <summary>
		/// Passes new credentials to the session found for input.UserName and returns that
		/// session's task without queueing it, so the caller must enqueue or run it. Returns null
		/// when no session exists for that user. Null input throws before any lookup.
		/// </summary>
		public ITask SetCredential(IDBCredential input)
		{
			IUserConnectionSessionProxy userSession = null;

			if (input == null)
			{
				throw new ArgumentNullException("Credentials can not be null");
			}
			
			userSession = FindUserSession(input.UserName);

			if (null != userSession)
			{
				return userSession.SetCredential(input);
			}
			
			return null;
		}

		/// <summary>
		/// Reads the locale from the current session, or falls back to the fixed id 1033 when there
		/// is no session.
		/// </summary>
		public Int32 GetUserLocaleId()
		{
			if (null != m_userSession)
			{
					return m_userSession.LocaleId;
			}

			return 1033;
		}

		/// <summary>
		/// Lists the users whose credential object is not exactly a GuestDBCredential. The check
		/// compares exact runtime types, so a class derived from GuestDBCredential counts as
		/// needing a password. Like GetDynamicHashedUsers, it returns an empty list rather than
		/// null.
		/// </summary>
		public IList<String> GetCredentialRequiredUsers()
		{
			String userName = null;
			IList<String> passwordRequiredUsers = null;
			passwordRequiredUsers = new List<String>();
			if (null != m_userSessions)
			{
				foreach (String key in m_userSessions.Keys)
				{
					userName = key;
					if (m_userSessions[userName].UserCredential.GetType() != typeof(GuestDBCredential))
					{
						passwordRequiredUsers.Add(userName);
					}
				}
			}

			return passwordRequiredUsers;
		}

		/// <summary>
		/// Applies the default user area filter string to every context view, then flushes alarm
		/// counts. The string is fetched once before the loop and shared by every view.
		/// </summary>
		public void NotifyUserAreaChanged()
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::NotifyUserAreaChanged") });

			IAlarmView alarmView = null;
			String userAreaFilterString = null;
			ITask setAreaTask = null;

			userAreaFilterString = this.GetDefaultUserAreaFilterString();

				if (m_userSession != null)
				{
					foreach (Int16 viewHandle in m_alarmViews.Handles)
					{
						alarmView = m_alarmViews.Find(viewHandle);

						if (null != alarmView && alarmView.ViewType == ViewType.ContextView)
						{
							// SetAreaFilterAsString yields a task, which is run with Execute here
							// instead of being enqueued like the other tasks in this file.
							setAreaTask = alarmView.Filter.SetAreaFilterAsString(userAreaFilterString);
							if (null != setAreaTask)
							{
								setAreaTask.Execute();
							}
						}
					}
				}

			AlarmCountFlush();
		}
    
		/// <summary>
		/// Targets a single tag through a filter string of the form TAG=value; for sTag PUMP1 the
		/// filter passed on is TAG=PUMP1.
		/// </summary>
		public Boolean AcknowledgeTag(String sCluster, String sTag, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::AcknowledgeTag"),
											 FormatHelper.Create(" sCluster={0} sTag={1}", new Object[] { sCluster, sTag }) });


			return CommandByFilter(AlarmCommandType.Acknowledge, sCluster, "TAG" + "=" + sTag, hCommandCode);
		}
        
		/// <summary>
		/// Acknowledges count rows of the view, starting at rowNo. The row-range work is in
		/// CommandRows, which DisableRows and EnableRows share.
		/// </summary>
		public Boolean AcknowledgeRows(Int16 viewHandle, Int32 rowNo, Int32 count, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::AcknowledgeRows"),
											 FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", new Object[] { viewHandle, rowNo, count }) });


			return CommandRows(viewHandle, rowNo, count, AlarmCommandType.Acknowledge, hCommandCode);
		}

		/// <summary>
		/// The category and priority variants differ only in the AlarmCommandContext and command
		/// type they pass to CommandContext. A null cluster or list reaches CommandContext
		/// unchanged; only the log text shows a placeholder for it.
		/// </summary>
		public Boolean AcknowledgeCategory(String cluster, List<Int32> categoryList, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::AcknowledgeCategory"),
											 FormatHelper.Create(" cluster={0} categoryList={1}", new Object[] { (cluster != null) ? cluster : "<nullptr>", (categoryList != null) ? categoryList.ToString() : "nullptr" }) });

			return CommandContext(AlarmCommandContext.ByCategory, cluster, categoryList, AlarmCommandType.Acknowledge, hCommandCode);
		}

		public Boolean AcknowledgePriority(String cluster, List<Int32> priorityList, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::AcknowledgePriority"),
											 FormatHelper.Create(" cluster={0} priorityList={1}", new Object[] { (cluster != null) ? cluster : "<nullptr>", (priorityList != null) ? priorityList.ToString() : "nullptr" }) });

			return CommandContext(AlarmCommandContext.ByPriority, cluster, priorityList, AlarmCommandType.Acknowledge, hCommandCode);
		}

		public Boolean DisableRows(Int16 viewHandle, Int32 rowNo, Int32 count, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::DisableRows"),
											 FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", new Object[] { viewHandle, rowNo, count }) });

			return CommandRows(viewHandle, rowNo, count, AlarmCommandType.Disable, hCommandCode);
		}

		public Boolean EnableRows(Int16 viewHandle, Int32 rowNo, Int32 count, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::EnableRows"),
											 FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", new Object[] { viewHandle, rowNo, count }) });

			return CommandRows(viewHandle, rowNo, count, AlarmCommandType.Enable, hCommandCode);
		}

		public Boolean DisableCategory(String cluster, List<Int32> categoryList, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::DisableCategory"),
											 FormatHelper.Create(" cluster={0} categoryList={1}", new Object[] { (cluster != null) ? cluster : "<nullptr>", (categoryList != null) ? categoryList.ToString() : "nullptr" }) });

			return CommandContext(AlarmCommandContext.ByCategory, cluster, categoryList, AlarmCommandType.Disable, hCommandCode);
		}

		public Boolean DisablePriority(String cluster, List<Int32> priorityList, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::DisablePriority"),
											 FormatHelper.Create(" cluster={0} priorityList={1}", new Object[] { (cluster != null) ? cluster : "<nullptr>", (priorityList != null) ? priorityList.ToString() : "nullptr" }) });

			return CommandContext(AlarmCommandContext.ByPriority, cluster, priorityList, AlarmCommandType.Disable, hCommandCode);
		}

		public Boolean EnableCategory(String cluster, List<Int32> categoryList, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::EnableCategory"),
											 FormatHelper.Create(" cluster={0} categoryList={1}", new Object[] { (cluster != null) ? cluster : "<nullptr>", (categoryList != null) ? categoryList.ToString() : "nullptr" }) });

			return CommandContext(AlarmCommandContext.ByCategory, cluster, categoryList, AlarmCommandType.Enable, hCommandCode);
		}

		public Boolean EnablePriority(String cluster, List<Int32> priorityList, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::EnablePriority"),
											 FormatHelper.Create(" cluster={0} priorityList={1}", new Object[] { (cluster != null) ? cluster : "<nullptr>", (priorityList != null) ? priorityList.ToString() : "nullptr" }) });

			return CommandContext(AlarmCommandContext.ByPriority, cluster, priorityList, AlarmCommandType.Enable, hCommandCode);
		}

		/// <summary>
		/// Selects one alarm by its record number; record 42 gives the filter RECNO=42.
		/// DisableRecordNumber and EnableRecordNumber build the same filter with a different
		/// command type.
		/// </summary>
		public Boolean AcknowledgeRecordNumber(String cluster, Int32 record, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::AcknowledgeRecordNumber"),
											 FormatHelper.Create(" cluster={0} record={1}", new Object[] { cluster, record }) });


			return CommandByFilter(AlarmCommandType.Acknowledge, cluster, "RECNO" + "=" + record, hCommandCode);
		}

		public Boolean DisableRecordNumber(String cluster, Int32 record, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::DisableRecordNumber"),
											 FormatHelper.Create(" cluster={0} record={1}", new Object[] { cluster, record }) });


			return CommandByFilter(AlarmCommandType.Disable, cluster, "RECNO" + "=" + record, hCommandCode);
		}
        
		public Boolean EnableRecordNumber(String cluster, Int32 record, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::EnableRecordNumber"),
											 FormatHelper.Create(" cluster={0} record={1}", new Object[] { cluster, record }) });


			return CommandByFilter(AlarmCommandType.Enable, cluster, "RECNO" + "=" + record, hCommandCode);
		}

		/// <summary>
		/// Adds a comment to the alarm shown at rowNo of a view. It goes ahead only when the view
		/// exists, has rows and rowNo is below the row count, and the filter is Detail, or is
		/// Default with the row's CommentNo at 0. Any failed check, or a missing command or task,
		/// leaves commandStatus at Failed and returns false.
		/// </summary>
		public Boolean AddComment(Int16 viewHandle, Int32 rowNo, String comment, Int16 hCommandCode)
		{
			IAlarmView alarmView = null;
			ITask task = null;
			IAlarmCommand alarmCommand = null;
			CommandStatus commandStatus = CommandStatus.Failed;
			IAlarmFilter alarmFilter = null;

			alarmView = GetView(viewHandle);

			if (null != alarmView)
			{
				if (null != alarmView.Rows && rowNo < alarmView.Rows.Count)
				{
					if (alarmView.Filter.Type == FilterType.Detail || 
						(alarmView.Filter.Type == FilterType.Default && alarmView[rowNo].CommentNo == 0))
					{
						alarmCommand = m_alarmModel.CreateCommand(m_userSession);
						if (null != alarmCommand)
						{
							// The command targets the row's cluster through a Default filter with
							// no other criteria. The alarm is identified by the row's RecordId,
							// not by its position in the view.
							alarmFilter = m_alarmModel.CreateFilter(FilterType.Default, null, null, null, alarmView[rowNo].Cluster);

							task = alarmCommand.AddComment(alarmFilter, alarmView[rowNo].RecordId, comment);
							if (null != task)
							{
								// The task is paired with the caller's hCommandCode and its
								// completion callback is registered before Enqueue, so both are in
								// place once the task is queued. AddEvent and Archive repeat these
								// same three steps.
								m_commands.Add(task, hCommandCode);
								task.Completed.Register(m_callbackTaskQueue, new TaskCallbackMethod<ITask>(CommandCallBack));
								task.Enqueue();
								commandStatus = CommandStatus.Success;
							}
						}
					}
				}
			}

			return (commandStatus == CommandStatus.Success);
		}
        
		/// <summary>
		/// Deletes count rows from rowNo, which works only for views that also implement
		/// IBrowseResults. Any other view, or an unknown handle, makes the as-cast yield null and
		/// the result false. The task is not recorded in m_commands and gets no completion
		/// callback, so hCommandCode is not used here.
		/// </summary>
		public Boolean DeleteRows(Int16 viewHandle, Int32 rowNo, Int32 count, Int16 hCommandCode)
		{
			LoggingHelper.WriteLog(
				LoggingConstraint.Create(LoggingLevel.Public,
										 TraceEventType.Information,
										 "AlarmClient"),
										 new FormatHelper[] {
											 FormattedMethodName("LegacyAdaptor::DeleteRows"),
											 FormatHelper.Create(" viewHandle={0} rowNo={1} count={2}", new Object[] { viewHandle, rowNo, count }) });

			ITask task = null;
			IBrowseResults browseResults = null;
			// Stays -1 unless a delete task is enqueued, which sets it to 0.
			Int16 task_Status = -1;

			browseResults = GetView(viewHandle) as IBrowseResults;

			if (null != browseResults)
			{
				task = browseResults.DeleteRows(rowNo, count);
				if (null != task)
				{
					task.Enqueue();
					task_Status = 0;
				}
			}
			return (task_Status == 0);
		}
        
		/// <summary>
		/// Creates an event for a tag on a cluster with a time taken from timeStamp. It queues the
		/// event with the same command-code tracking as AddComment.
		/// </summary>
		public Boolean AddEvent(UInt64 timeStamp, System.String message, System.String tag, System.String cluster, Int16 hCommandCode)
		{
			ITask task = null;
			IAlarmCommand alarmCommand = null;
			CommandStatus commandStatus = CommandStatus.Failed;
			IAlarmFilter alarmFilter = null;
			
			alarmCommand = m_alarmModel.CreateCommand(m_userSession);
			if (null != alarmCommand)
			{
				alarmFilter = m_alarmModel.CreateFilter(FilterType.Default, null, null, null, cluster);

				// timeStamp counts 100-nanosecond ticks from the start of 1601, the Windows
				// FILETIME base, which is the same unit as DateTime ticks. For example,
				// 864000000000 ticks is exactly one day past the base. AddTicks throws
				// ArgumentOutOfRangeException if the sum falls outside DateTime's range.
				DateTime dt = new DateTime(1601, 1, 1);
				DateTime tmpDt = dt.AddTicks((long)timeStamp);
				// The base DateTime has unspecified kind, which ToLocalTime treats as UTC before
				// shifting it to the machine's zone. The implicit conversion then gives a
				// DateTimeOffset with the local offset.
				DateTimeOffset timeStampDto = tmpDt.ToLocalTime();

				task = alarmCommand.AddEvent(alarmFilter, timeStampDto, message, tag);
				if (null != task)
				{
					m_commands.Add(task, hCommandCode);
					task.Completed.Register(m_callbackTaskQueue, new TaskCallbackMethod<ITask>(CommandCallBack));
					task.Enqueue();
					commandStatus = CommandStatus.Success;
				}
			}
			return (commandStatus == CommandStatus.Success);
		}

		/// <summary>
		/// Starts an archive run on the current session under a fixed archive object name and
		/// tracks it by hCommandCode. Returns false when no archive command or task is produced.
		/// </summary>
		public Boolean Archive(Int16 hCommandCode)
		{
			ITask task = null;
			IArchiveCommand archiveCommand = null;
			CommandStatus commandStatus = CommandStatus.Failed;

			archiveCommand = m_alarmModel.CreateArchiveCommand(m_userSession);
			if (null != archiveCommand)
			{
				task = archiveCommand.Archive("TorlerenArchiveObject");
				if (null != task)
				{
					m_commands.Add(task, hCommandCode);
					task.Completed.Register(m_callbackTaskQueue, new TaskCallbackMethod<ITask>(CommandCallBack));
					task.Enqueue();
					commandStatus = CommandStatus.Success;
				}
			}
			return (commandStatus == CommandStatus.Success);
		}
	}
}
