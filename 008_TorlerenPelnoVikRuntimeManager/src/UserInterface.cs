/*
 * Shows a status window and tray icon for the processes held by RuntimeManager.Instance, one list
 * row per process, and lets the user start, stop, restart, cancel, reload or inspect them.
 * InitializeListView builds the rows and subscribes to each process's ProcessStatus events. Those
 * events can arrive on other threads, so each handler re-queues itself onto the UI thread before
 * it touches a row. A state change refreshes the row, may raise a tray balloon, and may restart a
 * process or continue a system shutdown. It then re-evaluates the shared startingAll and
 * cancellingAll flags, which drive the all-processes button and whether the window is shown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using Torleren.PelnoVik.InterProcessComms;
using System.Drawing;

namespace Torleren.PelnoVik.RuntimeManager
{
    using UIResources = Torleren.PelnoVik.RuntimeManager.Resources.UIResources;

    public class UserInterface : Form
    {
        /// <summary>
        /// Pixel height allowed for each list group header; InitializeListView also adds one extra
        /// unit of it when it sizes the form.
        /// </summary>
        private const int grpHeaderHeight = 45;
        /// <summary>
        /// Pixels kept free when the message column is stretched to fill the list's client width.
        /// </summary>
        private const int colHeaderBuffer = 3;
        /// <summary>
        /// Windows message sent to ask whether the session may end; WndProc answers it from
        /// configuration.
        /// </summary>
        private const int WM_QUERYENDSESSION = 0x0011;
        private const int WM_ENDSESSION = 0x0016;
        /// <summary>
        /// Relative file name, so File.Exists and Image.FromFile resolve it against the current
        /// working directory, not the executable folder.
        /// </summary>
        private readonly string productLogo = "CRMSplash.bmp";


        /// <summary>
        /// Help file expected beside the executable; btnHelp_Click opens it.
        /// </summary>
        private readonly string HelpFilePath =
            Path.Combine(System.Windows.Forms.Application.StartupPath, "RuntimeManager.chm");
        /// <summary>
        /// Balloon tip timeout in milliseconds.
        /// </summary>
        private readonly int timeOutOfBalloonTip = 300000; // 300000 = 5 mins default
        /// <summary>
        /// True while a start-all is in progress; updateWindow hides the window and clears it once
        /// every process is Running.
        /// </summary>
        private bool startingAll = true;
        /// <summary>
        /// True after the user pressed the all-processes button to shut down or cancel; it makes
        /// each process that reaches Running be stopped, and it is cleared once every process is
        /// Stopped.
        /// </summary>
        private bool cancellingAll;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.Button btnAll;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.Button btnHelp;
        private System.Windows.Forms.ColumnHeader colHeaderCPU;
        private System.Windows.Forms.ColumnHeader colHeaderProcess;
        private System.Windows.Forms.ColumnHeader colHeaderStatus;
        private System.Windows.Forms.ColumnHeader colHeaderMsg;
        private System.Windows.Forms.PictureBox pictureBox;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripOnListView;
        private System.Windows.Forms.ToolStripMenuItem startToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem stopToolStripMenuItem;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ToolStripMenuItem restartToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cancelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem reloadToolStripMenuItem;
        private System.Windows.Forms.ToolTip toolTipRunningFor;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ColumnHeader colHeaderProcessID;
        private System.Windows.Forms.ContextMenuStrip contextMenuOnNotifyIconRightClick;
        private System.Windows.Forms.ToolStripMenuItem showToolStripMenuItem;
        /// <summary>
        /// Each item's Tag holds the ITorlerenProcess shown in that row; the handlers below find
        /// processes through it.
        /// </summary>
        private BufferedListView listView;
        private System.Windows.Forms.ToolStripMenuItem kernelToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem dumpKernelToolStripMenuItem;
        private System.Windows.Forms.ColumnHeader colHeaderType;

        #region Initialization

        /// <summary>
        /// Builds the designer controls first, then overwrites their texts with localized resources
        /// and sets the build label.
        /// </summary>
        public UserInterface()
        {
            InitializeComponent();

            this.Text = UIResources.strTitleText;

            // A logo file found in the working directory replaces the logo image set in
            // InitializeComponent.
            if (File.Exists(productLogo))
            {
                pictureBox.Image = System.Drawing.Image.FromFile(productLogo);
            }
            
            colHeaderCPU.Text = UIResources.strCPU;
            colHeaderProcess.Text = UIResources.strColHeaderProcessText;
            colHeaderStatus.Text = UIResources.strColHeaderStatusText;
            colHeaderMsg.Text = UIResources.strColHeaderMsgText;

            // The list has no items yet here, so the check finds no item that is not Stopped and
            // returns true, which selects the start-all text.
            btnAll.Text =
                (areAllProcessesInStatus(InstanceStateEnum.Stopped) == true)
                    ? UIResources.strBtnStartAllText
                    : UIResources.strBtnShutdownAllText;
            btnClose.Text = UIResources.strBtnCloseText;
            btnHelp.Text = UIResources.strBtnHelpText;

            notifyIcon.Text = UIResources.strTitleText;
            notifyIcon.Icon = UIResources.Torleren;

            // Torleren Build / Version
            InterOpUtil.BuildType buildtype = InterOpUtil.GetBuildType();
            // Test builds show the label in MidnightBlue; any other build type keeps OrangeRed.
            label1.ForeColor = (buildtype == InterOpUtil.BuildType.Test) ? System.Drawing.Color.MidnightBlue : System.Drawing.Color.OrangeRed;
            label1.Text = InterOpUtil.GetBuildLabel();
            label1.Visible = true;
        }

        /// <summary>
        /// Sets the all-processes button for either an automatic start or an idle state. When
        /// called off the UI thread it runs itself synchronously there through Invoke, and any
        /// exception from that marshalling is swallowed.
        /// </summary>
        public void Initialize(bool startingProcesses)
        {
            if (this.InvokeRequired)
            {
                try
                {
                    this.Invoke(new InitializeDelegate(Initialize), startingProcesses);
                }
                catch { }
            }
            else if (startingProcesses)
            {
                // While a start is running the button shows the cancel text but stays disabled;
                // updateButtonAll enables it later if cancelling is allowed.
                startingAll = true;
                btnAll.Enabled = false;
                btnAll.Text = UIResources.strBtnCancelAll;
            }
            else
            {
                startingAll = false;
                btnAll.Enabled = true;
                btnAll.Text = UIResources.strBtnStartAllText;
            }
        }

        /// <summary>
        /// Fills the list with one row per configured process, sorted, and resizes the form so
        /// every row fits. Called off the UI thread, it re-runs itself there through Invoke.
        /// </summary>
        public void InitializeListView()
        {
            if (this.InvokeRequired)
            {
                try
                {
                    this.Invoke(new InitViewDelegate(InitializeListView));
                }
                catch { }
            }
            else
            {
                int index = 0;
                int ProcCount = Environment.ProcessorCount;
                // Reference mask built from the machine's processor count; a process whose CPU
                // mask equals it is shown with the localized text for all CPUs instead of its own
                // CPU list.
                int SystemBitMask = CPUAffinityHelper.SetBits(ProcCount);

                ListViewItem[] items = new ListViewItem[RuntimeManager.Instance.TorlerenProcesses.Count];
                foreach (ITorlerenProcess torlerenProcess in RuntimeManager.Instance.TorlerenProcesses)
                {
                    // Get bitmap for CPUs                    
                    int procBitMask = CPUAffinityHelper.CPUsToProcessorAffinityMask(torlerenProcess.CPUs);                    
                    string CPUText = (procBitMask == SystemBitMask ? UIResources.strAll : torlerenProcess.CPUs);                    

                    // Subitem order must match the column order set in InitializeComponent: CPU,
                    // process ID, process, type, status, message. Handlers address subitems
                    // through each column's Index, which is the position in the Columns
                    // collection, so reordering columns on screen does not break them.
                    ListViewItem item = new ListViewItem(new string[]
                    {                       
                        CPUText,
                        torlerenProcess.ProcessIDString,
                        torlerenProcess.ToString(), 
                        torlerenProcess.TypeString,
                        processStateToString(torlerenProcess.ProcessStatus.State),
                        string.Empty
                    });

                    item.Tag = torlerenProcess;
                    // These subscriptions are what drive every later row update.
                    torlerenProcess.ProcessStatus.StateChanged += new EventHandler(torlerenProcess_StateChanged);
                    torlerenProcess.ProcessStatus.MessageChanged += new EventHandler(torlerenProcess_MessageChanged);
                    torlerenProcess.ProcessStatus.GasChanged += new EventHandler(torlerenProcess_GasChanged);
                    items[index++] = item;
                    // Any attached process clears startingAll, and it stays cleared for the rest
                    // of the loop, so updateWindow will not auto-hide the window for that start.
                    startingAll = startingAll && !torlerenProcess.AttachedProcess;
                }

                // sort the list of ListViewItem in the array items[].
                Array.Sort(items, new ListViewItemSorter());

                // Clearing first makes a repeated call replace the rows rather than append to
                // them.
                listView.Items.Clear();

                // copy the sorted items to the listView
                listView.Items.AddRange(items);

                { // Adjust the size according the the item heights
                    // Example: with no groups and four rows 17 pixels high, height is 45 + 68 =
                    // 113; if the list is 350 pixels tall, the form shrinks by 237 pixels.
                    int height = (listView.Groups.Count + 1) * grpHeaderHeight;
                    foreach (ListViewItem lvi in listView.Items)
                    {
                        height += lvi.Bounds.Height;
                    }

                    Height += height - listView.Height;
                }
            }
        }

        #endregion


        #region Runtime Manager main window event handlers

        /// <summary>
        /// Decides whether Windows may end the session while this form is open; every other message
        /// goes to the base form.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_QUERYENDSESSION:
                    // A nonzero result tells Windows this application agrees to end the session;
                    // zero asks it to wait.
                    if (RuntimeManager.Instance.TorlerenConfiguration.AllowWinShutdown == true)
                        m.Result = new IntPtr(0x01);
                    else
                        m.Result = IntPtr.Zero;
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        /// <summary>
        /// Returns true only if every row's process is in the given state. Rows without a process
        /// are skipped, so an empty list returns true.
        /// </summary>
        private bool areAllProcessesInStatus(InstanceStateEnum state)
        {
            bool b = true;
            foreach (ListViewItem li in listView.Items)
            {
                ITorlerenProcess ctProc = (TorlerenProcess)li.Tag;
                if (ctProc == null) continue;
                if (ctProc.ProcessStatus.State != state) { b = false; break; }
            }
            return b;
        }

        /// <summary>
        /// Returns true as soon as one row's process is in the given state; an empty list returns
        /// false.
        /// </summary>
        private bool existsProcessInStatus(InstanceStateEnum state)
        {
            bool exists = false;

            foreach (ListViewItem li in listView.Items)
            {
                ITorlerenProcess ctProc = li.Tag as ITorlerenProcess;
                if (ctProc == null) continue;
                if (ctProc.ProcessStatus.State == state) { exists = true; break; }
            }

            return exists;
        }

        /// <summary>
        /// Does nothing in hidden mode. Otherwise it shows the window if it is hidden and activates
        /// it.
        /// </summary>
        private void bringToFront()
        {
            if (RuntimeManager.Instance.TorlerenConfiguration.Hidden == false)
            {
                if (Visible == false)
                {
                    Show();
                }

                this.Activate();
            }
        }

        /// <summary>
        /// Maps a process state to its localized display text; a state not listed here gives an
        /// empty string.
        /// </summary>
        private string processStateToString(InstanceStateEnum state)
        {
            string s = string.Empty;

            switch (state)
            {
                case InstanceStateEnum.Stopped:
                    s = UIResources.strStopped;
                    break;
                case InstanceStateEnum.Starting:
                    s = UIResources.strStarting;
                    break;
                case InstanceStateEnum.Running:
                    s = UIResources.strRunning;
                    break;
                case InstanceStateEnum.Hanging:
                    s = UIResources.strHanging;
                    break;
                case InstanceStateEnum.Stopping:
                    s = UIResources.strStopping;
                    break;
                case InstanceStateEnum.Reloading:
                    s = UIResources.strReloading;
                    break;
                case InstanceStateEnum.Exception:
                    s = UIResources.strException;
                    break;
            }

            return s;
        }

        /// <summary>
        /// Returns null when called off the UI thread; in that case the handler is queued on the UI
        /// thread with BeginInvoke and will run again there with the same arguments. On the UI
        /// thread it returns the row whose process owns the sender ProcessStatus, compared by
        /// reference, or null if no row matches.
        /// </summary>
        private ListViewItem beginInvokeAndGetEventSender(object sender, EventArgs e, EventHandler handler)
        {
            ListViewItem li = null;

            if (this.InvokeRequired)
            {
                try
                {
                    EventHandler del = new EventHandler(handler);
                    // BeginInvoke returns at once, so the event source is not blocked while the UI
                    // updates; exceptions from queuing are swallowed.
                    this.BeginInvoke(del, new object[] { sender, e });
                }
                catch { }
            }
            else
            {
                ITorlerenProcess ctProc = null;
                ProcessStatus procStat = sender as ProcessStatus;
                foreach (ListViewItem item in listView.Items)
                {
                    ctProc = item.Tag as ITorlerenProcess;
                    if ((object)ctProc.ProcessStatus == (object)procStat)
                    {
                        li = item; break;
                    }
                }
            }

            return li;
        }

        /// <summary>
        /// Picks the message column text in priority order: a running exception, then a stop that
        /// ended with an exception, then the plain message when Gas is 0, and otherwise the message
        /// formatted together with the Gas value.
        /// </summary>
        private void updateMessage(ITorlerenProcess ctProc, ProcessStatus procStat, ListViewItem theItem)
        {
            if (procStat.State == InstanceStateEnum.Exception)
                theItem.SubItems[colHeaderMsg.Index].Text = UIResources.strExceptionInProgressMessage;
            else if ((procStat.State == InstanceStateEnum.Stopped) && (procStat.ExceptionExit == true))
                theItem.SubItems[colHeaderMsg.Index].Text = UIResources.strExceptionCompletedMessage;
            else if (procStat.Gas == 0)
                theItem.SubItems[colHeaderMsg.Index].Text = procStat.Message;
            else
            {
                string s = string.Format(UIResources.strMessageWithGasText, procStat.Message, procStat.Gas);
                theItem.SubItems[colHeaderMsg.Index].Text = s;
            }
        }

        /// <summary>
        /// Sets the all-processes button from the current states. If all processes are stopped it
        /// offers start-all and clears cancellingAll. While a start or cancel is in progress and
        /// some process is still Starting or Stopping, it offers cancel, disabled once cancelling
        /// has begun or without cancel access. In any other case it offers shutdown, enabled only
        /// with shutdown access and when no system shutdown is under way.
        /// </summary>
        private void updateButtonAll()
        {
            if (areAllProcessesInStatus(InstanceStateEnum.Stopped))
            {
                cancellingAll = false;
                btnAll.Text = UIResources.strBtnStartAllText;
                btnAll.Enabled = true;
            }
            else
            {
                if ((startingAll || cancellingAll) &&
                    (RuntimeManager.Instance.SystemShutdownFlag == false) &&
                    (existsProcessInStatus(InstanceStateEnum.Starting) ||
                        existsProcessInStatus(InstanceStateEnum.Stopping)))
                {
                    btnAll.Text = UIResources.strBtnCancelAll;
                    btnAll.Enabled = !cancellingAll && RuntimeManager.Instance.TorlerenConfiguration.AccessCancel;
                }
                else
                {
                    btnAll.Text = UIResources.strBtnShutdownAllText;
                    btnAll.Enabled = !RuntimeManager.Instance.SystemShutdownFlag &&
                        RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;
                }
            }
        }

        /// <summary>
        /// Ends a start-all once every process is Running by hiding the window and switching the
        /// button to shutdown. The window's control box, and with it the close button, is shown
        /// only when every process is Stopped.
        /// </summary>
        private void updateWindow()
        {
            if (startingAll && areAllProcessesInStatus(InstanceStateEnum.Running))
            {
                Hide();
                startingAll = false;
                btnAll.Text = UIResources.strBtnShutdownAllText;
                btnAll.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;
            }

            ControlBox = areAllProcessesInStatus(InstanceStateEnum.Stopped);
        }

        /// <summary>
        /// Turns a close into a hide while any process is not stopped, so the form and tray icon
        /// stay alive to keep watching the processes.
        /// </summary>
        private void userInterface_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.InvokeRequired == true)
            {
                this.Invoke(new FormClosingEventHandler(userInterface_FormClosing), new object[]{sender, e});
            }
            else
            {
                if (areAllProcessesInStatus(InstanceStateEnum.Stopped) == false)
                {
                    Hide();
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread for every state change of a listed process. It updates the row,
        /// raises notifications, and handles restart or shutdown continuation. It finishes by
        /// refreshing the message, the button and the window in that order, because updateButtonAll
        /// still reads startingAll before updateWindow may clear it.
        /// </summary>
        private void torlerenProcess_StateChanged(object sender, EventArgs e)
        {
            ListViewItem li = beginInvokeAndGetEventSender(sender, e, new EventHandler(torlerenProcess_StateChanged));

            if (li != null)
            {
                ProcessStatus procStat = sender as ProcessStatus;
                ITorlerenProcess ctProc = li.Tag as ITorlerenProcess;
                string strStatus = processStateToString(procStat.State);
                // The status and process ID cells are rewritten only when the status text changes;
                // a process ID of 0 is shown as an empty cell.
                if (strStatus != li.SubItems[colHeaderStatus.Index].Text)
                {
                    li.SubItems[colHeaderStatus.Index].Text = strStatus;
                    li.SubItems[colHeaderProcessID.Index].Text = (ctProc.ProcessID == 0 ? string.Empty : ctProc.ProcessID.ToString());
                }
                string processName = li.SubItems[colHeaderProcess.Index].Text;

                if (procStat.State == InstanceStateEnum.Hanging)
                {
                    notifyIcon.Icon = UIResources.TorlerenError;
                    ShowBalloon(string.Format(UIResources.strBalloonTipHanging, processName), ToolTipIcon.Warning);
                }
                else if (procStat.State == InstanceStateEnum.Stopped)
                {
                    if ((procStat.AbnormalExit) || (procStat.SysAbortExit))
                    {
                        notifyIcon.Icon = UIResources.TorlerenError;
                        ShowBalloon(string.Format(UIResources.strBalloonTipStopped, processName), ToolTipIcon.Error);
                    }
                    else if (procStat.ExceptionExit == true)
                    {
                        notifyIcon.Icon = UIResources.TorlerenError;
                        ShowBalloon(string.Format(UIResources.strBalloonTipExceptionCompleted, processName), ToolTipIcon.Error);
                    }

                    // During a system shutdown every stop is reported to RuntimeManager so the
                    // shutdown can proceed, and the restart flag is cleared so the process is not
                    // started again.
                    if (RuntimeManager.Instance.SystemShutdownFlag == true)
                    {
                        ctProc.RestartFlag = false;
                        RuntimeManager.Instance.DoShutdown();
                    }
                    else if ((ctProc.RestartFlag == true) || (ctProc.ShouldAutoRestart == true))
                    {
                        // The flag is cleared before Start so a later stop does not trigger a
                        // second restart from the same request.
                        ctProc.RestartFlag = false;                        
                        ctProc.Start();
                    }
                }
                else if (procStat.State == InstanceStateEnum.Exception)
                {
                    notifyIcon.Icon = UIResources.TorlerenError;
                    ShowBalloon(string.Format(UIResources.strBalloonTipExceptionInProgress, processName), ToolTipIcon.Error);
                }
                else
                {
                    notifyIcon.Icon = UIResources.Torleren;
                    // Normal states restore the plain tray icon and are only logged, with no
                    // balloon.
                    RuntimeManager.Instance.EventLog.Information("Process " + ctProc.ProcessIDString + " " + ctProc.ToString() + " " + procStat.State + ".");
                }

                // Processes that finish starting after the user chose cancel or shutdown are
                // stopped as soon as they report Running.
                if (cancellingAll && (procStat.State == InstanceStateEnum.Running))
                {
                    ctProc.Stop();
                }

                updateMessage(ctProc, procStat, li);
                updateButtonAll();
                updateWindow();
            }
        }

        /// <summary>
        /// Logs warnings and errors to the event log, shows the tray balloon and brings the window
        /// forward, which in hidden mode has no effect. Icons other than warning or error are shown
        /// without being logged.
        /// </summary>
        private void ShowBalloon(string tipText, ToolTipIcon icon)
        {
            if (icon == ToolTipIcon.Warning)
                RuntimeManager.Instance.EventLog.Warning(tipText);
            else if (icon == ToolTipIcon.Error)
                RuntimeManager.Instance.EventLog.Error(tipText);

            notifyIcon.ShowBalloonTip(timeOutOfBalloonTip, UIResources.strTitleText, tipText, icon);
            bringToFront();
        }

        /// <summary>
        /// Refreshes the message cell when a process's message text changes, re-queued onto the UI
        /// thread like the state handler.
        /// </summary>
        private void torlerenProcess_MessageChanged(object sender, EventArgs e)
        {
            ListViewItem li = beginInvokeAndGetEventSender(sender, e, new EventHandler(torlerenProcess_MessageChanged));

            if (li != null)
            {
                updateMessage(li.Tag as ITorlerenProcess, sender as ProcessStatus, li);
            }
        }

        /// <summary>
        /// Refreshes the message cell when the Gas value changes; updateMessage shows Gas only when
        /// it is nonzero.
        /// </summary>
        private void torlerenProcess_GasChanged(object sender, EventArgs e)
        {
            ListViewItem li = beginInvokeAndGetEventSender(sender, e, new EventHandler(torlerenProcess_GasChanged));

            if (li != null)
            {
                updateMessage(li.Tag as ITorlerenProcess, sender as ProcessStatus, li);
            }
        }

        /// <summary>
        /// Rebuilds the row menu on every opening from the shared menu items, based on the selected
        /// process's state. Stopping and Reloading add no items, so the menu stays cancelled for
        /// them and for an empty selection.
        /// </summary>
        private void contextMenuStripOnListView_Opening(object sender, CancelEventArgs e)
        {
            // Cancel the Context Menu before anything
            e.Cancel = true;

            if (listView.SelectedItems.Count > 0)
            {
                ContextMenuStrip cms = (ContextMenuStrip)sender;
                cms.Items.Clear();
                ListViewItem item = listView.SelectedItems[0];
                TorlerenProcess ctProc = (TorlerenProcess)item.Tag;

                switch (ctProc.ProcessStatus.State)
                {
                    case InstanceStateEnum.Stopped:
                        cms.Items.Add(this.startToolStripMenuItem);
                        this.startToolStripMenuItem.Enabled = true;
                        break;
                    case InstanceStateEnum.Starting:
                        cms.Items.Add(this.cancelToolStripMenuItem);
                        this.cancelToolStripMenuItem.Enabled =
                            RuntimeManager.Instance.TorlerenConfiguration.AccessCancel;
                        break;
                    case InstanceStateEnum.Running:
                        cms.Items.Add(this.restartToolStripMenuItem);
                        this.restartToolStripMenuItem.Enabled = RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;                        
                        cms.Items.Add(this.stopToolStripMenuItem);
                        this.stopToolStripMenuItem.Enabled =
                            RuntimeManager.Instance.TorlerenConfiguration.AccessShutdown;
                        // At most one reload entry is added, the first time any component is an
                        // Alarm, Trend or Report; the break stops the search there.
                        TorlerenComponent[] components = ctProc.Components;
                        foreach (TorlerenComponent component in components)
                        {
                            if ((component.Type == TorlerenComponentEnum.Alarm)
                                || (component.Type == TorlerenComponentEnum.Trend) ||
                                (component.Type == TorlerenComponentEnum.Report))
                            {
                                cms.Items.Add(this.reloadToolStripMenuItem);
                                this.reloadToolStripMenuItem.Enabled =
                                    RuntimeManager.Instance.TorlerenConfiguration.AccessReload;
                                break;
                            }
                        }

                        // The kernel entry appears only with kernel access, while the dump entry
                        // always appears for a running process and is disabled without dump
                        // access.
                        if (RuntimeManager.Instance.TorlerenConfiguration.AccessKernel)
                        {
                            cms.Items.Add(this.kernelToolStripMenuItem);
                            this.kernelToolStripMenuItem.Enabled = true;
                        }
                        cms.Items.Add(this.dumpKernelToolStripMenuItem);
                        this.dumpKernelToolStripMenuItem.Enabled =
                            RuntimeManager.Instance.TorlerenConfiguration.AccessDumpKernel;

                        break;
                    case InstanceStateEnum.Hanging:
                        cms.Items.Add(this.restartToolStripMenuItem);
                        this.restartToolStripMenuItem.Enabled = true;
                        break;
                    case InstanceStateEnum.Exception:
                        cms.Items.Add(this.cancelToolStripMenuItem);
                        this.cancelToolStripMenuItem.Enabled =
                            RuntimeManager.Instance.TorlerenConfiguration.AccessCancel;
                        break;
                }

                // Allow display context menu if any items added
                e.Cancel = cms.Items.Count <= 0;
            }
        }

        /// <summary>
        /// Starts the selected process only after checkOkToStart passes.
        /// </summary>
        private void startToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ITorlerenProcess ctProc = getSelectedProcess();

            if (ctProc != null)
            {
                if (checkOkToStart(ctProc))
                {
                    ctProc.Start();
                }
            }
        }

        /// <summary>
        /// Stops the selected process; no configuration checks are needed to stop.
        /// </summary>
        private void stopToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ITorlerenProcess ctProc = getSelectedProcess();

            if (ctProc != null)
            {
                ctProc.Stop();
            }
        }

        /// <summary>
        /// Restarts the selected process after the same checks as a start.
        /// </summary>
        private void restartToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ITorlerenProcess ctProc = getSelectedProcess();

            if (ctProc != null)
            {
                if (checkOkToStart(ctProc))
                {
                    ctProc.Restart();
                }
            }
        }

        /// <summary>
        /// Cancelling a starting or faulted process is done by stopping it.
        /// </summary>
        private void cancelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ITorlerenProcess ctProc = getSelectedProcess();

            if (ctProc != null)
            {
                ctProc.Stop();
            }
        }

        private void kernelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ITorlerenProcess ctProc = getSelectedProcess();

            if (ctProc != null)
            {
                ctProc.ShowKernel();
            }
        }
    
        private void dumpKernelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ITorlerenProcess ctProc = getSelectedProcess();

            if (ctProc != null)
            {
                ctProc.DumpKernel();
            }
        }

        private void reloadToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ITorlerenProcess ctProc = getSelectedProcess();

            if (ctProc != null)
            {
                ctProc.ReloadRDB();
            }
        }

        /// <summary>
        /// Returns the process of the first selected row, or null when nothing is selected;
        /// MultiSelect is off, so there is at most one.
        /// </summary>
        private ITorlerenProcess getSelectedProcess()
        {
            ITorlerenProcess ctProc = null;

            if (listView.SelectedItems.Count > 0)
            {
                ListViewItem item = listView.SelectedItems[0];
                ctProc = item.Tag as ITorlerenProcess;
            }

            return ctProc;
        }

        /// <summary>
        /// Checks in order that a project is compiled, that the configuration has not changed and
        /// that the project has not changed. The first check that fails shows an error box and
        /// returns false; later checks are then skipped.
        /// </summary>
        private bool checkOkToStart(ITorlerenProcess process)
        {
            DialogResult result = DialogResult.Yes;
            if (RuntimeManager.Instance.TorlerenConfiguration.Compiled == false)
            {
                MessageBox.Show(UIResources.strNoProjectSelected, UIResources.strTitleText, MessageBoxButtons.OK, MessageBoxIcon.Error);
                result = DialogResult.No;
            }
            else if (RuntimeManager.Instance.TorlerenConfiguration.HasConfigurationChanged() == true)
            {
                MessageBox.Show(UIResources.strTorlerenConfigurationChanged, UIResources.strTitleText, MessageBoxButtons.OK, MessageBoxIcon.Error);
                result = DialogResult.No;
            }
            else if (RuntimeManager.Instance.TorlerenConfiguration.HasProjectChanged() == true)
            {
                MessageBox.Show(UIResources.strStartChangedProjError, UIResources.strTitleText, MessageBoxButtons.OK, MessageBoxIcon.Error);
                result = DialogResult.No;
            }

            return (result == DialogResult.Yes);
        }

        /// <summary>
        /// Chooses its action from the button's current text, so that text must match the resource
        /// strings exactly. Start-all starts everything through RuntimeManager; otherwise the
        /// shutdown text starts a system shutdown and the cancel text stops all processes.
        /// </summary>
        private void btnAll_Click(object sender, EventArgs e)
        {
            if (btnAll.Text == UIResources.strBtnStartAllText) // start all processes
            {
                try
                {
                    btnAll.Enabled = false;
                    // If the start fails with a configuration error, the handler below restores
                    // the button: start-all when everything is still stopped, shutdown otherwise.
                    RuntimeManager.Instance.StartCRM(true, true, false);
                }
                catch (InvalidConfigurationException exception)
                {
                    RuntimeManager.Instance.EventLog.Error(exception.Message);
                    RuntimeManager.Instance.EventLog.ShowError(exception.Message);
                    if (areAllProcessesInStatus(InstanceStateEnum.Stopped) == true)
                    {
                        startingAll = false;
                        btnAll.Text = UIResources.strBtnStartAllText;
                    }
                    else
                    {
                        btnAll.Text = UIResources.strBtnShutdownAllText;
                    }
                    btnAll.Enabled = true;
                }
            }
            else
            {
                // Cancelling begins here; the button stays disabled until updateButtonAll sees
                // every process Stopped.
                startingAll = false;
                cancellingAll = true;
                btnAll.Enabled = false;
                if (btnAll.Text == UIResources.strBtnShutdownAllText)
                    RuntimeManager.Instance.StartShutdown(RuntimeManager.ShutdownModes.Shutdown);
                else
                    RuntimeManager.Instance.TorlerenProcesses.StopAll();
            }
        }

        /// <summary>
        /// Exposes whether a shutdown or cancel of all processes is in progress; it becomes false
        /// again once every process is Stopped.
        /// </summary>
        public bool CancellingAll
        {
            get { return cancellingAll; }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Wired to MouseClick, so the event arguments are always MouseEventArgs; a right click is
        /// left to the tray context menu.
        /// </summary>
        private void notifyIcon_Click(object sender, EventArgs e)
        {
            if (((MouseEventArgs)e).Button != MouseButtons.Right)
            {
                bringToFront();
            }
        }

        private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            bringToFront();
        }

        /// <summary>
        /// In hidden mode the application exits when a balloon closes and RuntimeManager reports
        /// nothing running, since no window would remain to show.
        /// </summary>
        private void notifyIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            if (RuntimeManager.Instance.TorlerenConfiguration.Hidden == true)
            {
                if (RuntimeManager.IsTorlerenRunning() == false)
                {
                    Application.Exit();
                }
            }
        }

        private void showToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bringToFront();
        }

        /// <summary>
        /// The tray icon is always made visible; in hidden mode the form is also minimized, removed
        /// from the taskbar and hidden.
        /// </summary>
        private void userInterface_Load(object sender, EventArgs e)
        {
            notifyIcon.Visible = true;

            if (RuntimeManager.Instance.TorlerenConfiguration.Hidden == true)
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
                Visible = false;
            }
        }

        /// <summary>
        /// Keeps the form invisible in hidden mode even if something activates it.
        /// </summary>
        private void UserInterface_Activated(object sender, EventArgs e)
        {
            if (RuntimeManager.Instance.TorlerenConfiguration.Hidden)
            {
                Visible = false;
            }
        }

        /// <summary>
        /// Any failure to open the help file is reported as a non-modal warning naming the path.
        /// </summary>
        private void btnHelp_Click(object sender, EventArgs e)
        {
            try
            {
                // HTML help always need an owner form to show help file
                Help.ShowHelp(new Form(), HelpFilePath);
            }
            catch(Exception)
            {
                string msg = string.Format(Resources.UIResources.strHelpNotFound,HelpFilePath);
                RuntimeManager.Instance.EventLog.NonModalWarning(msg);
            }
        }

        /// <summary>
        /// Wired to the form's Resize event. It gives the message column all leftover width.
        /// Example: client width 410 with the other columns at 40, 70, 70, 60 and 70 pixels makes
        /// the message column 410 - 3 - 310 = 97 pixels, whatever its old width was.
        /// </summary>
        private void listView_Resize(object sender, EventArgs e)
        {
            // Resize the message header to accomodate added columns
            int remainingWidth = listView.ClientSize.Width - colHeaderBuffer;
            foreach (ColumnHeader columnHeader in listView.Columns)
            {
                remainingWidth -= columnHeader.Width;
            }
            colHeaderMsg.Width += remainingWidth;
        }

        /// <summary>
        /// Shows a running process's uptime, with days and hours included only when nonzero and
        /// minutes always. Example: 1 day 3 hours 25 minutes gives all three parts; 5 minutes gives
        /// only the minute part.
        /// </summary>
        private void listView_ItemMouseHover(object sender, ListViewItemMouseHoverEventArgs e)
        {
            // Only display tool tip on the running process
            ITorlerenProcess torlerenProcess = e.Item.Tag as ITorlerenProcess;
            if (torlerenProcess != null && torlerenProcess.ProcessRunning == true)
            {
                TimeSpan span = DateTime.Now - torlerenProcess.StartTime;
                StringBuilder sb = new StringBuilder();
                if (span.Days > 0)
                {
                    sb.AppendFormat(UIResources.strTimeDay + ", ", span.Days);
                    span -= new TimeSpan(span.Days, 0, 0, 0);
                }
                if (span.Hours > 0)
                {
                    sb.AppendFormat(UIResources.strTimeHour + ", ", span.Hours);
                    span -= new TimeSpan(span.Hours, 0, 0);
                }
                sb.AppendFormat(UIResources.strTimeMinute, span.Minutes);
                toolTipRunningFor.Show(string.Format(UIResources.strRunningFor, sb.ToString()), listView);                
            }
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Disposes the designer container, which holds the menus, tray icon and tooltip, before
        /// the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out all controls and wires the event handlers. Several texts set here,
        /// and the version label's placeholder text, are replaced in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.contextMenuStripOnListView = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.startToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.stopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.restartToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cancelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reloadToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.btnClose = new System.Windows.Forms.Button();
            this.btnHelp = new System.Windows.Forms.Button();
            this.btnAll = new System.Windows.Forms.Button();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuOnNotifyIconRightClick = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.showToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolTipRunningFor = new System.Windows.Forms.ToolTip(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.kernelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dumpKernelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.listView = new BufferedListView();
            this.colHeaderCPU = new System.Windows.Forms.ColumnHeader();
            this.colHeaderProcessID = new System.Windows.Forms.ColumnHeader();
            this.colHeaderProcess = new System.Windows.Forms.ColumnHeader();
            this.colHeaderType = new System.Windows.Forms.ColumnHeader();
            this.colHeaderStatus = new System.Windows.Forms.ColumnHeader();
            this.colHeaderMsg = new System.Windows.Forms.ColumnHeader();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.tableLayoutPanel2.SuspendLayout();
            this.contextMenuOnNotifyIconRightClick.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox
            // 
            this.pictureBox.BackColor = System.Drawing.Color.White;
            this.pictureBox.Dock = System.Windows.Forms.DockStyle.Top;
            this.pictureBox.Image = UIResources.Logo;
            this.pictureBox.Location = new System.Drawing.Point(0, 0);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new System.Drawing.Size(414, 114);
            this.pictureBox.TabIndex = 0;
            this.pictureBox.TabStop = false;
            // 
            // contextMenuStripOnListView
            // 
            this.contextMenuStripOnListView.Name = "contextMenuStripOnListView";
            this.contextMenuStripOnListView.Size = new System.Drawing.Size(61, 4);
            this.contextMenuStripOnListView.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripOnListView_Opening);
            // 
            // startToolStripMenuItem
            // 
            this.startToolStripMenuItem.Name = "startToolStripMenuItem";
            this.startToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.startToolStripMenuItem.Text = UIResources.strToolStripMenuItemStart;
            this.startToolStripMenuItem.Click += new System.EventHandler(this.startToolStripMenuItem_Click);
            // 
            // stopToolStripMenuItem
            // 
            this.stopToolStripMenuItem.Name = "stopToolStripMenuItem";
            this.stopToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.stopToolStripMenuItem.Text = UIResources.strToolStripMenuItemStop;
            this.stopToolStripMenuItem.Click += new System.EventHandler(this.stopToolStripMenuItem_Click);
            // 
            // restartToolStripMenuItem
            // 
            this.restartToolStripMenuItem.Name = "restartToolStripMenuItem";
            this.restartToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.restartToolStripMenuItem.Text = UIResources.strToolStripMenuItemRestart;
            this.restartToolStripMenuItem.Click += new System.EventHandler(this.restartToolStripMenuItem_Click);
            // 
            // cancelToolStripMenuItem
            // 
            this.cancelToolStripMenuItem.Name = "cancelToolStripMenuItem";
            this.cancelToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.cancelToolStripMenuItem.Text = UIResources.strToolStripMenuItemCancel;
            this.cancelToolStripMenuItem.Click += new System.EventHandler(this.cancelToolStripMenuItem_Click);
            // 
            // reloadToolStripMenuItem
            // 
            this.reloadToolStripMenuItem.Name = "reloadToolStripMenuItem";
            this.reloadToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.reloadToolStripMenuItem.Text = UIResources.strToolStripMenuItemReload;
            this.reloadToolStripMenuItem.Click += new System.EventHandler(this.reloadToolStripMenuItem_Click);
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.ColumnCount = 5;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 5F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 5F));
            this.tableLayoutPanel2.Controls.Add(this.btnClose, 2, 0);
            this.tableLayoutPanel2.Controls.Add(this.btnHelp, 3, 0);
            this.tableLayoutPanel2.Controls.Add(this.btnAll, 1, 0);
            this.tableLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tableLayoutPanel2.Location = new System.Drawing.Point(0, 464);
            this.tableLayoutPanel2.Margin = new System.Windows.Forms.Padding(0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel2.Size = new System.Drawing.Size(414, 38);
            this.tableLayoutPanel2.TabIndex = 9;
            // 
            // btnClose
            // 
            this.btnClose.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnClose.AutoSize = true;
            this.btnClose.Location = new System.Drawing.Point(166, 6);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(80, 25);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = UIResources.strBtnCloseText;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // btnHelp
            // 
            this.btnHelp.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnHelp.AutoSize = true;
            this.btnHelp.Location = new System.Drawing.Point(290, 6);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new System.Drawing.Size(80, 25);
            this.btnHelp.TabIndex = 4;
            this.btnHelp.Text = UIResources.strBtnHelpText;
            this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
            // 
            // btnAll
            // 
            this.btnAll.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.btnAll.AutoSize = true;
            this.btnAll.Location = new System.Drawing.Point(42, 6);
            this.btnAll.Name = "btnAll";
            this.btnAll.Size = new System.Drawing.Size(80, 25);
            this.btnAll.TabIndex = 2;
            this.btnAll.Text = UIResources.strBtnShutdownAllText;
            this.btnAll.Click += new System.EventHandler(this.btnAll_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuOnNotifyIconRightClick;
            this.notifyIcon.Icon = UIResources.Torleren;
            this.notifyIcon.Text = "Runtime Manager";
            this.notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_Click);
            this.notifyIcon.BalloonTipClosed += new System.EventHandler(this.notifyIcon_BalloonTipClosed);
            this.notifyIcon.BalloonTipClicked += new System.EventHandler(this.notifyIcon_BalloonTipClicked);
            // 
            // contextMenuOnNotifyIconRightClick
            // 
            this.contextMenuOnNotifyIconRightClick.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.showToolStripMenuItem});
            this.contextMenuOnNotifyIconRightClick.Name = "contextMenuOnNotifyIconRightClick";
            this.contextMenuOnNotifyIconRightClick.Size = new System.Drawing.Size(101, 26);
            // 
            // showToolStripMenuItem
            // 
            this.showToolStripMenuItem.Name = "showToolStripMenuItem";
            this.showToolStripMenuItem.Size = new System.Drawing.Size(100, 22);
            this.showToolStripMenuItem.Text = UIResources.strToolStripMenuItemShow;
            this.showToolStripMenuItem.Click += new System.EventHandler(this.showToolStripMenuItem_Click);
            // 
            // toolTipRunningFor
            // 
            this.toolTipRunningFor.AutomaticDelay = 1000;
            this.toolTipRunningFor.AutoPopDelay = 10000;
            this.toolTipRunningFor.InitialDelay = 1000;
            this.toolTipRunningFor.ReshowDelay = 500;
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.White;
            this.label1.Font = new System.Drawing.Font("Arial", 15.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.OrangeRed;
            this.label1.Location = new System.Drawing.Point(12, 80);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(390, 31);
            this.label1.TabIndex = 10;
            this.label1.Text = "ERROR: Version string not set";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // kernelToolStripMenuItem
            // 
            this.kernelToolStripMenuItem.Name = "kernelToolStripMenuItem";
            this.kernelToolStripMenuItem.Size = new System.Drawing.Size(104, 22);
            this.kernelToolStripMenuItem.Text = UIResources.strToolStripMenuItemKernel;
            this.kernelToolStripMenuItem.Click += new System.EventHandler(this.kernelToolStripMenuItem_Click);
            // 
            // dumpKernelToolStripMenuItem
            // 
            this.dumpKernelToolStripMenuItem.Name = "dumpKernelToolStripMenuItem";
            this.dumpKernelToolStripMenuItem.Size = new System.Drawing.Size(104, 22);
            this.dumpKernelToolStripMenuItem.Text = UIResources.strToolStripMenuItemDumpKernel;
            this.dumpKernelToolStripMenuItem.Click += new System.EventHandler(this.dumpKernelToolStripMenuItem_Click);
            // 
            // listView
            // 
            this.listView.AllowColumnReorder = true;
            this.listView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colHeaderCPU,
            this.colHeaderProcessID,
            this.colHeaderProcess,
            this.colHeaderType,
            this.colHeaderStatus,
            this.colHeaderMsg});
            this.listView.ContextMenuStrip = this.contextMenuStripOnListView;
            this.listView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView.FullRowSelect = true;
            this.listView.Location = new System.Drawing.Point(0, 114);
            this.listView.MultiSelect = false;
            this.listView.Name = "listView";
            this.listView.ShowGroups = false;
            this.listView.Size = new System.Drawing.Size(414, 350);
            this.listView.TabIndex = 1;
            this.listView.UseCompatibleStateImageBehavior = false;
            this.listView.View = System.Windows.Forms.View.Details;
            this.listView.ItemMouseHover += new System.Windows.Forms.ListViewItemMouseHoverEventHandler(this.listView_ItemMouseHover);
            // 
            // colHeaderCPU
            // 
            this.colHeaderCPU.Name = "colHeaderCPU";
            this.colHeaderCPU.Text = UIResources.strCPU;
            this.colHeaderCPU.Width = 40;
            // 
            // colHeaderProcessID
            // 
            this.colHeaderProcessID.Name = "colHeaderProcessID";
            this.colHeaderProcessID.Text = UIResources.strColHeaderProcessIDText;
            this.colHeaderProcessID.Width = 70;
            // 
            // colHeaderProcess
            // 
            this.colHeaderProcess.Name = "colHeaderProcess";
            this.colHeaderProcess.Text = UIResources.strColHeaderProcessText;
            this.colHeaderProcess.Width = 70;
            // 
            // colHeaderType
            // 
            this.colHeaderType.Name = "colHeaderType";
            this.colHeaderType.Text = UIResources.strColHeaderTypeText;
            // 
            // colHeaderStatus
            // 
            this.colHeaderStatus.Name = "colHeaderStatus";
            this.colHeaderStatus.Text = UIResources.strColHeaderStatusText;
            this.colHeaderStatus.Width = 70;
            // 
            // colHeaderMsg
            // 
            this.colHeaderMsg.Name = "colHeaderMsg";
            this.colHeaderMsg.Text = UIResources.strColHeaderMsgText;
            this.colHeaderMsg.Width = 240;
            // 
            // UserInterface
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(414, 502);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.listView);
            this.Controls.Add(this.pictureBox);
            this.Controls.Add(this.tableLayoutPanel2);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.Icon = UIResources.Icon;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(422, 250);
            this.Name = "UserInterface";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Runtime Manager";
            this.Load += new System.EventHandler(this.userInterface_Load);
            this.Activated += new System.EventHandler(this.UserInterface_Activated);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.userInterface_FormClosing);
            this.Resize += new System.EventHandler(this.listView_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.contextMenuOnNotifyIconRightClick.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        #region Buffered Listview

        /// <summary>
        /// Used by Initialize to run itself on the UI thread.
        /// </summary>
        private delegate void InitializeDelegate(bool startProcesses);
        /// <summary>
        /// Used by InitializeListView to run itself on the UI thread.
        /// </summary>
        private delegate void InitViewDelegate();

        /// <summary>
        /// Buffered version of WinForm Listview component
        /// This reduce the control flicking problem when user change the column width
        /// </summary>
        private class BufferedListView : ListView
        {
            public BufferedListView()
            {
                // Double buffering paints into memory first, which reduces flicker while rows or
                // columns are redrawn.
                DoubleBuffered = true;
            }
        }

        /// <summary>
        /// Group Sorted helper function for listview control
        /// </summary>
        private class ListViewGroupHeaderSorter : IComparer<ListViewGroup>
        {
            #region IComparer<ListViewGroup> Members

            /// <summary>
            /// Compare the sugroup based on header text
            /// </summary>
            public int Compare(ListViewGroup x, ListViewGroup y)
            {
                // Culture-sensitive comparison of the header texts.
                return String.Compare(x.Header, y.Header);
            }

            #endregion
        }

        /// <summary>
        /// Sort list items by the text of their first two columns
        /// </summary>
        private class ListViewItemSorter : IComparer<ListViewItem>
        {
            #region IComparer<ListViewItem> Members

            /// <summary>
            /// Orders rows by CPU text, then by process ID text. Both are compared as strings,
            /// culture-sensitively, so an ID "10" sorts before "9".
            /// </summary>
            public int Compare(ListViewItem x, ListViewItem y)
            {
                int result = 0;

                int i = String.Compare(x.SubItems[0].Text, y.SubItems[0].Text);
                if (i == 0)
                {
                    result = String.Compare(x.SubItems[1].Text, y.SubItems[1].Text);
                }
                else
                {
                    result = i;
                }
                return result;
            }

            #endregion
        }

        #endregion
    }
}
