/*
 * Drives the shared runtime manager instance against a throwaway Node and checks what its window
 * shows and how its processes behave. Each test builds a Node whose INI and system configuration
 * name the processes, then hands it to Run. Run installs a Windows Forms synchronization context,
 * points the manager at the node's INI, starts it and pumps window messages until every process
 * row reads Running. The test body then issues commands and pumps until the list view or a process
 * status changes. Run's finally block stops every process and drops the manager's communication
 * object, because the next test reuses the same instance.
 */
namespace Tests.RuntimeManager
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Tests.TimeSync;
    using Torleren.PelnoVik.InterProcessComms;
    using Torleren.PelnoVik.RuntimeManager;
    using Xunit;

    public class ManagerTests
    {
        /// <summary>
        /// One client and one alarm server on the test node, in this order: the tests treat index 0
        /// as the display client and index 1 as the alarm server.
        /// </summary>
        private const string TwoProcesses = "<Client Name=\"Display\" /><Server Type=\"Alarm\" Cluster=\"C1\" Name=\"Alarm1\" />";

        /// <summary>
        /// Runs the manager in the test's thread as the program does: its window, the start of the
        /// configured processes, and the messages of its window.
        /// </summary>
        private static void Run(Node node, Action<RuntimeManager> test)
        {
            Display.Ensure();
            var context = SynchronizationContext.Current;
            // Posts made through this context become window messages of this thread, which
            // Node.Pump runs with Application.DoEvents; the previous context is put back in
            // finally.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // The manager is a single shared instance, so whatever this test leaves on it carries
            // into the next one unless the finally block resets it.
            var manager = RuntimeManager.Instance;
            try
            {
                manager.CrmGui = new UserInterface();
                // The window belongs to this thread, as it does to the program's UI thread.
                Assert.NotEqual(IntPtr.Zero, manager.CrmGui.Handle);
                // Sets the private commandLineArgs field to the node's -i argument, so StartCRM
                // reads the node's INI rather than the test runner's arguments.
                Node.Set(manager, "commandLineArgs", new[] { node.Argument });
                manager.StartCRM(true, true);
                // Column 4 of a process row holds its shown state; the wait ends only when every
                // row reads Running, or throws TimeoutException after 30 seconds.
                Node.Pump(() => manager.TorlerenProcesses.All(p => Shown(manager, p, 4) == "Running"));
                test(manager);
            }
            finally
            {
                // Runs even after a failed assertion, so the next test does not find processes
                // left over from this one.
                manager.TorlerenProcesses.StopAll();
                Node.Pump(() => manager.TorlerenProcesses.All(p => p.ProcessStatus.State == InstanceStateEnum.Stopped));
                // The manager's window answers on the thread that made it: the next test makes its own.
                manager.Communication.ShutDown();
                manager.Communication = null;
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        /// <summary>
        /// Reads the private listView field of UserInterface and returns one column's text from the
        /// row whose Tag is the same object as the process. Single throws if there is no such row
        /// or more than one. The tests use column 1 for the process ID and column 4 for the state.
        /// </summary>
        private static string Shown(RuntimeManager manager, ITorlerenProcess process, int column)
        {
            var list = (ListView)typeof(UserInterface).GetField("listView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager.CrmGui);
            return list.Items.Cast<ListViewItem>().Single(i => i.Tag == process).SubItems[column].Text;
        }

        [Fact]
        public void StartAllRunsEachConfiguredProcessAndShutdownAllStopsThem()
        {
            // Only this test adds ExitAfterShutdown=0, and it is also the only one that calls
            // StartShutdown and then goes on reading the rows.
            using (var node = new Node(TwoProcesses, ini: "[RuntimeManager]\nExitAfterShutdown=0\n"))
            {
                Run(node, manager =>
                {
                    // Two and not three: Trend9 sits on the OTHER node, and only the node named by
                    // [LAN] Node=TESTNODE is expected to contribute processes.
                    Assert.Equal(2, manager.TorlerenProcesses.Count);
                    foreach (var process in manager.TorlerenProcesses)
                    {
                        Assert.Equal("Running", Shown(manager, process, 4));
                        // Column 1 shows the operating system process ID as decimal text.
                        Assert.Equal(process.ProcessID.ToString(), Shown(manager, process, 1));
                        // The component string that InterOpUtil finds for the running PID must
                        // match the process's configured component.
                        Assert.Equal(process.ComponentString, InterOpUtil.GetTorlerenProcessString(process.ProcessID));
                    }

                    manager.StartShutdown(RuntimeManager.ShutdownModes.Shutdown);
                    // Waits both for every row to read Stopped and for SystemShutdownFlag to
                    // clear, so that shutdown has finished and not merely begun.
                    Node.Pump(() => manager.TorlerenProcesses.All(p => Shown(manager, p, 4) == "Stopped") && !manager.SystemShutdownFlag);
                    // A shutdown that was asked for counts as a normal exit for every process.
                    Assert.All(manager.TorlerenProcesses, p => Assert.False(p.ProcessStatus.AbnormalExit));
                });
            }
        }

        [Fact]
        public void EachCommandReachesItsProcessAndTheShownStateFollows()
        {
            using (var node = new Node(TwoProcesses))
            {
                Run(node, manager =>
                {
                    ITorlerenProcess alarm = manager.TorlerenProcesses[1];
                    alarm.ReloadRDB();
                    // Each command is checked through the status message it leaves; for reload and
                    // kernel dump only the fixed start of the message is compared.
                    Node.Pump(() => alarm.ProcessStatus.Message.StartsWith("Reload [at"));
                    alarm.DumpKernel();
                    Node.Pump(() => alarm.ProcessStatus.Message.StartsWith("Kernel dump [at"));
                    // The dump is expected as kernel-<PID>.dmp in the InterOpUtil folder, for
                    // example kernel-4711.dmp for PID 4711.
                    Assert.True(File.Exists(Path.Combine(InterOpUtil.Folder, "kernel-" + alarm.ProcessID + ".dmp")));
                    alarm.ShowKernel();
                    Node.Pump(() => alarm.ProcessStatus.Message == "Kernel window shown");

                    alarm.Stop();
                    Node.Pump(() => Shown(manager, alarm, 4) == "Stopped");
                    // A stop on request is not counted as an abnormal exit.
                    Assert.False(alarm.ProcessStatus.AbnormalExit);
                    alarm.Start();
                    Node.Pump(() => alarm.ProcessStatus.State == InstanceStateEnum.Running);

                    // Restart must produce a new operating system process, so the old PID is kept
                    // and the wait also requires a different one.
                    int before = alarm.ProcessID;
                    alarm.Restart();
                    Node.Pump(() => Shown(manager, alarm, 4) == "Running" && alarm.ProcessID != before);
                });
            }
        }

        [Fact]
        public void AProcessThatExitsUnaskedIsRestartedAndASilentOneIsShownHanging()
        {
            // The INI adds AutoRestartTrigger=0 for this test; with it, a process killed from
            // outside is expected to come back by itself.
            using (var node = new Node(TwoProcesses, ini: "[RuntimeManager]\nAutoRestartTrigger=0\n"))
            {
                Run(node, manager =>
                {
                    var display = (TorlerenProcess)manager.TorlerenProcesses[0];
                    int crashed = display.ProcessID;
                    // Killing the process from outside is an exit the manager did not ask for; the
                    // test passes once the process is Running again under a PID other than the
                    // killed one.
                    Process.GetProcessById(crashed).Kill();
                    Node.Pump(() => display.ProcessStatus.State == InstanceStateEnum.Running && display.ProcessID != crashed);

                    // The process's watch, with a timeout of a fraction of a second.
                    var alarm = (TorlerenProcess)manager.TorlerenProcesses[1];
                    // Swaps the process's private crashMonitor. The old monitor is stopped first
                    // so only one monitor watches the process, and the new one is built through
                    // its non-public constructor with the process and 300.
                    var field = typeof(TorlerenProcess).GetField("crashMonitor", BindingFlags.NonPublic | BindingFlags.Instance);
                    ((CrashMonitor)field.GetValue(alarm)).Stop();
                    var monitor = (CrashMonitor)Activator.CreateInstance(typeof(CrashMonitor), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { alarm, 300 }, null);
                    field.SetValue(alarm, monitor);
                    // An empty file named hang- plus the PID is written to the InterOpUtil folder
                    // before the new monitor starts; after that the row is expected to read
                    // Hanging!.
                    File.WriteAllText(Path.Combine(InterOpUtil.Folder, "hang-" + alarm.ProcessID), string.Empty);
                    monitor.Start();
                    Node.Pump(() => Shown(manager, alarm, 4) == "Hanging!");
                    Assert.Equal(InstanceStateEnum.Hanging, alarm.ProcessStatus.State);
                    // Retry equal to NotRespondingRetries shows that the monitor used up all its
                    // retries before the state became Hanging.
                    Assert.Equal(manager.TorlerenConfiguration.NotRespondingRetries, monitor.Retry);

                    // Stopping a hanging process ends it.
                    alarm.Stop();
                    Node.Pump(() => alarm.ProcessStatus.State == InstanceStateEnum.Stopped);
                    Assert.False(alarm.ProcessStatus.AbnormalExit);
                });
            }
        }

        [Fact]
        public void AProcessAttachedToOneThatHasEndedStartsAgain()
        {
            using (var node = new Node(TwoProcesses))
            {
                Run(node, manager =>
                {
                    ITorlerenProcess alarm = manager.TorlerenProcesses[1];
                    int ended = alarm.ProcessID;
                    // The process is stopped first, so its PID now names a process that has ended.
                    alarm.Stop();
                    Node.Pump(() => alarm.ProcessStatus.State == InstanceStateEnum.Stopped);
                    // As a ProcessEnd message that names the ended process does.
                    Node.Call(alarm, "attachToProcess", ended);
                    alarm.Start();
                    Node.Pump(() => alarm.ProcessStatus.State == InstanceStateEnum.Running);
                });
            }
        }

        [Fact]
        public void ASecondLaunchHandsItsArgumentsToTheFirstAndExits()
        {
            // Gets an X display as Run does, since this test does not go through Run.
            Display.Ensure();
            using (var node = new Node(TwoProcesses))
            {
                // This object takes the first instance's place, so the launched program finds a
                // first instance and hands its arguments over to it.
                var first = new SingleInstanceMessageCommunication(true);
                try
                {
                    CommunicationMessage received = null;
                    first.MessageReceived += (s, e) => received = e.Message;
                    var exe = typeof(RuntimeManager).Assembly.Location;
                    // Runs the manager's own assembly under mono with the node's INI and -hidden;
                    // it must exit within 30 seconds instead of starting the processes.
                    var second = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" -i\"" + node.IniPath + "\" -hidden") { UseShellExecute = false });
                    Assert.True(second.WaitForExit(30000));
                    Node.Pump(() => received != null);
                    Assert.Equal(CommunicationMessageTypeEnum.CtMultipleInstanceRun, received.MsgType);
                    // StringField carries the arguments separated by NUL characters and padded
                    // with NULs, so trailing NULs are trimmed before splitting. The quotes are
                    // gone by then: -i"/tmp/x/Torleren.ini" arrives as -i/tmp/x/Torleren.ini.
                    Assert.Equal(new[] { "-i" + node.IniPath, "-hidden" }, received.StringField.TrimEnd('\0').Split('\0'));
                }
                finally
                {
                    first.ShutDown();
                }
            }
        }
    }
}
