/*
 * Runs a single-instance Windows Forms application that starts, watches and shuts down a
 * configured set of runtime processes. Main gets ownership from a named mutex plus a window
 * lookup. The owner runs the application; a later launch only forwards its arguments over a
 * single-instance channel, and the owner then reruns StartCRM with them through
 * singleInstanceMessageReceived and crmStartupNextInstance. When the form loads, crmGuiLoad
 * creates both channels and either starts processes or only reinitialises if runtime processes are
 * already running. StartShutdown records one shutdown mode under a lock and stops all processes,
 * and DoShutdown acts on that mode once every process reports Stopped.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

using Torleren.PelnoVik.InterProcessComms;
using System.Collections.Generic;
using Microsoft.VisualBasic.ApplicationServices;

namespace Torleren.PelnoVik.RuntimeManager
{
    #region RuntimeManager class

    /// <summary>
    /// Represents the module of application that is responsible for managing runtime (Torleren.exe)
    /// processes.
    /// </summary>
    public class RuntimeManager : WindowsFormsApplicationBase
    {
        /// <summary>
        /// A fixed name is shared by every launch, so a second launch finds the mutex already
        /// owned.
        /// </summary>
        private const string singleInstanceMutexName   = "RuntimeManager-C53D6A01-CEBC-4317-A902-AEE9E5719E39";

        /// <summary>
        /// loadConfiguration replaces this collection on every initialisation, so callers should
        /// read TorlerenProcesses again rather than keep an older collection.
        /// </summary>
        private TorlerenProcessCollection torlerenProcesses;
        /// <summary>
        /// Created lazily by the TorlerenConfiguration property or by loadConfiguration. DoShutdown
        /// and spawnRsCite32 read the field directly, so a configuration must already be loaded.
        /// </summary>
        private TorlerenConfiguration configuration;
        private ManagerEventLog log;
        private ICommunication communication;
        private string[] commandLineArgs;

        /// <summary>
        /// Guards shutdownMode, which is None while no shutdown is pending.
        /// </summary>
        private object shutdownModeLock = new Object();
        private ShutdownModes shutdownMode;
        /// <summary>
        /// Set by StartShutdown and cleared by StartCRM and DoShutdown.
        /// </summary>
        private bool systemShutdownFlag;

        /// <summary>
        /// Owner side of the single-instance channel, which receives CtMultipleInstanceRun messages
        /// from later launches.
        /// </summary>
        private ICommunication singleInstanceCommunication;


        /// <summary>
        /// Represents the set of shutdown modes that Runtime manager can be put into.
        /// </summary>
        public enum ShutdownModes
        {
            /// <summary>
            /// spawnRsCite32 passes these values as integers after -m, so the numbers matter as
            /// well as the names.
            /// </summary>
            None                             =  0,
            Shutdown                         =  1,
            Restart                          =  2,
            LogOff                           =  3,
            Reboot                           =  4,
            AsYouWish                        =  5,
            NotOriginator                    =  6,
            PowerOff                         =  7,
            SysAbort                         =  8,
            /// <summary>
            /// Evaluates to 257, the Shutdown value 1 with bit 8 set. DoShutdown has no case for
            /// it, so it reaches the default branch and is only logged.
            /// </summary>
            ShutdownProcess                  =  1 + (1 << 8)
        }

        /// <summary>
        /// The public static field containing the single instance of the
        /// RuntimeManager class.
        /// </summary>
        public static readonly RuntimeManager Instance = new RuntimeManager();


        /// <summary>
        /// Private constructor for singleton class.
        /// </summary>
        private RuntimeManager() : base()
        {
            EnableVisualStyles  = true;
            torlerenProcesses     = new TorlerenProcessCollection();
        }

        /// <summary>
        /// Torleren Processes being monitored by the Runtime Manager.
        /// </summary>
        public TorlerenProcessCollection TorlerenProcesses
        {
            get
            {
                return torlerenProcesses;
            }
        }

        /// <summary>
        /// Torleren configuration used by the Runtime Manager.
        /// </summary>
        public TorlerenConfiguration TorlerenConfiguration
        {
            get
            {
                if( configuration == null )
                {
                    // Built from commandLineArgs, so this property should not be read before Main
                    // stores the arguments.
                    configuration       = new TorlerenConfiguration( commandLineArgs );
                }
                return configuration;
            }
        }

        /// <summary>
        /// Gets or sets the Manager Event Log
        /// </summary>
        public ManagerEventLog EventLog
        {
            get
            {
                if(log == null)
                {
                    log                 = new ManagerEventLog();
                }
                return log;
            }

            set
            {
                log                     = value;
            }
        }

        /// <summary>
        /// Communication protocol to Torleren Processes
        /// </summary>
        public ICommunication Communication
        {
            get
            {
                if( communication == null )
                {
                    communication       = new RuntimeManagerMessageCommunication();
                }
                return communication;
            }
            set
            {
                communication           = value;
            }
        }

        /// <summary>
        /// Yields null if MainForm is not a UserInterface. StartCRM and initializeRuntimeManager
        /// call through it, so Main sets MainForm before Run.
        /// </summary>
        public UserInterface CrmGui
        { get { return MainForm as UserInterface; } set { MainForm = value; } }
        
        /// <summary>
        /// Gets whether the system is being shutdown.
        /// </summary>
        public bool SystemShutdownFlag
        {
            get
            {
                return systemShutdownFlag;
            }
        }

        #region Member functions

        /// <summary>
        /// Point of entry to the Runtime Manager.
        /// </summary>
        /// <param name="args">the command-line arguments for the Runtime
        /// Manager.</param>
        [STAThread]
        public static void Main(string[] args)
        {
            // Any failure during startup is swallowed so that the cleanup block below still runs.
            try 
            { 
                bool ownership;
                // Initial ownership is requested, and ownership comes back true only if this call
                // created the mutex. The using block holds it until Run returns, that is, for the
                // whole life of the application.
                using (Mutex singleInstanceMutex   = new Mutex(true, singleInstanceMutexName, out ownership ))
                {
                    // A named mutex does not reach other processes under Mono; the first instance's window does.
                    ownership = ownership && InterOpUtil.FindWindow(null, "PelnoVikRuntimeManagerSingleInstanceHiddenWindow") == IntPtr.Zero;
                    // Only the owner builds the form and runs. Any other launch just hands its
                    // arguments to the owner and falls through to cleanup.
                    if( ownership )
                    {
                        // Stored before Run so that the lazy configuration and loadConfiguration
                        // see these arguments.
                        Instance.commandLineArgs = args;
                        Instance.MainForm = new UserInterface();
                        // Channels are set up and processes started only once the form has loaded.
                        Instance.MainForm.Load += crmGuiLoad;
                        Instance.Run(args);
                    }
                    else
                    {
                        // This launch opens the channel with false, while the owner uses true in
                        // crmGuiLoad.
                        ICommunication communication            = new SingleInstanceMessageCommunication( false );
                        // Arguments are joined with a single NUL, for example ["-a","b"] becomes
                        // "-a\0b". With no arguments the field is "", which the receiver turns
                        // into one empty argument.
                        string stringField                      = String.Join(new string('\0', 1), args);
                        communication.SendMessage( new CommunicationMessage( null, -1, CommunicationMessageTypeEnum.CtMultipleInstanceRun, 0, stringField ) );

                    }
                }
            }
            catch {}

            try 
            {
                // The fields are checked directly instead of through the lazy properties, so
                // cleanup never creates objects just to dispose of them.
                if (Instance.log != null) { Instance.log.Dispose(); }
                if (Instance.communication != null) { Instance.communication.ShutDown(); }
                if (Instance.singleInstanceCommunication != null) { Instance.singleInstanceCommunication.ShutDown(); }
            }
            catch {}
        }
        /// <summary>
        /// Clears the shutdown flag, reloads configuration and rebuilds processes, then initialises
        /// the GUI and decides what to start. InvalidConfigurationException from loading reaches
        /// the caller. If forceRunOnStartup, StartAllProcesses and StartOpcDaProcess are all false,
        /// nothing starts. If only StartOpcDaProcess is true and no button was clicked, only the
        /// OPC server and client start.
        /// </summary>
        public void StartCRM(bool forceRunOnStartup, bool buttonAllClicked, bool startupNextInstance = false)
        {
            systemShutdownFlag = false;
            initializeRuntimeManager();
            // A forwarded launch initialises the GUI with false whatever the configuration says.
            if (startupNextInstance)
                CrmGui.Initialize(false);
            else
                CrmGui.Initialize(forceRunOnStartup || TorlerenConfiguration.StartAllProcesses);
            if (forceRunOnStartup || TorlerenConfiguration.StartAllProcesses || TorlerenConfiguration.StartOpcDaProcess)
            {
                if (buttonAllClicked)
                {
                    torlerenProcesses.StartAll();
                }
                else if (TorlerenConfiguration.StartOpcDaProcess)
                {
                    torlerenProcesses.StartOpcAndClient();
                }
                else
                {
                    torlerenProcesses.StartAll();
                }
            }
        }

        /// <summary>
        /// Only the first request wins. While shutdownMode is not None, later calls are ignored, so
        /// Restart followed by Shutdown keeps Restart until DoShutdown resets it.
        /// </summary>
        public void StartShutdown(ShutdownModes nShutdownMode)
        {
            lock (shutdownModeLock)
            {
                if (shutdownMode == ShutdownModes.None)
                {
                    shutdownMode = nShutdownMode;
                    systemShutdownFlag = true;
                    torlerenProcesses.StopAll();
                }
            }
        }

        /// <summary>
        /// Does nothing while any process is not Stopped, so it must be called again after process
        /// states change before the recorded mode takes effect.
        /// </summary>
        public void DoShutdown()
        {
            if (areAllTorlerenProcessesExited())
            {
                lock (shutdownModeLock)
                {
                    // Cleared before acting, so a Restart through StartCRM also starts with the
                    // flag off.
                    systemShutdownFlag = false;
                    switch (shutdownMode)
                    {
                        case ShutdownModes.Shutdown:
                        case ShutdownModes.AsYouWish:
                            {
                                shutdownMode = ShutdownModes.None;
                                // Stops processes without exiting unless the configuration asks to
                                // exit.
                                if (configuration.ExitAfterShutdown)
                                {
                                    Application.Exit();
                                }
                                break;
                            }
                        case ShutdownModes.Restart:
                            {
                                shutdownMode = ShutdownModes.None;
                                // Runs inside the lock. forceRunOnStartup true makes processes
                                // start whatever the startup settings are: StartOpcAndClient if
                                // StartOpcDaProcess is set, otherwise StartAll.
                                StartCRM(true, false);
                                break;
                            }
                        case ShutdownModes.LogOff:
                        case ShutdownModes.Reboot:
                        case ShutdownModes.PowerOff:
                            {
                                // Launches the external helper with the mode, then resets and
                                // exits.
                                spawnRsCite32(shutdownMode);
                                shutdownMode = ShutdownModes.None;
                                Application.Exit();
                                break;
                            }
                        case ShutdownModes.None:
                            break;
                        // Reached by NotOriginator, SysAbort and ShutdownProcess, which are only
                        // logged.
                        default:
                            EventLog.Information(string.Format("Unknown Shutdown Mode - {0}.", shutdownMode));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Scans every process for a string read through InterOpUtil and takes the text before the
        /// first comma. It returns true if that text is a valid component string: "C:Main,..."
        /// gives "C:Main", a Client type, so true. Any exception gives false, because the loop
        /// breaks as soon as running becomes true.
        /// </summary>
        public static bool IsTorlerenRunning()
        {
            bool running = false;
            try
            {
                Process[] processList = Process.GetProcesses();
                foreach (Process n in processList)
                {
                    string torlerenProccessString = InterOpUtil.GetTorlerenProcessString(n.Id);
                    if (torlerenProccessString != null)
                    {
                        string[] bits = torlerenProccessString.Split(new char[] { ',' });
                        if (running = TorlerenComponent.IsValidComponentString(bits[0]))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return running;
        }


        /// <summary>
        /// Loads the Runtime manager configurations.
        /// </summary>
        /// <param name="args">The command line arguments.</param>
        private void loadConfiguration(string[] args)
        {
            if( configuration == null )
            {
                configuration = new TorlerenConfiguration(args);
            }
            else
            {
                TorlerenConfiguration.ResetConfiguration(args);
            }

            // The check comes before the collection is replaced, so a failed load leaves the
            // previous processes in place.
            if( String.IsNullOrEmpty( configuration.ProjectPath ) )
            {
                string msg = Torleren.PelnoVik.RuntimeManager.Resources.UIResources.strNoProjectSelected;
                throw new InvalidConfigurationException( msg );
            }

            // Reset Communication. Clear any messages.
            Communication.ClearMessageReceived();
            // The old collection is dropped here without its processes being stopped.
            torlerenProcesses     = new TorlerenProcessCollection();

            List<TorlerenProcessDetails> details = configuration.ProcessDetails;
            // Set processors
            int cpuCount        = Environment.ProcessorCount;
            foreach (TorlerenProcessDetails p in details)
            {
                int torlerenAppAffinityMask = CPUAffinityHelper.SetBits(cpuCount);
                int desiredAffinityMask   = CPUAffinityHelper.CPUsToProcessorAffinityMask(p.CPUs);
                int usedAffinityMask      = desiredAffinityMask;
                // Zero means no CPUs were configured, so the mask covering all CPUs is used.
                if ( usedAffinityMask == 0 )
                {
                    usedAffinityMask = torlerenAppAffinityMask;
                }
                // Example with a machine mask of 0x0F: a desired 0x18 warns and becomes 0x08,
                // while a desired 0x30 intersects to 0 and falls back to 0x0F.
                if ( (torlerenAppAffinityMask & usedAffinityMask) != usedAffinityMask )
                {
                    // cpuCount - 1 is the highest CPU index, shown as the upper limit.
                    string msg = string.Format(Torleren.PelnoVik.RuntimeManager.Resources.UIResources.strInvalidCpuConfiguration, p.CPUs, (cpuCount - 1));
                    Instance.EventLog.Warning(msg);
                    usedAffinityMask &= torlerenAppAffinityMask;

                    if (usedAffinityMask == 0)
                    {
                        usedAffinityMask = torlerenAppAffinityMask;
                    }
                }

                // Writes the effective CPUs back into the details, so the configuration matches
                // what the process is given.
                if( usedAffinityMask != desiredAffinityMask )
                {
                    // Update config cpu settings to what the cpu is being set to or has defaulted to.
                    p.CPUs = CPUAffinityHelper.ProcessorAffinityMaskToCPUs(usedAffinityMask);
                }

                torlerenProcesses.Add(new TorlerenProcess(configuration.CommandLineArgs, p.Components.ToArray(), p.CPUs, p.ProcessId, p.Type));
            }

            // Runs once every process has been built from the details.
            configuration.CheckDuplicateServer();
        }

        private void spawnRsCite32(RuntimeManager.ShutdownModes shutdownMode)
        {
            Process process = new Process();
            process.StartInfo.FileName = Path.Combine(configuration.BinPath, "RsCite32.exe");
            // For Reboot the arguments read: -m4 -I"<INIPath>" -H<this process id>.
            process.StartInfo.Arguments = "-m" + (int)shutdownMode + " -I\"" + configuration.INIPath + "\"" + " -H" + System.Diagnostics.Process.GetCurrentProcess().Id;
            process.Start();
        }

        /// <summary>
        /// Order matters: configuration must load, which may throw, before the list view is filled
        /// and before CtRuntimeManagerStart is announced with process id 0.
        /// </summary>
        private void initializeRuntimeManager()
        {
            loadConfiguration(commandLineArgs);

            // Initialize Runtime Manager GUI using loaded configurations.
            CrmGui.InitializeListView();

            Communication.SendMessage(new CommunicationMessage(null, 0, CommunicationMessageTypeEnum.CtRuntimeManagerStart));
        }

        private static void crmStartupNextInstance(object sender, string[] args)
        {
            // Hidden is read from the configuration that is still loaded, before the new arguments
            // replace it.
            if (!Instance.TorlerenConfiguration.Hidden)
            {
                // TopMost is toggled on and off to bring the window to the front without leaving
                // it pinned.
                Instance.MainForm.TopMost = true;
                Instance.MainForm.Show();
                Instance.MainForm.Activate();
                Instance.MainForm.TopMost = false;
            }
            try
            {
                Instance.commandLineArgs = args;
                Instance.StartCRM(false, false, true);
            }
            catch (InvalidConfigurationException e)
            {
                // Unlike crmGuiLoad, a configuration error here is reported while the application
                // keeps running.
                Instance.EventLog.Error(e.Message);
                Instance.EventLog.ShowError(e.Message);
            }
        }

        private static void crmGuiLoad(object sender, EventArgs e)
        {
            // Assigned to the fields directly, replacing any channel the lazy property may have
            // created.
            Instance.communication = new RuntimeManagerMessageCommunication();
            Instance.singleInstanceCommunication = new SingleInstanceMessageCommunication(true);
            Instance.singleInstanceCommunication.MessageReceived += singleInstanceMessageReceived;

                try
                {
                    // If runtime processes already exist, only configuration, list view and start
                    // announcement are done, and nothing is launched.
                    if( !IsTorlerenRunning() )
                    {
                        Instance.StartCRM(false, false);
                    }
                    else
                    {
                        Instance.initializeRuntimeManager();
                    }
                }
                catch( InvalidConfigurationException ex )
                {
                    Instance.EventLog.Error( ex.Message );
                    Instance.EventLog.ShowError( ex.Message );
                    // The application cannot run without a valid configuration, so it exits.
                    Application.Exit();
                }
        }

        /// <summary>
        /// Returns true for an empty collection.
        /// </summary>
        private bool areAllTorlerenProcessesExited()
        {
            bool allExited = true;
            foreach (ITorlerenProcess cProcess in torlerenProcesses)
            {
                allExited = allExited && cProcess.ProcessStatus.State == InstanceStateEnum.Stopped;
            }
            return allExited;
        }

        private static void singleInstanceMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            if (e.Message.MsgType == CommunicationMessageTypeEnum.CtMultipleInstanceRun)
            {
                char[] nullBackSlashSplit = { '\0' };
                // Reverses Main's join: trailing NULs are trimmed and the field is split on NUL,
                // so "-a\0b" gives ["-a","b"].
                crmStartupNextInstance(sender, e.Message.StringField.TrimEnd(nullBackSlashSplit).Split(nullBackSlashSplit));
            }
        }
        #endregion
    }
    #endregion
}
