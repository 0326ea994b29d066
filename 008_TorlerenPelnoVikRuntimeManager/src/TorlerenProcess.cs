using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.ComponentModel;
using System.Threading;
using System.IO;

using Torleren.PelnoVik.InterProcessComms;
using Torleren.PelnoVik.RuntimeConfiguration;
using Torleren.PelnoVik.RuntimeManager.Resources;
using Torleren.Platform.Logging;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Methods and properties of a TorlerenProcess.
    /// </summary>
    public interface ITorlerenProcess
    {
        /// <summary>
        /// The status of the process.
        /// </summary>
        ProcessStatus ProcessStatus { get; }

        /// <summary>
        /// The CPUs string allowed for this process.
        /// </summary>
        string CPUs { get; }
        
        /// <summary>
        /// True if the process is created and is running.
        /// </summary>
        bool ProcessRunning { get; }

        /// <summary>
        /// Gets the process ID of the instance.
        /// </summary>
        int ProcessID { get; }

        /// <summary>
        /// Gets the process ID of the instance as a string. If process refers to a null process,
        /// the string will be empty.
        /// </summary>
        string ProcessIDString { get; }

        /// <summary>
        /// Gets the saved process ID of the instance.
        /// </summary>
        int SavedProcessID { get; }

        /// <summary>
        /// The Identity of the isntance. 
        /// </summary>
        Object Identity { get; }

        /// <summary>
        /// String containing all the Components within the Instance
        /// </summary>
        string ComponentString { get; }

        /// <summary>
        /// Name of the current project that this instance is currently using
        /// </summary>
        string ProjectName { get; }

        /// <summary>
        /// Compile Time of the current project this instance is using.
        /// </summary>
        DateTime CompileTime { get; }

        /// <summary>
        /// Last time this process was started.
        /// </summary>
        DateTime StartTime { get; }

        /// <summary>
        /// If this process was originally started by the Runtime Manager, this property returns false.
        /// If this process was automatically attached to by the Runtime Manager, this property returns true.
        /// </summary>
        bool AttachedProcess { get; }

        /// <summary>
        /// Gets the flag that tells Process Manager that this instance should be automatically started.
        /// </summary>
        bool ShouldAutoRestart { get; }

        /// <summary>
        /// Gets the type of the process.
        /// </summary>
        TorlerenProcessType ProcessType { get; }

        /// <summary>
        /// Indicates the restart is unexpected. 
        /// </summary>
        bool RestartFlag { get; set; }

        /// <summary>
        /// String containing the type of the process e.g. Torleren32.
        /// </summary>
        string TypeString
        {
            get;
        }

        /// <summary>
        /// Gets the TorlerenComponent[] containing all the Components within the ITorlerenProcess.
        /// </summary>
        TorlerenComponent[] Components
        { get; }

        /// <summary>
        /// Start the Torleren process.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the Torleren process (Graceful Shutdown).
        /// </summary>
        void Stop();

        /// <summary>
        /// Quick Restarts the Torleren Process.
        /// </summary>
        void Restart();

        /// <summary>
        /// Shows the Kernel using the Crsd.Show command.
        /// </summary>
        void ShowKernel();

        /// <summary>
        /// Dumps the Kernel for the specified Torleren process.
        /// </summary>
        void DumpKernel();

        /// <summary>
        /// Reload RDB command on cicode on the server.
        /// </summary>
        void ReloadRDB();
        /// <summary>
        /// Returns true if this process match with the given componets.
        /// </summary>
        /// <param name="torlerenComponents">Componets to match</param>
        /// <returns>True if this process match with the given componets. Otherwise false.</returns>
        bool Contains(TorlerenComponent[] torlerenComponents);

        /// <summary>
        /// Catches any messages sent from PelnoVik.
        /// </summary>
        event MessageReceivedEventHandler InstanceMessageReceived;
    }

    /// <summary>
    /// Provides a representation for a TorlerenProcess.
    /// </summary>
    public class TorlerenProcess : ITorlerenProcess
    {
        ProcessStatus status;
        String[] commandLineArgs;
        CrashMonitor crashMonitor;
        EventHandler processExited;
        readonly TorlerenComponent[] components;
        readonly string cpus;
        readonly string binPath;
        Process procInfo;
        TorlerenProcessType processType;
        bool attached;
        bool restartFlag;
        Thread exitThread;
        readonly String SCADA_EXE = "Torleren32.exe";
        readonly String OPCDA_SERVER_EXE = "SE.SCADA.OPC.DaServer.Host.exe";


        readonly char textSeperator = ',';    //Seperator used in ToString() method
        string projectName = string.Empty;
        DateTime compileTime = DateTime.MinValue;
        DateTime startTime = DateTime.MinValue;

        /// <summary>
        /// Initializes a instance of TorlerenProcess class using specified command arguments, TorlerenComponents, CPUs, ad process id.
        /// </summary>
        /// <param name="commandArgs">Arguments to launch torleren.exe with.</param>
        /// <param name="components">TorlerenComponents to initialise process with.</param>
        /// <param name="cpus">String specifying enabled cpus.</param>
        /// <param name="winProcId">Windows process id of process to attach to.</param>
        /// <param name="processType">Torleren32 or OPC DA Server.</param>
        public TorlerenProcess(String[] commandArgs, TorlerenComponent[] components, string cpus, int winProcId, TorlerenProcessType processType) : this(commandArgs, components, cpus, processType)
        {
            attachToProcess(winProcId);
        }

        /// <summary>
        /// Initializes a instance of TorlerenProcess class using specified command arguments, TorlerenComponents, CPUs, ad process id.
        /// </summary>
        /// <param name="commandArgs">Arguments to launch torleren.exe with.</param>
        /// <param name="components">TorlerenComponents to initialise process with.</param>
        /// <param name="cpus">String specifying enabled cpus.</param>
        /// <param name="processType">Torleren32 or OPC DA Server.</param>
        public TorlerenProcess(String[] commandArgs, TorlerenComponent[] components, string cpus, TorlerenProcessType processType)
            : this()
        {
            this.commandLineArgs = commandArgs;
            this.components = components;
            this.cpus = cpus;
            this.processType = processType;
            // Every instance subscribes to the shared Communication object and is never
            // unsubscribed, so the communication object keeps each instance alive. Messages are
            // filtered by Identity.
            RuntimeManager.Instance.Communication.MessageReceived += new MessageReceivedEventHandler(communicationMessageReceived);
        }

        /// <summary>
        /// Initializes a null instance of the TorlerenProcess class.
        /// </summary>
        TorlerenProcess()
        {
            // Empty defaults keep ToString, ComponentString and TypeString working even when the
            // process holds no components.
            this.commandLineArgs = new String[0];
            this.components = new TorlerenComponent[0];
            this.cpus = String.Empty;
            // An unstarted Process object stands in until Start or attachToProcess replaces it, so
            // procInfo is never null on this path.
            this.procInfo = new Process();
            this.status = new ProcessStatus(this);
            this.crashMonitor = new CrashMonitor(this);
            this.processExited = new EventHandler(procInfoExited);
            this.binPath = RuntimeManager.Instance.TorlerenConfiguration.BinPath;
        }

        /// <summary>
        /// Returns the human readable string containing the TorlerenComponents of this instance.
        /// </summary>
        /// <returns>Human readable string</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            foreach (TorlerenComponent component in components)
            {
                if (builder.Length > 0)
                {
                    builder.Append(textSeperator);
                }
                builder.Append(component.Name);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Returns true if this process match with the given componets.
        /// </summary>
        /// <param name="torlerenComponents">Componets to match</param>
        /// <returns>True if this process match with the given componets. Otherwise false.</returns>
        public bool Contains(TorlerenComponent[] torlerenComponents)
        {
            return TorlerenComponent.IsSameComponents(components, torlerenComponents);
        }

        public event MessageReceivedEventHandler InstanceMessageReceived;

        #region ITorlerenProcess Members

        public ProcessStatus ProcessStatus
        {
            get { return status; }
        }

        /// <summary>
        /// The CPUs string allowed for this process.
        /// </summary>
        public string CPUs
        {
            get { return cpus; }
        }

        public bool ProcessRunning
        {
            get 
            {
                try
                {
                    // Id and HasExited throw InvalidOperationException when no process is
                    // associated with procInfo, for example before the first Start; that case is
                    // treated as not running. After a failed attach procInfo is an unstarted
                    // Process and attached is false, so it is also treated as not running.
                    return attached && procInfo.Id != 0 && !procInfo.HasExited; 
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the process ID of the instance.
        /// </summary>
        public int ProcessID
        {
            get
            {
                try
                {
                    // Returns 0 when not attached, so ProcessIDString is empty for an exited
                    // process even though SavedProcessID still keeps the last ID.
                    return attached ? procInfo.Id : 0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Gets the process ID of the instance as a string. If process refers to a null process,
        /// the string will be empty.
        /// </summary>
        public string ProcessIDString
        {
            get 
            {
                int tempId = this.ProcessID;
                if (tempId == 0)
                {
                    return String.Empty;
                }
                return tempId.ToString();
            }
        }

        /// <summary>
        /// Gets the saved process ID of the instance.
        /// </summary>
        public int SavedProcessID
        {
            get
            {
                try
                {
                    // Unlike ProcessID this ignores attached, so FindMatchProcess can still match
                    // a process after it has exited.
                    return procInfo.Id;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The identity of a TorlerenProcess is the object which represents this instance. This
        /// is used in communicating with PelnoVik via MFC.
        /// </summary>
        public Object Identity { get { return this; } }

        /// <summary>
        /// String containing all the Componenets within the Instance
        /// </summary>
        public string ComponentString
        {
            get 
            {
                //Pulls out all the components from an instance and seperates with commas
                StringBuilder builder = new StringBuilder(128);

                foreach (TorlerenComponent component in components)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(',');
                    }
                    builder.Append(component.ToString());
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Name of the current project that this instance is currently using
        /// </summary>
        public string ProjectName { get { return projectName; } }

        /// <summary>
        /// Compile Time of the current project this instance is using.
        /// </summary>
        public DateTime CompileTime { get { return compileTime; } }

        /// <summary>
        /// Last time this process was started.
        /// </summary>
        public DateTime StartTime { get { return startTime; } }

        /// <summary>
        /// If this process was originally started by the Runtime Manager, this property returns false.
        /// If this process was automatically attached to by the Runtime Manager, this property returns true.
        /// </summary>
        public bool AttachedProcess { get { return attached; } }

        /// <summary>
        /// Gets the flag that tells Process Manager that this instance should be automatically started.
        /// </summary>
        public bool ShouldAutoRestart
        {
            get
            {
                return autoRestart();
            }
        }

        public TorlerenProcessType ProcessType
        {
            get { return processType; }
        }

        /// <summary>
        /// Indicates the restart is unexpected. 
        /// </summary>
        public bool RestartFlag
        {
            get { return restartFlag; }
            set { restartFlag = value; }
        }

        /// <summary>
        /// String containing the localised type of the instance e.g. "General Display"
        /// </summary>
        public string TypeString
        {
            get
            {
                string typeStr = string.Empty;
                // No components gives an empty string, one gives its localised type, and more than
                // one gives the "mixed" text.
                if (components.Length == 1)
                {
                    typeStr = TorlerenComponents.EnumToLocalisedString(components[0].Type);
                }
                else if (components.Length > 1)
                {
                    typeStr = UIResources.strMixed;
                }

                return typeStr;
            }
        }

        /// <summary>
        /// Gets the array of TorlerenComponent objects from this instance. 
        /// </summary>
        public TorlerenComponent[] Components
        { get { return this.components; } }

        /// <summary>
        /// Starts the process (Torleren32.exe or the OPC DA Server).
        /// </summary>
        public void Start()
        {
            if (this.ProcessRunning)
            {
                RuntimeManager.Instance.EventLog.Information("Start command ignored as process is already started.");
            }
            else
            {
                if (components == null || components.Length <= 0)
                {
                    RuntimeManager.Instance.EventLog.Information("Start command ignored as process has no component specified.");
                }
                else
                {
                    // Determine process type
                    if (ProcessType == TorlerenProcessType.OpcDaServer)
                        startOpcDaServer();
                    else
                        startSCADA();

                    // StartTime throws if Start did not launch a new process. Exited is hooked
                    // only after a successful start so that an exit is never reported for a
                    // process that was not started.
                    startTime = procInfo.StartTime;

                    // Now hook up the exit handler
                    procInfo.Exited += processExited;
                    this.crashMonitor.Start();
                }
            }
        }

        /// <summary>
        /// Stops the Torleren process (Graceful Shutdown).
        /// </summary>
        public void Stop()
        {
            // Stop is ignored while the exit thread is still running, when no process is running,
            // or when a stop is already in progress. If the process is gone but the state was
            // never set to Stopped, the state is corrected here.
            if ((exitThread != null && exitThread.IsAlive) || !ProcessRunning || status.State == InstanceStateEnum.Stopping || status.State == InstanceStateEnum.Stopped)
            {
                if (!ProcessRunning && status.State != InstanceStateEnum.Stopped)
                {
                    status.State = InstanceStateEnum.Stopped;
                }

                RuntimeManager.Instance.EventLog.Information("Stop command ignored as process is already stopped.");
            }
            else
            {
                // A hanging process cannot answer the shutdown message, so it is killed instead.
                if (ProcessRunning && status.State == InstanceStateEnum.Hanging)
                {
                    procInfo.Kill();
                }
                else
                {

                    // A process still starting is told to skip writing its permanent database,
                    // because that data may not yet be complete.
                    StopTypeEnum mode = status.State == InstanceStateEnum.Starting ? StopTypeEnum.NoPermanentDB : StopTypeEnum.Normal;

                    try
                    {
                        CommunicationMessage message = new CommunicationMessage(this.Identity, this.ProcessID, CommunicationMessageTypeEnum.Shutdown, (int)mode, String.Empty);
                        RuntimeManager.Instance.Communication.SendMessage(message);
                    }
                    catch (Exception)
                    {
                        this.status.Message = String.Format(UIResources.strShutDownErr, this.ToString());
                        RuntimeManager.Instance.EventLog.Warning(this.status.Message);
                        RuntimeManager.Instance.EventLog.NonModalWarning(this.status.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Restarts the instance.
        /// </summary>
        public void Restart()
        {
            // The flag is set before Stop so that the exit path can tell this stop apart from a
            // user stop.
            this.restartFlag = true;
            this.Stop();
        }

        /// <summary>
        /// Shows the kernel window.
        /// </summary>
        public void ShowKernel()
        {
            try
            {
                CommunicationMessage message = new CommunicationMessage(this.Identity, this.ProcessID, CommunicationMessageTypeEnum.Icon, 1, String.Empty);
                InterOpUtil.AllowSetForegroundWindow(this.ProcessID);   // Allow this process to respond with show() for the Crsd.Show cmd
                RuntimeManager.Instance.Communication.SendMessage(message);
            }
            catch (Exception)
            {
                this.status.Message = String.Format(UIResources.strShowKernelErr, this.ToString());
                RuntimeManager.Instance.EventLog.Warning(this.status.Message);
                RuntimeManager.Instance.EventLog.NonModalWarning(this.status.Message);
            }
        }

        /// <summary>
        /// Dumps the Kernel.
        /// </summary>
        public void DumpKernel()
        {
            if (this.ProcessRunning && this.status.State == InstanceStateEnum.Running)
            {
                CommunicationMessage message = new CommunicationMessage(this.Identity, this.ProcessID,
                    CommunicationMessageTypeEnum.DumpKernel, 1, String.Empty);
                RuntimeManager.Instance.Communication.SendMessage(message);
            }
        }

        public void ReloadRDB()
        {
            if (this.ProcessRunning && this.status.State == InstanceStateEnum.Running)
            {
                CommunicationMessage message = new CommunicationMessage(this.Identity, this.ProcessID,
                    CommunicationMessageTypeEnum.ReloadRDB, 1, String.Empty);
                RuntimeManager.Instance.Communication.SendMessage(message);
            }
        }
        #endregion

        public void startSCADA()
        {
            string torleren32Path = this.getPelnoVikPath();

            //Pull out project name from configuration
            try
            {
                projectName = RuntimeManager.Instance.TorlerenConfiguration.ProjectName;
            }
            catch (Exception e)
            {
                RuntimeManager.Instance.EventLog.Error(e.Message);
            }

            //This will set the compiled time of the instance if it was compiled
            try
            {
                // ProjectTimestamp is read as a Windows FILETIME count. A missing or unparsable
                // value leaves CompileTime at MinValue, meaning not compiled.
                long timestamp = long.Parse(RuntimeManager.Instance.TorlerenConfiguration.ProjectTimestamp);
                compileTime = DateTime.FromFileTime(timestamp);
            }
            catch (Exception)
            {
                compileTime = DateTime.MinValue;
            }

            this.procInfo.StartInfo.FileName = torleren32Path;
            this.procInfo.StartInfo.Arguments = string.Join(" ", this.commandLineArgs);
            // The engine receives its components and CPUs on the command line, e.g. " /R[a,b]
            // /C:0,2", in addition to any affinity set here.
            this.procInfo.StartInfo.Arguments += string.Format(" /R[{0}]", this.ComponentString);
            this.procInfo.StartInfo.Arguments += string.Format(" /C:{0}", this.cpus);
            this.procInfo.StartInfo.UseShellExecute = false;
            this.procInfo.EnableRaisingEvents = true;

            // Ok, the tricky thing here us that we have to switch the 'parent affinity' to the correct
            // enabled cpus, start the process and then reset ourselves. This will guarantee that the
            // desired cpu affinity is assigned to the newly started process.
            IntPtr origProcessAffinity;
            int validProcessAffinity;
            // The child inherits this process's affinity at creation, so the mask is applied to
            // the current process, the child is started, then the original mask is restored.
            // Locking the Process object serialises only callers that lock the same object;
            // Process.GetCurrentProcess returns a new object on each call, so this lock does not
            // keep two starts from overlapping.
            lock (Process.GetCurrentProcess())
            {
                // Build the affinity
                origProcessAffinity = Process.GetCurrentProcess().ProcessorAffinity;
                // Each number found in the string sets one bit, e.g. "0,2" gives 1 | 4 = 5.
                validProcessAffinity = CPUAffinityHelper.CPUsToProcessorAffinityMask(this.cpus);

                try
                {
                    // A zero mask (empty or digit-free cpus string) is rejected by Windows with a
                    // Win32Exception; it is logged and the child is then started with the
                    // unchanged affinity.
                    Process.GetCurrentProcess().ProcessorAffinity = (IntPtr)validProcessAffinity;
                }
                catch (Win32Exception)
                {
                    string message = string.Format(UIResources.strProcessorAffinityError, this.cpus, ToString());

                    RuntimeManager.Instance.EventLog.Warning(message);
                    RuntimeManager.Instance.EventLog.NonModalWarning(message);
                }

                // Start new process
                this.attached = this.procInfo.Start();

                // Restore the original affinity
                Process.GetCurrentProcess().ProcessorAffinity = origProcessAffinity;
            }
        }

        public void startOpcDaServer()
        {
            // Unlike startSCADA, a failure to read the project name is not caught here and reaches
            // the caller. No affinity switch is done for this server either.
            projectName = RuntimeManager.Instance.TorlerenConfiguration.ProjectName;
            try
            {
                long timestamp = long.Parse(RuntimeManager.Instance.TorlerenConfiguration.ProjectTimestamp);
                compileTime = DateTime.FromFileTime(timestamp);
            }
            catch (Exception)
            {
                compileTime = DateTime.MinValue;
            }

            this.procInfo.StartInfo.FileName = getOpcDaServerPath();
            this.procInfo.StartInfo.Arguments = string.Join(" ", this.commandLineArgs);
            this.procInfo.StartInfo.Arguments += string.Format(" /R[{0}]", this.ComponentString);
            this.procInfo.StartInfo.Arguments += string.Format(" /C:{0}", this.cpus);
            this.procInfo.StartInfo.UseShellExecute = false;
            this.procInfo.EnableRaisingEvents = true;
            this.attached = this.procInfo.Start();
        }

        #region Process Events
        private void communicationMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            //Filter the message
            if (this.Identity.Equals(e.Message.ID))
            {
                //Message : Process end response
                if (e.Message.MsgType == CommunicationMessageTypeEnum.ProcessEnd)
                {
                    // A ProcessEnd message naming a different process ID, or arriving while
                    // nothing is attached, re-attaches to the process the engine reports. This is
                    // how an instance started elsewhere is adopted.
                    if (!this.ProcessRunning || this.ProcessID != e.Message.ProcessID)
                    {
                        this.attachToProcess(e.Message.ProcessID);
                    }
                }

                //Message : Restart
                if (e.Message.MsgType == CommunicationMessageTypeEnum.RestartTorlerenProcess)
                {
                    this.Restart();
                }

                if (e.Message.MsgType == CommunicationMessageTypeEnum.Shutdown)
                {
                    // backdoor command,, stops the entire runtime manager instance
                    RuntimeManager.ShutdownModes mode = (RuntimeManager.ShutdownModes)e.Message.IntField;
                    // SysAbort falls through and is forwarded to InstanceMessageReceived like any
                    // other message; the other modes are handled here and not forwarded.
                    if (mode != RuntimeManager.ShutdownModes.SysAbort)
                    {
                        if (mode == RuntimeManager.ShutdownModes.ShutdownProcess)
                        {
                            // shutdown this process
                            this.Stop();
                            return;
                        }

                        // shutdown overall runtime manager
                        RuntimeManager.Instance.StartShutdown(mode);
                        return;
                    }
                }


                if (InstanceMessageReceived != null)
                {
                    InstanceMessageReceived(this, e);
                }

            }
        }

        /// <summary>
        /// The Exited event can be raised on a pool thread, and the handler may be attached more
        /// than once (by Start and by attachToProcess), so it unhooks itself and hands the state
        /// change to a separate thread.
        /// </summary>
        private void procInfoExited(object sender, EventArgs e)
        {
            // We need to stop process the messages immediately.
            // The Stopped state will be set by the thread that
            // the TorlerenProcess creates.
            attached = false;

            procInfo.Exited -= processExited;

            // sometimes this is called by different threads at once
            if (exitThread == null || !exitThread.IsAlive)
            {
                try
                {
                    exitThread = new Thread(setProcessStopped);
                    exitThread.Start();
                }
                catch (Exception ex)
                {
                    RuntimeManager.Instance.EventLog.Error("Unable to start thread: " + ex);
                }
            }
        }

        /// <summary>
        /// Sets the TorlerenProcess status to a stopped if any errors or process crashing are not detected. 
        /// If they are detected then the state is set to Exception.
        /// </summary>
        private void setProcessStopped()
        {
            // The monitor is stopped first so that it cannot set a new state after Stopped has
            // been written. An Exception state set by the monitor is kept so that autoRestart can
            // see it.
            crashMonitor.Stop();
            if (ProcessStatus.State != InstanceStateEnum.Exception)
            {
                this.ProcessStatus.State = InstanceStateEnum.Stopped;
            }
        }
        #endregion

        #region Utility Methods

        bool autoRestart()
        {
            bool shouldRestart = false; //be cautious
            // An automatic restart happens only after an abnormal or exception exit, when no
            // cancel-all is in progress, after the restart trigger has elapsed, and when the
            // configuration and project are unchanged and still compiled.
            if (this.ProcessStatus.AbnormalExit || this.ProcessStatus.ExceptionExit)
            {
                if (!RuntimeManager.Instance.CrmGui.CancellingAll)
                {
                    if (restartAfterTime())
                    {
                        shouldRestart = !RuntimeManager.Instance.TorlerenConfiguration.HasConfigurationChanged() && //don't unnecessarily trigger Authenticate Configuration
                            !RuntimeManager.Instance.TorlerenConfiguration.HasProjectChanged() && //don't restart nodes after a project change...
                            RuntimeManager.Instance.TorlerenConfiguration.Compiled;    //don't restart nodes after an uncompile
                    }
                }
            }
            return shouldRestart;
        }

        bool restartAfterTime()
        {
            // TimeSpan.MinValue turns auto-restart off. Otherwise the process must have run longer
            // than the trigger, e.g. a 60 second trigger blocks restart of a process that crashed
            // after 30 seconds.
            return RuntimeManager.Instance.TorlerenConfiguration.AutoRestartTrigger != TimeSpan.MinValue && DateTime.Now - this.StartTime > RuntimeManager.Instance.TorlerenConfiguration.AutoRestartTrigger;
        }

        /// <summary>
        /// Locate PelnoVik and get its folder.
        /// </summary>
        private string getPelnoVikPath()
        {
            string torleren32Full = System.IO.Path.Combine(binPath, SCADA_EXE);
            if (!File.Exists(torleren32Full))
            {
                throw new FileNotFoundException("PelnoVik executable not found", torleren32Full);
            }
            return torleren32Full;
        }

        /// <summary>
        /// Locate OPCDA Server and get its folder.
        /// </summary>
        private string getOpcDaServerPath()
        {
            string path = System.IO.Path.Combine(binPath, OPCDA_SERVER_EXE);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("OPC DA Server executable not found", path);
            }
            return path;
        }

        /// <summary>
        /// Attaches to a running (windows) process given the process id
        /// </summary>
        /// <param name="pid"></param>
        private void attachToProcess(int pid)
        {
            // A pid of 0 leaves the current state unchanged. A pid that no longer exists sets
            // procInfo to an unstarted Process, so the instance reads as not attached.
            if (pid != 0)
            {
                try
                {
                    //Get Process from OS
                    this.procInfo = Process.GetProcessById(pid);
                    this.procInfo.EnableRaisingEvents = true;
                    this.procInfo.Exited += processExited;

                    //Set process flags
                    this.attached = true;
                    // An attached process did not report its project, so the project name and
                    // compile time are cleared rather than kept from an earlier run.
                    projectName = String.Empty;
                    compileTime = DateTime.MinValue;
                    startTime = procInfo.StartTime;
                }
                catch (Exception)
                {
                    //Invalid process, setup the values correctly
                    this.procInfo = new Process();
                    this.attached = false;
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// This class is a container for TorlerenProcess objects.
    /// </summary>
    public class TorlerenProcessCollection : IList<ITorlerenProcess>
    {
        List<ITorlerenProcess> torlerenProcesses;
        Thread startAllInstances;
        Thread startOnlyOpcAndClientInstances;

        #region Constructors

        /// <summary>
        ///  Initialises an empty instance of the TorlerenProcessCollection class.
        /// </summary>
        public TorlerenProcessCollection()
        {
            torlerenProcesses = new List<ITorlerenProcess>();
            startAllInstances = new Thread(new ThreadStart(this.StartAllInstances));
            startOnlyOpcAndClientInstances = new Thread(new ThreadStart(this.StartOpcAndClientInstances));
        }

        #endregion

        #region Methods
        /// <summary>
        /// Starts the all instances.
        /// </summary>
        public void StartAll()
        {
            //start up no more than once at a time
            if (!startAllInstances.IsAlive && !startOnlyOpcAndClientInstances.IsAlive)
                startAllInstances.Start();
        }
        /// <summary>
        /// Starts the only opc and client torleren process
        /// </summary>
        public void StartOpcAndClient()
        {
            //start up no more than once at a time
            if (!startAllInstances.IsAlive && !startOnlyOpcAndClientInstances.IsAlive)

                startOnlyOpcAndClientInstances.Start();
        }
        /// <summary>
        /// Stops all instances.
        /// </summary>
        public void StopAll()
        {
            // Aborting stops a start-up pass partway through, so processes later in the list are
            // never started, and then every process is asked to stop.
            if (startAllInstances.IsAlive)
                startAllInstances.Abort();
            if (startOnlyOpcAndClientInstances.IsAlive)
                startOnlyOpcAndClientInstances.Abort();
            foreach (ITorlerenProcess process in torlerenProcesses)
            {
                process.Stop();
            }
        }

        /// <summary>
        /// Finds and returns the ITorlerenProcess instance within the collection which has the specified ITorlerenProcess.ID.
        /// </summary>
        /// <param name="processId">Int representing the ID of the process to search for.</param>
        /// <returns>ICitectprocess containing the Int, or NULL if the process cannot be found.</returns>
        public ITorlerenProcess FindMatchProcess(int processId)
        {
            ITorlerenProcess process = null;
            string compstring;

            // A non-null string means the process reported its components and is matched by
            // component set; otherwise the match falls back to the last known process ID.
            compstring = InterOpUtil.GetTorlerenProcessString(processId);
            if (compstring != null)
            {
                string[] compStrings = compstring.Split(new char[] { ',' });
                if (TorlerenComponent.IsValidComponentStrings(compStrings))
                {
                    TorlerenComponent[] comps = new TorlerenComponent[compStrings.Length];
                    int i = 0;

                    foreach (string component in compStrings)
                        comps[i++] = new TorlerenComponent(component);

                    //Iterate through all the components and search for the instance with all the components within the tag
                    foreach (ITorlerenProcess instance in torlerenProcesses)
                    {
                        if (instance.Contains(comps))
                        {
                            process = instance;
                            break;
                        }
                    }
                }
            }
            else
            {
                foreach (ITorlerenProcess instance in torlerenProcesses)
                {
                    if (instance.SavedProcessID == processId)
                    {
                        process = instance;
                        break;
                    }
                }
            }
            return process;
        }

        /// <summary>
        /// Starts up all of the Torleren processes. It is only intended to be run when the thread starts up.
        /// </summary>
        void StartAllInstances()
        {
            StartInstances(false);
        }

        /// <summary>
        /// Starts up the OPC and Client Torleren processes. It is only intended to be run when the thread starts up.
        /// </summary>
        void StartOpcAndClientInstances()
        {
            StartInstances(true);
        }

        /// <summary>
        /// Starts up all of the Torleren processes. It is only intended to be run when the thread starts up.
        /// </summary>
        void StartInstances(bool startOnlyOpcAndClient)
        {
            bool startProcess;

            foreach (ITorlerenProcess process in torlerenProcesses)
            {
                try
                {
                    // In OPC-and-client mode the OPC server always starts, and an engine process
                    // starts only if one of its components is a Client.
                    if (startOnlyOpcAndClient && process.ProcessType != TorlerenProcessType.OpcDaServer)
                    {
                        // Check if this is a client component or not
                        startProcess = false;
                        foreach (TorlerenComponent comp in process.Components)
                        {
                            if (process.ProcessType == TorlerenProcessType.Torleren32 && comp.Type == TorlerenComponentEnum.Client)
                            {
                                startProcess = true;
                                break;
                            }
                        }

                        if (!startProcess) continue;    // Skip the rest of the loop
                    }

                    // Attached processes are left alone because this manager did not start them.
                    if (!process.AttachedProcess)
                    {
                        if (!process.ProcessRunning)
                        {
                            // The pause before each launch spaces out process start-ups.
                            Thread.Sleep(1000);
                            process.Start();
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // Ignore process allready started
                }
                catch (FileNotFoundException)
                {
                    string message = String.Format(UIResources.strTorlerenNotFound, RuntimeManager.Instance.TorlerenConfiguration.BinPath);
                    RuntimeManager.Instance.EventLog.Error(message);
                    RuntimeManager.Instance.EventLog.ShowError(message);
                }
                catch (NotInitialisedException)
                {
                    RuntimeManager.Instance.EventLog.Error(UIResources.strNoProjectSelected);
                    RuntimeManager.Instance.EventLog.ShowError(UIResources.strNoProjectSelected);
                }
                catch (Exception e)
                {
                    // Show message dialog, as these are usually indicative errors
                    RuntimeManager.Instance.EventLog.Error(e.Message);
                    RuntimeManager.Instance.EventLog.ShowError(e.Message);
                }
            }
        }
        #endregion

        #region IList<ITorlerenProcess> Members

        /// <summary>
        /// Indicates the index of the instance specified.
        /// </summary>
        /// <param name="instance">Instance to find.</param>
        /// <returns>Index of instance if found, otherwise -1.</returns>
        public int IndexOf(ITorlerenProcess instance)
        {
            return torlerenProcesses.IndexOf(instance);
        }

        public void Insert(int index, ITorlerenProcess item)
        {
            torlerenProcesses.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            torlerenProcesses.RemoveAt(index);
        }

        public ITorlerenProcess this[int index]
        {
            get
            {
                return torlerenProcesses[index];
            }
            set
            {
                torlerenProcesses[index] = value;
            }
        }
        #endregion

        #region ICollection<ITorlerenProcess> Members

        /// <summary>
        /// Adds the instance specified to the collection.
        /// </summary>
        /// <param name="instance">Instance to add.</param>
        public void Add(ITorlerenProcess instance)
        {
            torlerenProcesses.Add(instance);
        }

        /// <summary>
        /// Clears the collection.
        /// </summary>
        public void Clear()
        {
            torlerenProcesses.Clear();
        }

        /// <summary>
        /// Checks to see if the instance specified belongs to the collection.
        /// </summary>
        /// <param name="instance">The instance to check.</param>
        /// <returns>True if instance is found, otherwise False.</returns>
        public bool Contains(ITorlerenProcess instance)
        {
            return torlerenProcesses.Contains(instance);
        }

        /// <summary>
        /// Copies object to a new array.
        /// </summary>
        /// <param name="array">Destination array.</param>
        /// <param name="arrayIndex">Starting offset within the destination array to start copy.</param>
        public void CopyTo(ITorlerenProcess[] array, int arrayIndex)
        {
            torlerenProcesses.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// The total amount of ITorlerenProcesses within this collection.
        /// </summary>
        public int Count
        {
            get { return torlerenProcesses.Count; }
        }

        /// <summary>
        /// Indicates if the collection can be modified (Not) or not (Yes).
        /// </summary>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes the instance specified from the collection.
        /// </summary>
        /// <param name="instance">Instance to remove.</param>
        /// <returns>True if instance removed, otherwise False.</returns>
        public bool Remove(ITorlerenProcess instance)
        {
            return torlerenProcesses.Remove(instance);
        }
        #endregion

        #region IEnumerable<ITorlerenProcess> Members

        public IEnumerator<ITorlerenProcess> GetEnumerator()
        {
            foreach (ITorlerenProcess instance in torlerenProcesses)
            {
                yield return instance;
            }
        }
        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            foreach (ITorlerenProcess instance in torlerenProcesses)
            {
                yield return instance;
            }
        }

        #endregion
    }

    /// <summary>
    /// Class to provide helper methods to do wth process' Cpu Affinity manipulation.
    /// </summary>
    public class CPUAffinityHelper
    {
        /// <summary>
        /// Converts the Process Affinity bitmask to the CPU affinity string used by PelnoVik
        /// </summary>
        /// <param name="affinity">Process Affinity bitmask</param>
        /// <returns>CPU affinity string</returns>
        public static string ProcessorAffinityMaskToCPUs(int affinity)
        {
            // Only the low 32 bits are examined, matching the int mask width; e.g. 5 gives "0,2"
            // and 0 gives an empty string.
            int numCPUs = 32;   // Reasonable guess for number of theoretical supported CPUs under Windows
            string cpusStr = string.Empty;
            int bitAndRes;
            for (ushort k = 0; k < numCPUs; k++)
            {
                bitAndRes = affinity & (1 << k);
                if (bitAndRes != 0)
                {
                    if (cpusStr.Length > 0)
                        cpusStr += ",";
                    cpusStr += k.ToString();
                }
            }

            return cpusStr;
        }

        /// <summary>
        /// Converts the CPU affinity string used by PelnoVik to a process affinity bitmask
        /// </summary>
        /// <param name="cpus">Comma/space delimiter CPU list</param>
        /// <returns>Process affinity bitmask corresponding to the CPU list</returns>
        public static int CPUsToProcessorAffinityMask(string cpus)
        {
            List<int> cpuList = new List<int>();
            // Any run of digits counts as a CPU, so "0, 2" and "0 2" both parse as CPUs 0 and 2;
            // other characters are ignored. A duplicate just sets the same bit again.
            Match strCPUs = Regex.Match(cpus, @"\d+");
            while (strCPUs.Success)
            {
                int cpu = int.Parse(strCPUs.Value);
                cpuList.Add(cpu);
                strCPUs = strCPUs.NextMatch();
            }

            // Compose the affinity mask
            int affinity = 0;
            if (cpuList.Count > 0)
            {
                foreach (int val in cpuList)
                {
                    // In C# the shift count is taken modulo 32, so CPU 32 sets bit 0 and CPU 31
                    // sets the sign bit, giving a negative mask. A number too large for int makes
                    // int.Parse throw OverflowException.
                    affinity |= (1 << val);
                }
            }

            return affinity;
        }

        /// <summary>
        /// Sets the bits
        /// </summary>
        /// <param name="count">Bit position</param>
        /// <returns>Flag</returns>
        public static int SetBits(int count)
        {
            int val = 0;
            // Returns a mask with the lowest count bits set, e.g. 3 gives 7; a count of zero or
            // less gives 0.
            for (int i = 0; i < count; ++i)
            {
                val |= (1 << i);
            }

            return val;
        }
    }
}
