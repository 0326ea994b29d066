/*
 * Windows Forms dialog that shows the stored time-service settings and lets the user edit them:
 * the service port, event logging, the startup type, and, for the time client, the poll interval
 * and an ordered list of at most four remote time sources. Each listed source gets a
 * TimeSourcePoller, stored in _remoteTimeSources under its name. Pollers report remote times
 * through a callback task queue, and the form marshals them onto the UI thread to fill the list's
 * time column. A one-second timer refreshes the local service status and asks every poller for a
 * new reading. UpdateUI does nothing until Load has filled the controls. OK and Apply both go
 * through CommitChanges, which saves the startup type, validates, saves, and then asks the service
 * to sync.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Globalization;
using System.Security;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Torleren.PelnoVik.TimeSynchronization.Networking;
using Torleren.PelnoVik.TimeSynchronization.Resources;
using Torleren.Platform.Tasks;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
	internal class FormConfig : System.Windows.Forms.Form
	{
		/// <summary>
		/// Matches SetCurrentTime so that method can be passed to Invoke and run on the UI thread.
		/// </summary>
		private delegate void SetTimeDelegate(string remoteTimeSourceName, string time);
		/// <summary>
		/// btnAdd is disabled once the list holds this many sources.
		/// </summary>
		private const int _maxTimeSources = 4;
		/// <summary>
		/// Localized service status text seen on the previous timer tick. It stays empty until the
		/// first tick, so the client controls are not refreshed on that first tick.
		/// </summary>
		string _lastServiceStatusString = "";
		private ServiceSettings _serviceSettings;
		private readonly ServiceProxy _serviceProxy;
		/// <summary>
		/// Names are compared ignoring case under the current culture, so "Host" and "host" are the
		/// same source. Dictionary.Add throws on such a duplicate, which is why btnAdd_Click checks
		/// ContainsKey first.
		/// </summary>
		private readonly Dictionary<string,TimeSourcePoller> _remoteTimeSources = new Dictionary<string,TimeSourcePoller>(StringComparer.CurrentCultureIgnoreCase);
		private readonly FormConfig.SetTimeDelegate _setTimeDelegate;
		/// <summary>
		/// Maps the localized startup-type text shown in cmbStartupType back to the enum value.
		/// Filled by DisplayServiceSettings with the same strings that go into the combo.
		/// </summary>
		private readonly Dictionary<string, ServiceStartupType> _serviceStartupTypes = new Dictionary<string, ServiceStartupType>();
		/// <summary>
		/// Set by FormConfig_Load. While false, UpdateUI returns at once, so change events raised
		/// while the controls are being filled have no effect.
		/// </summary>
		private bool _controlsInitialized;
		/// <summary>
		/// Poller callbacks run on this queue rather than on the UI thread, so
		/// TimeSourcePoller_RemoteTimeChanged must use Invoke.
		/// </summary>
		private readonly ITaskQueue _callbackTaskQueue;

		public FormConfig(ServiceSettings settings)
		{
			_serviceSettings = settings;
			_serviceProxy = new ServiceProxy();
			_setTimeDelegate = new FormConfig.SetTimeDelegate(this.SetCurrentTime);
			// With no path set, the file goes in the folder from GetConfigFolder. When that folder
			// is empty, Path.Combine returns only the file name, so the path is relative to the
			// current directory.
			if (_serviceSettings.ConfigFilePath.Length == 0)
			{
				_serviceSettings.ConfigFilePath = Path.Combine(GetConfigFolder(),"TimeSyncConfig.xml");
			}

			_callbackTaskQueue = TaskManager.Default.CreateQueue("FormConfigCallbacks");
			//
			// Required for Windows Form Designer support
			//
			this.InitializeComponent();
		}

		protected override CreateParams CreateParams
		{
			get
			{
				// Takes the base window creation parameters and passes them through
				// UserInterface.AddDropShadow before the handle is created.
				CreateParams cp = base.CreateParams;
				UserInterface.AddDropShadow(ref cp);
				return cp;
			}
		}

		private void SetCurrentTime(string timeSourceName,string time)
		{
			// Runs on the UI thread through Invoke. The row is looked up by key, and column 1 is
			// the current-time column. The update is dropped when the list is disabled or no row
			// has that key.
			if (listTimeSources.Enabled == true)
			{
				ListViewItem item = listTimeSources.Items[timeSourceName];
				if (item != null)
				{
					item.SubItems[1].Text = time;
				}
			}
		}

		private void AddTimeSource(string timeSource)
		{
			if (String.IsNullOrEmpty(timeSource))
			{
				return;
			}

			// Add it to the list of time sources on the 'Client' tab
			int port = 0;
			// A port that does not parse leaves port at 0. DisplayServiceSettings sets txtPort
			// before it calls this method, so pollers created at load use the stored port.
			int.TryParse(txtPort.Text, out port);
			
			TimeSourcePoller timeSourcePoller = new TimeSourcePoller(TaskManager.Default, timeSource, port);
			timeSourcePoller.RemoteTimeChanged.Register(_callbackTaskQueue,this.TimeSourcePoller_RemoteTimeChanged);
			// The poller is registered before the row is added, and RemoveSelectedItem looks
			// pollers up by the row text. Both stores must therefore stay in step.
			_remoteTimeSources.Add(timeSource, timeSourcePoller);
			

			// Add it to the UI
			TimeSourceListItem lvItem = new TimeSourceListItem(timeSource);
			listTimeSources.Items.Add(lvItem);
			UpdateUI();
			// The new row starts reporting status only if the list is enabled at the moment it is
			// added.
			lvItem.EnableStatusUpdates(listTimeSources.Enabled);
		}

		private void DisplayServiceSettings()
		{
			// Startup type
			foreach (ServiceStartupType startupType in Enum.GetValues(typeof(ServiceStartupType)))
			{
				// Every enum value except Manual and Disabled becomes a combo item, and each
				// item's localized text is also its dictionary key.
				if (startupType != ServiceStartupType.Manual && startupType != ServiceStartupType.Disabled)		// Don't display Manual or Disabled.  we use Auto, and "can't change" for Disabled
				{
					cmbStartupType.Items.Add(ConfigProgram.GetLocalizedString(Enum.GetName(typeof(ServiceStartupType), startupType)));
					_serviceStartupTypes.Add(ConfigProgram.GetLocalizedString(Enum.GetName(typeof(ServiceStartupType), startupType)), startupType);
				}
			}
			// This label is shown instead of the combo when the service is not installed or its
			// startup type is Disabled.
			lblStartupTypeDisabled.Text = ConfigProgram.GetLocalizedString(Enum.GetName(typeof(ServiceStartupType), ServiceStartupType.Disabled));

			// Other core settings
			this.cbLogInformationEvents.Checked = _serviceSettings.LogInformationEvents;	
			lblLastSyncTime.Text = _serviceSettings.LastSyncTimeString;				
			this.txtPort.Text = _serviceSettings.ServicePort.ToString(CultureInfo.InvariantCulture);;

			// Time client settings
			this.cbEnableTimeClient.Checked = _serviceSettings.TimeClientEnabled;
			// Shows minutes as hhh:mm. For example, 135 minutes gives 135 / 60 = 2, padded to
			// "002", and 135 % 60 = 15, so the box reads "002:15".
			txtPollTime.Text = String.Format("{0}:{1}",(_serviceSettings.PollTimeMinutes / 60).ToString(CultureInfo.InvariantCulture).PadLeft(3,'0'),(_serviceSettings.PollTimeMinutes % 60).ToString(CultureInfo.InvariantCulture).PadLeft(2,'0'));
			listTimeSources.Items.Clear();
			foreach(string timeSource in _serviceSettings.TimeSources)
			{
				AddTimeSource(timeSource);
			}
		}

		private static void MoveUpSelectedItem(ListView listView)
		{
			// Only the first selected index is used. When the item is already at the top, nothing
			// moves, but the list is still scrolled and focused.
			if (listView.SelectedIndices.Count>0)
			{
				int selItem = listView.SelectedIndices[0];
				if (selItem > 0)
				{
					ListViewItem itemToMove = listView.Items[selItem];
					listView.Items.Remove(itemToMove);
					listView.Items.Insert(selItem-1, itemToMove);
				}
				listView.EnsureVisible(listView.SelectedIndices[0]);
			}	
			listView.Focus();
		}

		private static void MoveDownSelectedItem(ListView listView)
		{
			// Mirror of MoveUpSelectedItem. The last item stays where it is.
			if (listView.SelectedIndices.Count>0)
			{
				int selItem = listView.SelectedIndices[0];
				if (selItem < listView.Items.Count - 1)
				{
					ListViewItem itemToMove = listView.Items[selItem];
					listView.Items.Remove(itemToMove);
					listView.Items.Insert(selItem+1, itemToMove);
				}
				listView.EnsureVisible(listView.SelectedIndices[0]);
			}
			listView.Focus();
		}

		private void ShutdownTimeSource(object sender, DoWorkEventArgs e)
		{
			// DoWork handler for FormProgressBox. The argument is the poller to stop and dispose.
			TimeSourcePoller timeSource = (TimeSourcePoller)e.Argument;
			timeSource.Stop();
			timeSource.Dispose();
		}

		/// <summary>
		/// Removes the first selected row and its poller. A started poller is shut down inside a
		/// progress box, and one that has not started is shut down directly. Afterwards the
		/// selection moves to the row now at the same index, or to the new last row. For example,
		/// removing index 2 of 3 rows leaves 2 rows, so index 1 is selected.
		/// </summary>
		private void RemoveSelectedItem()
		{
			// Remove it from the list of time sources
			if (listTimeSources.SelectedIndices.Count > 0)
			{
				int selected = listTimeSources.SelectedIndices[0];
				TimeSourceListItem lvItem = (TimeSourceListItem)listTimeSources.Items[selected];
				
				// Clean up time source
				TimeSourcePoller timeSource = _remoteTimeSources[lvItem.Text];
				timeSource.RemoteTimeChanged.Unregister(this.TimeSourcePoller_RemoteTimeChanged);
				if (timeSource != null)
				{
					// this can take some time - give the user some feedback
					if(timeSource.Started)
					{
						using (FormProgressBox f = new FormProgressBox(ShutdownTimeSource, timeSource, ConfigProgram.GetLocalizedString("ClosingConnections")+"...", ProgressBarStyle.Marquee))
						{
							f.ShowDialog();
						}
					}
					else
					{
						// Not started - so no callback back, so we shut it down here
						// If it IS started we are waiting for a callback so dont try to shutdown or we will dead lock!
						timeSource.Stop();
						timeSource.Dispose();
					}
				}

				// Cleaned up OK stop checking this server
				_remoteTimeSources.Remove(lvItem.Text);
				listTimeSources.Items.Remove(lvItem);
				
				// Restore the selection
				if (listTimeSources.Items.Count > (selected))
				{
					listTimeSources.SelectedItems.Clear();
					listTimeSources.Items[selected].Selected=true;
					listTimeSources.Select();
					listTimeSources.EnsureVisible(listTimeSources.SelectedIndices[0]);
				}
				else if (listTimeSources.Items.Count > 0)
				{
					listTimeSources.SelectedItems.Clear();
					listTimeSources.Items[listTimeSources.Items.Count-1].Selected=true;
					listTimeSources.Select();
					listTimeSources.EnsureVisible(listTimeSources.SelectedIndices[0]);
				}
			}
			
			UpdateUI();
		}

		/// <summary>
		/// Checks the form in order and stops at the first failure. Each failure shows a message
		/// and, for poll time problems, focuses and selects the text box. The port must parse to 1
		/// through 65534. Poll time and the source list are checked only when the time client is
		/// enabled.
		/// </summary>
		private bool ValidateFormData()
		{
			// Validate the port
			int port = 0;
			if (!int.TryParse(txtPort.Text,out port) || port <= 0 || port >= 65535)
			{
				UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidServicePort"), ConfigProgram.GetLocalizedString("InvalidServicePortMessage"), MessageBoxIcon.Hand);
				return false;
			}
			
			// Validate time client data
			if (this.cbEnableTimeClient.Checked)
			{
				// Validate poll time
				string[] pollTimeComponents = txtPollTime.Text.Trim().Split(new char[]{':'}, StringSplitOptions.RemoveEmptyEntries);
				// A single piece is read as hours with zero minutes, so "3" means three hours.
				if (pollTimeComponents.Length == 1)
				{
					pollTimeComponents = new string[]{pollTimeComponents[0], "0"};
				}
				// Empty text splits into no pieces and fails the length check before the first
				// character is read. The leading-colon test is needed because ":30" splits to just
				// "30" and would otherwise pass as 30 hours. "1:2:3" fails because it has three
				// pieces.
				if (pollTimeComponents.Length != 2 || pollTimeComponents[0].Length > 3 || pollTimeComponents[1].Length > 2 || txtPollTime.Text.Trim()[0] == ':')
				{
					UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidPollTime"), ConfigProgram.GetLocalizedString("InvalidPollTimeFormatMessage"), MessageBoxIcon.Warning);
					txtPollTime.Focus();
					txtPollTime.SelectAll();
					return false;
				}
				// -1 is a sentinel: a parse failure leaves it in place, and the range check below
				// then rejects it.
				int hours = -1;
				try
				{
					hours = int.Parse(pollTimeComponents[0],CultureInfo.CurrentCulture);
				}
				catch(FormatException) {}
				catch(OverflowException) {}
				// 168 hours is one week. A leading minus sign parses but is then out of range.
				if (hours < 0 || hours > 168)	// allow a max polling time of once a week
				{
					UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidPollTime"), ConfigProgram.GetLocalizedString("InvalidPollTimeHoursMessage"), MessageBoxIcon.Warning);
					txtPollTime.Focus();
					txtPollTime.SelectAll();
					return false;
				}
				int minutes = -1;
				try
				{
					minutes = int.Parse(pollTimeComponents[1],CultureInfo.CurrentCulture);
				}
				catch(FormatException) {}
				catch(OverflowException) {}
				if (minutes < 0 || minutes > 59 )
				{
					UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidPollTime"), ConfigProgram.GetLocalizedString("InvalidPollTimeMinutesMessage"), MessageBoxIcon.Warning);
					txtPollTime.Focus();
					txtPollTime.SelectAll();
					return false;
				}
				// "0:00" passes both range checks but is rejected here, so the shortest interval
				// is one minute.
				if (hours == 0 && minutes == 0)
				{
					UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidPollTime"), ConfigProgram.GetLocalizedString("InvalidPollTimeMinimumMessage"), MessageBoxIcon.Warning);
					txtPollTime.Focus();
					txtPollTime.SelectAll();
					return false;
				}
			
				// Validate time sources
				if (listTimeSources.Items.Count == 0)
				{
					UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("NoTimeSources"), ConfigProgram.GetLocalizedString("NoTimeSourcesMessage"), MessageBoxIcon.Warning);
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Works on a copy, so _serviceSettings changes only after both saves succeed. The file is
		/// written before the registry, so a registry failure leaves the new file already written.
		/// Either failure shows the exception message and returns false.
		/// </summary>
		private bool SaveSettings()
		{
			// Copy the existing settings
			ServiceSettings newSettings = new ServiceSettings(_serviceSettings);

			// Time client settings
			newSettings.TimeClientEnabled = cbEnableTimeClient.Checked;
			string[] pollTimeComponents = txtPollTime.Text.Trim().Split(new char[]{':'}, StringSplitOptions.RemoveEmptyEntries);
			if (pollTimeComponents.Length == 1)
			{
				pollTimeComponents = new string[]{pollTimeComponents[0], "0"};
			}
			// Text that passed ValidateFormData always parses. For example, "2:15" gives
			// 60 * 2 + 15 = 135 minutes, and "3" gives 180. Text that does not parse keeps the
			// stored value.
			int pollHours;
			int pollMinutes;
			if (pollTimeComponents.Length == 2 && Int32.TryParse(pollTimeComponents[0], NumberStyles.Integer, CultureInfo.CurrentCulture, out pollHours) && Int32.TryParse(pollTimeComponents[1], NumberStyles.Integer, CultureInfo.CurrentCulture, out pollMinutes))
			{
				newSettings.PollTimeMinutes = 60 * pollHours + pollMinutes;
			}

			// Sources are stored in list order, so moving rows up or down changes their stored
			// priority.
			newSettings.TimeSources.Clear();
			foreach(ListViewItem listItem in listTimeSources.Items)
			{
				newSettings.TimeSources.Add(listItem.Text);
			}

			// Time service settings
			newSettings.ServicePort = int.Parse(this.txtPort.Text,CultureInfo.CurrentCulture);
			newSettings.LogInformationEvents = cbLogInformationEvents.Checked;

			try 
			{
				newSettings.SaveFileSettings(newSettings.ConfigFilePath);
			}
			catch (SaveSettingsException exc)
			{
				UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("ErrorSavingConfiguration"), exc.Message, MessageBoxIcon.Hand);
				return false;
			}

			try 
			{
				newSettings.SaveRegistrySettings();
			}
			catch (SaveSettingsException exc)
			{
				UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("ErrorSavingConfiguration"), exc.Message, MessageBoxIcon.Hand);
				return false;
			}

			// Restart the service if it's running and the port changed
			if (_serviceSettings.ServicePort != newSettings.ServicePort)
			{
				// The port is compared against the settings from before this save. The service is
				// restarted only if it is running.
				if (_serviceProxy.StatusType == ServiceStatusType.Running)
				{
					RestartServiceSynchronous();
				}
			}

			// Store the new settings
			_serviceSettings = newSettings;
            
			return true;
		}

		/// <summary>
		/// Each phase runs in its own modal progress box, and the start does not begin until the
		/// stop dialog has returned.
		/// </summary>
		private void RestartServiceSynchronous()
		{
			// First Stop the service
			using (FormProgressBox f = new FormProgressBox(this.StopServiceSyncronous, null, ConfigProgram.GetLocalizedString("StoppingService"), ProgressBarStyle.Marquee))
			{
				f.ShowDialog();
			}

			// Now Start it again
			using (FormProgressBox f = new FormProgressBox(this.StartServiceSynchronous, null, ConfigProgram.GetLocalizedString("StartingService"), ProgressBarStyle.Marquee))
			{
				f.ShowDialog();
			}

		}
		
		void StopServiceSyncronous(object sender, DoWorkEventArgs e)
		{
			_serviceProxy.Stop();
			// Polls every 100 ms with no timeout, so the progress box stays open until the service
			// reports Stopped.
			while (_serviceProxy.StatusType != ServiceStatusType.Stopped)
			{
				Thread.Sleep(100);
			}
		}

		void StartServiceSynchronous(object sender, DoWorkEventArgs e)
		{
			_serviceProxy.Start();
			// Same as the stop loop, waiting for Running.
			while (_serviceProxy.StatusType != ServiceStatusType.Running)
			{
				Thread.Sleep(100);
			}
		}


		// Update the UI based on current state
		private void UpdateUI()
		{
			if (_controlsInitialized)
			{
				// Update the UI to reflect the settings
				UpdateServiceStatusUI();
				UpdateTimeClientUI();
				// Once Apply is enabled it stays enabled until ApplySettings clears it. It becomes
				// enabled when the service is installed and the form differs from the stored
				// settings.
				btnApply.Enabled = btnApply.Enabled || (_serviceProxy.ServiceIsInstalled && SettingsModified());
			}
		}

		private void UpdateTimeClientUI()
		{
			cbEnableTimeClient.Enabled = _serviceProxy.ServiceIsInstalled;
			// Client controls are usable only if the service is installed and the client box is
			// checked. When they are not, UpdateTimeClientConfig disables every button, so the
			// per-button rules below are skipped.
			bool clientEnabled = (cbEnableTimeClient.Enabled && cbEnableTimeClient.Checked);
			UpdateTimeClientConfig(clientEnabled);
			if (clientEnabled)
			{
				btnAdd.Enabled = (listTimeSources.Items.Count < _maxTimeSources);
				// Sync needs a running service and at least one source. Move Up and Move Down are
				// disabled at the top and bottom rows.
				btnSyncNow.Enabled = _serviceProxy.StatusType == ServiceStatusType.Running && listTimeSources.Items.Count > 0;
				btnMoveDown.Enabled = (listTimeSources.SelectedItems.Count > 0 && !(listTimeSources.SelectedItems[0].Index == listTimeSources.Items.Count-1));		
				btnMoveUp.Enabled = (listTimeSources.SelectedItems.Count > 0 && !(listTimeSources.SelectedItems[0].Index == 0));			
				btnRemove.Enabled = (listTimeSources.SelectedItems.Count > 0);			
			}
		}

		private void UpdateTimeClientConfig(bool enabled)
		{
			foreach (Control c in this.groupClientConfig.Controls)
			{
				// The enable checkbox is left alone so the user can always switch the client back
				// on.
				if (c != this.cbEnableTimeClient)
				{
					c.Enabled = enabled;
				}
			}
		}

		private void UpdateServiceStatusUI()
		{
			// Workaround for some classes not watching out for culture changes on the thread...
			CultureInfo.CurrentCulture.ClearCachedData();
			
			// Update the status string and related info
			lblCurrentTime.Text = DateTime.Now.ToString();
			lblLastSyncTime.Text = _serviceSettings.LastSyncTimeString;
			lblServiceStatus.Text = ConfigProgram.GetLocalizedString(_serviceProxy.StatusType.ToString());
			
			// Startup/Stop service button
			ServiceStatusType status = _serviceProxy.StatusType;
			bool installed = _serviceProxy.ServiceIsInstalled;
			btnStartService.Text = status == ServiceStatusType.Running ? ConfigProgram.GetLocalizedString("StopService"): ConfigProgram.GetLocalizedString("StartService");
			
			// Update the service startup type
			this.cbLogInformationEvents.Enabled = installed;
			this.cmbStartupType.Enabled = installed;
			
			// The combo is hidden, and the Disabled label shown, when the service is not installed
			// or its startup type is Disabled.
			if (installed && _serviceProxy.StartupType != ServiceStartupType.Disabled)
			{
				if (!this.cmbStartupType.Visible)
				{
					// Only set if we are not visible
					int index = this.cmbStartupType.FindStringExact(ConfigProgram.GetLocalizedString(_serviceProxy.StartupType.ToString()));
					this.cmbStartupType.SelectedIndex = index;
				}
				cmbStartupType.Visible = true;
			}
			else
			{
				cmbStartupType.Visible = false;
			}
			lblStartupTypeDisabled.Visible = !cmbStartupType.Visible;
		}

		/// <summary>
		/// Returns true at the first difference it finds. Poll time is compared as padded text. For
		/// example, "2:15" against a stored 135 compares "002" with "002" and "15" with "15", so it
		/// is unchanged. Empty poll text counts as a change.
		/// </summary>
		private bool SettingsModified()
		{
			// Time client setings 
			if (this.cbEnableTimeClient.Checked != _serviceSettings.TimeClientEnabled)
			{
				return true;
			}
			string[] pollTimeComponents = txtPollTime.Text.Trim().Split(new char[]{':'}, StringSplitOptions.RemoveEmptyEntries);
			if (pollTimeComponents.Length == 0)
			{
				return true;
			}
			if (pollTimeComponents[0].PadLeft(3,'0') != (_serviceSettings.PollTimeMinutes / 60).ToString(CultureInfo.InvariantCulture).PadLeft(3,'0'))
			{
				return true;
			}
			if (pollTimeComponents.Length  >= 2)
			{
				if (pollTimeComponents[1].PadLeft(2,'0') != (_serviceSettings.PollTimeMinutes % 60).ToString(CultureInfo.InvariantCulture).PadLeft(2,'0'))
				{
					return true;
				}
			}
			else
			{
				// A single piece means zero minutes, so "3" matches a stored 180 because 180 % 60
				// is 0.
				if ((_serviceSettings.PollTimeMinutes % 60) != 0)
				{
					return true;
				}
			}

			// Checking the count first keeps the indexed loop below within the stored list's
			// range.
			if (this.listTimeSources.Items.Count != _serviceSettings.TimeSources.Count)
			{
				return true;
			}

			// Service settings
			if (this.cbLogInformationEvents.Checked != _serviceSettings.LogInformationEvents)
			{
				return true;
			}
			// The port is compared as exact text, so "0123" counts as a change from 123.
			if (txtPort.Text != _serviceSettings.ServicePort.ToString(CultureInfo.InvariantCulture))
			{
				return true;
			}
			if (_serviceProxy.ServiceIsInstalled && cmbStartupType.Text != ConfigProgram.GetLocalizedString(_serviceProxy.StartupType.ToString()))
			{
				return true;
			}

			// Check whether the values in the time sources box differ to what is stored in the section.
			for (int i = 0; i < listTimeSources.Items.Count; i++)
			{
				// Comparison is by position and ignores case, so a reordering counts as a change
				// but a change of letter case does not.
				if (String.Compare(listTimeSources.Items[i].Text, _serviceSettings.TimeSources[i], StringComparison.CurrentCultureIgnoreCase) != 0)
				{
					return true;
				}
			}

			return false;
		}

		private void UpdateRemoteStatus()
		{
			if( listTimeSources.Enabled == true )
			{
				foreach(TimeSourcePoller remoteTimeSource in _remoteTimeSources.Values)
				{
					// Each poller reports its result later through
					// TimeSourcePoller_RemoteTimeChanged.
					remoteTimeSource.UpdateRemoteTime();
				}
			}
		}

		private void UpdateLocalStatus()
		{
			UpdateServiceStatusUI();
			// Client buttons depend on the service state, so they are refreshed only when the
			// status text changes between ticks.
			if (_lastServiceStatusString.Length > 0 && ConfigProgram.GetLocalizedString(_serviceProxy.StatusType.ToString()) != _lastServiceStatusString)
			{
				UpdateTimeClientUI();
			}
			_lastServiceStatusString = ConfigProgram.GetLocalizedString(_serviceProxy.StatusType.ToString());
		}

		/// <summary>
		/// Writes the startup type only when the service is installed, is not Disabled, and the
		/// combo holds a known item that differs from the current type. CommitChanges calls this
		/// before validation, so the startup type is applied even when later validation fails.
		/// </summary>
		private void SaveServiceStartupType()
		{
			// Update the service startup type
			if (_serviceProxy.ServiceIsInstalled && _serviceProxy.StartupType != ServiceStartupType.Disabled)
			{
				int index = cmbStartupType.SelectedIndex;
				if (index < 0)
				{
					return;
				}
				string itemText = (string)cmbStartupType.Items[index];
				if(!_serviceStartupTypes.ContainsKey(itemText))
				{
					return;
				}

				ServiceStartupType newStartupType = _serviceStartupTypes[itemText];
				if (newStartupType != _serviceProxy.StartupType)
				{
					_serviceProxy.StartupType = newStartupType;
				}
			}
		}

		private static string GetConfigFolder()
		{
			string configFolder = "";
			if (ConfigProgram.ValidIniSpecified)
			{
				// The native call fills a 260-character buffer, and a positive return is treated
				// as success. An empty string is returned when no valid INI file was given, when
				// the call returns 0 or less, or when the library cannot be loaded.
				StringBuilder buffer = new StringBuilder(260);
				try
				{
					if (DiskAid.GetConfigFolder(buffer, buffer.Capacity) > 0)
					{
						configFolder = buffer.ToString();
					}
				}
				catch (DllNotFoundException)
				{
				}
			}
			return configFolder;
		}

		private void ClearRemoteTimeSources()
		{
			// Pollers are disposed inside a progress box only when there are any. The dictionary
			// is cleared either way.
			if (_remoteTimeSources.Count > 0)
			{
				using (FormProgressBox f = new FormProgressBox(this.StopMonitoring, null, ConfigProgram.GetLocalizedString("ClosingConnections")+"...", ProgressBarStyle.Marquee))
				{
					f.ShowDialog();
				}
			}
			_remoteTimeSources.Clear();
		}

		void StopMonitoring(object sender, DoWorkEventArgs e)
		{
			foreach(TimeSourcePoller remoteTimeSource in _remoteTimeSources.Values)
			{
				remoteTimeSource.Dispose();
			}
		}

		// Save the data without checks
		private void CommitChanges(bool closeForm)
		{
			// Order: startup type, validation, save, sync request, then the optional close. The
			// form closes only when validation and saving both succeed, so any failure leaves the
			// dialog open.
			SaveServiceStartupType();
			
			// Validate and save the settings
			if (ValidateFormData() && SaveSettings())
			{
				// Force the service to sync (it doesn't do this automatically).
				_serviceProxy.SyncIfConfigChanged();

				// Close the form
				if (closeForm)
				{
					this.Close();
				}
			}
		}

		private void ApplySettings()
		{
			CommitChanges(false);
			// Apply is cleared even when the commit failed. UpdateUI then turns it back on if the
			// form still differs from the stored settings.
			btnApply.Enabled = false;
			UpdateUI();
		}

		#region Event Handlers

		// Clicking the OK button invokes this delegate
		private void btnOK_Click(object sender, System.EventArgs e)
		{
			CommitChanges(true);
		}
	
		// Clicking the Apply button invokes this deleage
		private void btnApply_Click(object sender, EventArgs e)
		{
			ApplySettings();
		}

		// This event handler is called whenever the configuration form is about to be shown
		private void FormConfig_Load(object sender, System.EventArgs e)
		{
			// Load the initial settings (must be done after form has been created)
			DisplayServiceSettings();

			_controlsInitialized = true;
			UpdateUI();
		}

		// Clicking the Cancel button invokes this delegate
		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		#endregion

		private void AddTimeSourceFromProgress(object sender, DoWorkEventArgs e)
		{
			// DoWork handler for FormProgressBox. The argument is the source name typed in
			// btnAdd_Click.
			string timeSource = (string)e.Argument;
			// Add the time source in the background and update the progress box
			AddTimeSource(timeSource);
		}

		private void btnAdd_Click(object sender, EventArgs e)
		{
			// Allow the user to add another time source
			bool finishInput = false;
			string timeSource = "";
			// Keeps prompting until a source is added or the user cancels. The text is passed by
			// ref, so rejected input is shown again for editing.
			while (!finishInput)
			{
				if (UserInterface.AskForInput(ConfigProgram.GetLocalizedString("NewTimeSource"), ConfigProgram.GetLocalizedString("NewTimeSourceMessage"), ref timeSource) == DialogResult.OK)
				{
					// Clean the input
					timeSource = timeSource.Trim(new char[]{' ', '\\', '/'});
					
					// Check it's a valid ipaddress
					if(CommonTimeMethods.IsTimeSourceLocal(timeSource))
					{
						string message = String.Format(CultureInfo.CurrentCulture,"'{0}'\n\n{1}",timeSource,ConfigProgram.GetLocalizedString("InvalidTimeSourceMessage"));
						UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidTimeSource"),message, MessageBoxIcon.Hand);						
					}
					else if (_remoteTimeSources.ContainsKey(timeSource))	// Check we dont have this as a time source already
					{
						string message = String.Format(CultureInfo.CurrentCulture,"'{0}'\n\n{1}",timeSource,ConfigProgram.GetLocalizedString("TimeSourceExistsMessage"));
						UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("InvalidTimeSource"),message, MessageBoxIcon.Hand);						
					}
					else
					{
						// this can take some time - give the user some feedback
						using (FormProgressBox f = new FormProgressBox(this.AddTimeSourceFromProgress, timeSource, ConfigProgram.GetLocalizedString("AddingTimeSource")+"...", ProgressBarStyle.Marquee))
						{
							f.ShowDialog();
						}
						// Mono disables the form while the box is shown, so the controls are brought up to date again.
						UpdateUI();
						finishInput = true;
					}
				}
				else
				{
					finishInput = true;
				}
			}
		}

		private void btnMoveUp_Click(object sender, EventArgs e)
		{
			MoveUpSelectedItem(listTimeSources);
			UpdateUI();
		}

		private void btnMoveDown_Click(object sender, EventArgs e)
		{
			MoveDownSelectedItem(listTimeSources);
			UpdateUI();
		}

		private void btnRemove_Click(object sender, EventArgs e)
		{
			RemoveSelectedItem();
			listTimeSources.Focus();
		}

		private void FormConfig_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Pollers are disposed before TaskManager.Default is disposed. Closing discards any
			// edits that were not applied.
			ClearRemoteTimeSources();
			TaskManager.Default.Dispose();			
		}

		private void btnStartService_Click(object sender, EventArgs e)
		{
			// Only errors from Start are caught and shown. In any state other than Stopped or
			// Running, the click does nothing. The new status appears on the next timer tick.
			if (_serviceProxy.StatusType == ServiceStatusType.Stopped)
			{
				try
				{
					_serviceProxy.Start();
				}
				catch (InvalidOperationException exc)
				{
					UserInterface.ShowMessage(ConfigProgram.GetLocalizedString("SyncUnableToStart"), exc.Message, MessageBoxIcon.Stop);
				}
			}
			else if (_serviceProxy.StatusType == ServiceStatusType.Running)
			{
				_serviceProxy.Stop();
			}
		}

		private void btnSyncNow_Click(object sender, EventArgs e)
		{
			// With unsaved edits, Yes validates, applies and then syncs, No syncs with the stored
			// settings, and Cancel does nothing. If validation fails, no sync is requested.
			if (SettingsModified())
			{
				// Prompt the user to save their changes first
				DialogResult dialogResult = UserInterface.AskQuestion(ConfigProgram.GetLocalizedString("SaveConfig"), ConfigProgram.GetLocalizedString("SaveConfigMessage"), MessageBoxButtons.YesNoCancel, MessageBoxDefaultButton.Button1);	
				if (dialogResult == DialogResult.Yes)
				{
					// Validate before committing
					if (ValidateFormData())
					{
						// Don't use commitchanges here since it syncs based on whether anything has changed.
						ApplySettings();
						_serviceProxy.SyncNow();
					}
				}
				else if (dialogResult == DialogResult.No)
				{
					_serviceProxy.SyncNow();
				}
			}
			else
			{
				_serviceProxy.SyncNow();
			}
		}

		private void listTimeSources_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateUI();
		}

		private void helpLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			UserInterface.ShowHelp(this);
		}

		private void FormConfig_HelpRequested(object sender, HelpEventArgs hlpevent)
		{
			UserInterface.ShowHelp(this);
		}

		/// <summary>
		/// The timer fires every 1000 ms. The local status is refreshed before the pollers are
		/// asked for new readings.
		/// </summary>
		private void timerUpdateStatus_Tick(object sender, EventArgs e)
		{
			UpdateLocalStatus();
			UpdateRemoteStatus();
		}

		private void cbLogInformationEvents_CheckedChanged(object sender, EventArgs e)
		{
			UpdateUI();
		}

		private void cbEnableTimeClient_CheckedChanged(object sender, EventArgs e)
		{
			UpdateUI();
		}

		private void txtPollTime_TextChanged(object sender, EventArgs e)
		{
			UpdateUI();
		}

		private void txtPort_TextChanged(object sender, EventArgs e)
		{
			UpdateUI();
		}

		public void TimeSourcePoller_RemoteTimeChanged(RemoteTimeChangedArgs args)
		{
			// Called on the callback queue's thread. Invoke blocks that thread until
			// SetCurrentTime has run on the UI thread.
			Invoke(_setTimeDelegate, args.RemoteTimeSourceName, args.Time);
		}

		private void cmbStartupType_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateUI();
		}


		#region Umodified code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Disposes only the designer components. Pollers are disposed in
			// FormConfig_FormClosing.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormConfig));
			this.groupServiceStatus = new System.Windows.Forms.GroupBox();
			this.txtPort = new System.Windows.Forms.TextBox();
			this.cbLogInformationEvents = new System.Windows.Forms.CheckBox();
			this.lblStartupTypeDisabled = new System.Windows.Forms.Label();
			this.lblPort = new System.Windows.Forms.Label();
			this.lblServiceStartupType = new System.Windows.Forms.Label();
			this.cmbStartupType = new System.Windows.Forms.ComboBox();
			this.btnStartService = new System.Windows.Forms.Button();
			this.lblCurrentTime = new System.Windows.Forms.Label();
			this.lblLastSyncTime = new System.Windows.Forms.Label();
			this.lblServiceStatus = new System.Windows.Forms.Label();
			this.lblCurrentTimeLabel = new System.Windows.Forms.Label();
			this.lblLastSyncTimeLabel = new System.Windows.Forms.Label();
			this.lblServiceStatusLabel = new System.Windows.Forms.Label();
			this.timerUpdateStatus = new System.Windows.Forms.Timer(this.components);
			this.helpLink = new System.Windows.Forms.LinkLabel();
			this.groupClientConfig = new System.Windows.Forms.GroupBox();
			this.txtPollTime = new System.Windows.Forms.TextBox();
			this.cbEnableTimeClient = new System.Windows.Forms.CheckBox();
			this.btnMoveDown = new System.Windows.Forms.Button();
			this.btnMoveUp = new System.Windows.Forms.Button();
			this.btnRemove = new System.Windows.Forms.Button();
			this.btnAdd = new System.Windows.Forms.Button();
			this.listTimeSources = new Torleren.PelnoVik.TimeSynchronization.Configuration.DoubleBufferedListView();
			this.columnHeaderComputerName = new System.Windows.Forms.ColumnHeader();
			this.columnHeaderCurrentTime = new System.Windows.Forms.ColumnHeader();
			this.lblSyncWithFirstLabel = new System.Windows.Forms.Label();
			this.btnSyncNow = new System.Windows.Forms.Button();
			this.lblHoursLabel = new System.Windows.Forms.Label();
			this.lblSyncEveryLabel = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnApply = new System.Windows.Forms.Button();
			this.groupServiceStatus.SuspendLayout();
			this.groupClientConfig.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupServiceStatus
			// 
			resources.ApplyResources(this.groupServiceStatus, "groupServiceStatus");
			this.groupServiceStatus.Controls.Add(this.txtPort);
			this.groupServiceStatus.Controls.Add(this.cbLogInformationEvents);
			this.groupServiceStatus.Controls.Add(this.lblStartupTypeDisabled);
			this.groupServiceStatus.Controls.Add(this.lblPort);
			this.groupServiceStatus.Controls.Add(this.lblServiceStartupType);
			this.groupServiceStatus.Controls.Add(this.cmbStartupType);
			this.groupServiceStatus.Controls.Add(this.btnStartService);
			this.groupServiceStatus.Controls.Add(this.lblCurrentTime);
			this.groupServiceStatus.Controls.Add(this.lblLastSyncTime);
			this.groupServiceStatus.Controls.Add(this.lblServiceStatus);
			this.groupServiceStatus.Controls.Add(this.lblCurrentTimeLabel);
			this.groupServiceStatus.Controls.Add(this.lblLastSyncTimeLabel);
			this.groupServiceStatus.Controls.Add(this.lblServiceStatusLabel);
			this.groupServiceStatus.Name = "groupServiceStatus";
			this.groupServiceStatus.TabStop = false;
			// 
			// txtPort
			// 
			resources.ApplyResources(this.txtPort, "txtPort");
			this.txtPort.Name = "txtPort";
			this.txtPort.TextChanged += new System.EventHandler(this.txtPort_TextChanged);
			// 
			// cbLogInformationEvents
			// 
			resources.ApplyResources(this.cbLogInformationEvents, "cbLogInformationEvents");
			this.cbLogInformationEvents.Name = "cbLogInformationEvents";
			this.cbLogInformationEvents.UseVisualStyleBackColor = true;
			this.cbLogInformationEvents.CheckedChanged += new System.EventHandler(this.cbLogInformationEvents_CheckedChanged);
			// 
			// lblStartupTypeDisabled
			// 
			resources.ApplyResources(this.lblStartupTypeDisabled, "lblStartupTypeDisabled");
			this.lblStartupTypeDisabled.Name = "lblStartupTypeDisabled";
			// 
			// lblPort
			// 
			resources.ApplyResources(this.lblPort, "lblPort");
			this.lblPort.Name = "lblPort";
			// 
			// lblServiceStartupType
			// 
			resources.ApplyResources(this.lblServiceStartupType, "lblServiceStartupType");
			this.lblServiceStartupType.Name = "lblServiceStartupType";
			// 
			// cmbStartupType
			// 
			this.cmbStartupType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbStartupType.FormattingEnabled = true;
			resources.ApplyResources(this.cmbStartupType, "cmbStartupType");
			this.cmbStartupType.Name = "cmbStartupType";
			this.cmbStartupType.SelectedIndexChanged += new System.EventHandler(this.cmbStartupType_SelectedIndexChanged);
			// 
			// btnStartService
			// 
			resources.ApplyResources(this.btnStartService, "btnStartService");
			this.btnStartService.Name = "btnStartService";
			this.btnStartService.UseVisualStyleBackColor = true;
			this.btnStartService.Click += new System.EventHandler(this.btnStartService_Click);
			// 
			// lblCurrentTime
			// 
			resources.ApplyResources(this.lblCurrentTime, "lblCurrentTime");
			this.lblCurrentTime.Name = "lblCurrentTime";
			// 
			// lblLastSyncTime
			// 
			resources.ApplyResources(this.lblLastSyncTime, "lblLastSyncTime");
			this.lblLastSyncTime.Name = "lblLastSyncTime";
			// 
			// lblServiceStatus
			// 
			resources.ApplyResources(this.lblServiceStatus, "lblServiceStatus");
			this.lblServiceStatus.Name = "lblServiceStatus";
			// 
			// lblCurrentTimeLabel
			// 
			resources.ApplyResources(this.lblCurrentTimeLabel, "lblCurrentTimeLabel");
			this.lblCurrentTimeLabel.Name = "lblCurrentTimeLabel";
			// 
			// lblLastSyncTimeLabel
			// 
			resources.ApplyResources(this.lblLastSyncTimeLabel, "lblLastSyncTimeLabel");
			this.lblLastSyncTimeLabel.Name = "lblLastSyncTimeLabel";
			// 
			// lblServiceStatusLabel
			// 
			resources.ApplyResources(this.lblServiceStatusLabel, "lblServiceStatusLabel");
			this.lblServiceStatusLabel.Name = "lblServiceStatusLabel";
			// 
			// timerUpdateStatus
			// 
			this.timerUpdateStatus.Enabled = true;
			this.timerUpdateStatus.Interval = 1000;
			this.timerUpdateStatus.Tick += new System.EventHandler(this.timerUpdateStatus_Tick);
			// 
			// helpLink
			// 
			resources.ApplyResources(this.helpLink, "helpLink");
			this.helpLink.Name = "helpLink";
			this.helpLink.TabStop = true;
			this.helpLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.helpLink_LinkClicked);
			// 
			// groupClientConfig
			// 
			resources.ApplyResources(this.groupClientConfig, "groupClientConfig");
			this.groupClientConfig.Controls.Add(this.txtPollTime);
			this.groupClientConfig.Controls.Add(this.cbEnableTimeClient);
			this.groupClientConfig.Controls.Add(this.btnMoveDown);
			this.groupClientConfig.Controls.Add(this.btnMoveUp);
			this.groupClientConfig.Controls.Add(this.btnRemove);
			this.groupClientConfig.Controls.Add(this.btnAdd);
			this.groupClientConfig.Controls.Add(this.listTimeSources);
			this.groupClientConfig.Controls.Add(this.lblSyncWithFirstLabel);
			this.groupClientConfig.Controls.Add(this.btnSyncNow);
			this.groupClientConfig.Controls.Add(this.lblHoursLabel);
			this.groupClientConfig.Controls.Add(this.lblSyncEveryLabel);
			this.groupClientConfig.Name = "groupClientConfig";
			this.groupClientConfig.TabStop = false;
			// 
			// txtPollTime
			// 
			resources.ApplyResources(this.txtPollTime, "txtPollTime");
			this.txtPollTime.Name = "txtPollTime";
			this.txtPollTime.TextChanged += new System.EventHandler(this.txtPollTime_TextChanged);
			// 
			// cbEnableTimeClient
			// 
			resources.ApplyResources(this.cbEnableTimeClient, "cbEnableTimeClient");
			this.cbEnableTimeClient.Name = "cbEnableTimeClient";
			this.cbEnableTimeClient.UseVisualStyleBackColor = true;
			this.cbEnableTimeClient.CheckedChanged += new System.EventHandler(this.cbEnableTimeClient_CheckedChanged);
			// 
			// btnMoveDown
			// 
			resources.ApplyResources(this.btnMoveDown, "btnMoveDown");
			this.btnMoveDown.Image = global::Torleren.PelnoVik.TimeSynchronization.Configuration.Properties.Resources.downarrow;
			this.btnMoveDown.Name = "btnMoveDown";
			this.btnMoveDown.UseVisualStyleBackColor = true;
			this.btnMoveDown.Click += new System.EventHandler(this.btnMoveDown_Click);
			// 
			// btnMoveUp
			// 
			resources.ApplyResources(this.btnMoveUp, "btnMoveUp");
			this.btnMoveUp.Image = global::Torleren.PelnoVik.TimeSynchronization.Configuration.Properties.Resources.uparrow;
			this.btnMoveUp.Name = "btnMoveUp";
			this.btnMoveUp.UseVisualStyleBackColor = true;
			this.btnMoveUp.Click += new System.EventHandler(this.btnMoveUp_Click);
			// 
			// btnRemove
			// 
			resources.ApplyResources(this.btnRemove, "btnRemove");
			this.btnRemove.Name = "btnRemove";
			this.btnRemove.UseVisualStyleBackColor = true;
			this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
			// 
			// btnAdd
			// 
			resources.ApplyResources(this.btnAdd, "btnAdd");
			this.btnAdd.Name = "btnAdd";
			this.btnAdd.UseVisualStyleBackColor = true;
			this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
			// 
			// listTimeSources
			// 
			resources.ApplyResources(this.listTimeSources, "listTimeSources");
			this.listTimeSources.BackColor = System.Drawing.SystemColors.Window;
			this.listTimeSources.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderComputerName,
            this.columnHeaderCurrentTime});
			this.listTimeSources.FullRowSelect = true;
			this.listTimeSources.GridLines = true;
			this.listTimeSources.HideSelection = false;
			this.listTimeSources.MultiSelect = false;
			this.listTimeSources.Name = "listTimeSources";
			this.listTimeSources.UseCompatibleStateImageBehavior = false;
			this.listTimeSources.View = System.Windows.Forms.View.Details;
			this.listTimeSources.SelectedIndexChanged += new System.EventHandler(this.listTimeSources_SelectedIndexChanged);
			// 
			// columnHeaderComputerName
			// 
			resources.ApplyResources(this.columnHeaderComputerName, "columnHeaderComputerName");
			// 
			// columnHeaderCurrentTime
			// 
			resources.ApplyResources(this.columnHeaderCurrentTime, "columnHeaderCurrentTime");
			// 
			// lblSyncWithFirstLabel
			// 
			resources.ApplyResources(this.lblSyncWithFirstLabel, "lblSyncWithFirstLabel");
			this.lblSyncWithFirstLabel.Name = "lblSyncWithFirstLabel";
			// 
			// btnSyncNow
			// 
			resources.ApplyResources(this.btnSyncNow, "btnSyncNow");
			this.btnSyncNow.Name = "btnSyncNow";
			this.btnSyncNow.UseVisualStyleBackColor = true;
			this.btnSyncNow.Click += new System.EventHandler(this.btnSyncNow_Click);
			// 
			// lblHoursLabel
			// 
			resources.ApplyResources(this.lblHoursLabel, "lblHoursLabel");
			this.lblHoursLabel.Name = "lblHoursLabel";
			// 
			// lblSyncEveryLabel
			// 
			resources.ApplyResources(this.lblSyncEveryLabel, "lblSyncEveryLabel");
			this.lblSyncEveryLabel.Name = "lblSyncEveryLabel";
			// 
			// btnOK
			// 
			resources.ApplyResources(this.btnOK, "btnOK");
			this.btnOK.Name = "btnOK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// btnApply
			// 
			resources.ApplyResources(this.btnApply, "btnApply");
			this.btnApply.Name = "btnApply";
			this.btnApply.UseVisualStyleBackColor = true;
			this.btnApply.Click += new System.EventHandler(this.btnApply_Click);
			// 
			// FormConfig
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.helpLink);
			this.Controls.Add(this.groupClientConfig);
			this.Controls.Add(this.btnApply);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.groupServiceStatus);
			this.Name = "FormConfig";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormConfig_FormClosing);
			this.Load += new System.EventHandler(this.FormConfig_Load);
			this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.FormConfig_HelpRequested);
			this.groupServiceStatus.ResumeLayout(false);
			this.groupServiceStatus.PerformLayout();
			this.groupClientConfig.ResumeLayout(false);
			this.groupClientConfig.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		private System.ComponentModel.IContainer components;
		private GroupBox groupServiceStatus;
		private Label lblCurrentTimeLabel;
		private Label lblLastSyncTimeLabel;
		private Label lblServiceStatusLabel;
		private Label lblCurrentTime;
		private Label lblLastSyncTime;
		private Label lblServiceStatus;
		private System.Windows.Forms.Timer timerUpdateStatus;
		private Button btnStartService;
		private Label lblServiceStartupType;
		private ComboBox cmbStartupType;
		private Label lblStartupTypeDisabled;
		private CheckBox cbLogInformationEvents;
		private LinkLabel helpLink;
		private GroupBox groupClientConfig;
		private Button btnMoveDown;
		private Button btnMoveUp;
		private Button btnRemove;
		private Button btnAdd;
		/// <summary>
		/// Column 0 holds the source name and column 1 the remote time written by SetCurrentTime.
		/// </summary>
		private DoubleBufferedListView listTimeSources;
		private ColumnHeader columnHeaderComputerName;
		private ColumnHeader columnHeaderCurrentTime;
		private Label lblSyncWithFirstLabel;
		private Button btnSyncNow;
		private Label lblHoursLabel;
		private Label lblSyncEveryLabel;
		private Button btnOK;
		private Button btnCancel;
		private CheckBox cbEnableTimeClient;
		private Button btnApply;
		private TextBox txtPort;
		private Label lblPort;
		private TextBox txtPollTime;
		#endregion
	}
}
