/*
 * Keeps a list of server diagnostics entries that is fetched in the background from the
 * diagnostics interface. RefreshData publishes a finished fetch as the current entries, then
 * starts a new fetch unless one is already pending. The DataReady callback stores the result and
 * raises the ready flag. Entries therefore appear one refresh after their fetch completes.
 */
using System;
using Torleren.Platform.Logging;
using Torleren.Platform.Tasks;
using MELSALIO.SCADA.OPC.DaServer.ExternalInterfaces;

//===========================================================================
// COpcDaKernelPage
//
// Collects the server entries reported by the server diagnostics.

public class COpcDaKernelPage
{
	private ValueType m_startupTime;
	private int m_majorVersion;
	private int m_minorVersion;
	private int m_buildNumber;
	private IServerDiagnostics m_serverDiagnostics;
	private bool m_dataReady;
	private bool m_dataCollectionPending;
	private OpcServerDiagnostics[] m_newEntries;
	private OpcServerDiagnostics[] m_currentEntries;

	public COpcDaKernelPage(IServerDiagnostics serverDiagnostics, 
													long startupTime, int majorVersion, 
													int minorVersion, int buildNumber)
	{
		// The file-time value is converted to a DateTime and stored boxed in the ValueType field.
		DateTime startupTimeUTC = DateTime.FromFileTime(startupTime);

		m_startupTime = startupTimeUTC;
		m_majorVersion = majorVersion;
		m_minorVersion = minorVersion;
		m_buildNumber = buildNumber;

		// initialise internal variables:
		m_serverDiagnostics = serverDiagnostics;
		m_dataReady = false;
		m_dataCollectionPending = false;
		m_newEntries = null;
		// An empty array, not null, lets callers read the entries before the first fetch
		// completes.
		m_currentEntries = new OpcServerDiagnostics[0];
	}

	public void RefreshData()
	{
		// A collection that has finished becomes what the page shows, and the next one may start.
		if (m_dataReady)
		{
			// A null result is published as an empty list.
			m_currentEntries = m_newEntries ?? new OpcServerDiagnostics[0];
			m_newEntries = null;
			m_dataReady = false;
		}

		if (!m_dataReady && !m_dataCollectionPending)
		{
			m_dataCollectionPending = true;
			ITask task = m_serverDiagnostics.GetServerEntries();
			// The callback is registered before Enqueue so that completion runs DataReady on the
			// task's own queue.
			task.Completed.Register(task.TaskQueue, new TaskCallbackMethod<ITask>(DataReady));
			task.Enqueue();
		}
	}

	private void DataReady(ITask task)
	{
		// The cast expects the task from GetServerEntries to carry the entry array in Prop1.
		Task<OpcServerDiagnostics[]> _task = (Task<OpcServerDiagnostics[]>)task;
		// Copy the data
		m_newEntries = _task.Prop1;
		m_dataReady = true;
		m_dataCollectionPending = false;
	}
}
