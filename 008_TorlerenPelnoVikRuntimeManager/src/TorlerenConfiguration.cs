using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using Torleren.PelnoVik.InterProcessComms;
using Torleren.PelnoVik.RuntimeManager.Resources;
using Torleren.PelnoVik.RuntimeConfiguration;
using Torleren.Platform.Logging;

namespace Torleren.PelnoVik.RuntimeManager
{
    /// <summary>
    /// Responsible for obtaining and storing configuration details
    /// of a Torleren project. Also manages any command line arguments.
    /// </summary>
    public class TorlerenConfiguration : ITorlerenConfiguration
    {
#region Private Constants

        /// <summary>
        /// Named global value in Torleren.exe containing the project signature of the running project
        /// </summary>
        private const String TORLEREN_PROJECT_SIGNATURE = "CITECTPROJECTSIGNATURE";

        /// <summary>
        /// Hidden Mode command line option. 
        /// </summary>
        private const String HIDDEN_MODE_OPTION = "hidden";
#endregion

#region Private Fields
        private string[] commandLineArgs;
        private string iniPath = "";   
        private string webSignaturePath = "websignature.xml";
        private string originalWebSignature;

        /// <summary>
        /// True if RuntimeManager should spawn others processes based on configuration.
        /// False if RuntimeManager only spawn the main process.
        /// </summary>
        bool startAllProcesses = true;
        
        /// <summary>
        /// True if RuntimeManager should spawn the OPC DA Server process.
        /// False if RuntimeManager should not spawn the OPC DA Server process.
        /// </summary>
        bool startOpcDaProcess = false;

        /// <summary>
        /// A cache for the supposed list of CPU affinity >> Assigned processes
        /// </summary>
        List<TorlerenProcessDetails> processDetails;

        /// <summary>
        /// Shortcut to handle locking around Torleren api
        /// </summary>
        SystemConfigurationWrapper systemConfig;

        /// <summary>
        /// The Torleren BIN directory on the local machine (as specified in torleren.ini).
        /// </summary>
        private string binPath;

        /// <summary>
        /// The Torleren RUN directory on the local machine (as specified in torleren.ini).
        /// </summary>
        private string projectPath;

        /// <summary>
        /// This flag is true when the Multiple Torleren Administrator Processes
        /// (as specified in the Mplex file)
        /// is set to Yes for this CPU affinity.
        /// </summary>
        private bool multiProcess;

        /// <summary>
        /// Flag indicating whether shutdown is possible (when true) or whether shutdown menu options
        /// are disabled (false).
        /// </summary>
        private bool accessShutdown;
        private bool accessKernel;
        private bool accessCancel;
        private bool accessReload;
        private bool accessDumpKernel;
        private bool exitAfterShutdown;
        private int autoRestartTrigger;
        private int notRespondingRetries;
        private bool opcAutoStartByClient;
        #endregion
        #region Constructor

        /// <summary>
        /// This class constructor accepts the command line arguments so that
        /// the client and runtime manager processes are started with
        /// the same arguments.
        /// </summary>
        /// <param name="cmdLineArgs">Command line arguments.</param>
        public TorlerenConfiguration(string[] cmdLineArgs)
        {
            ResetConfiguration(cmdLineArgs);
        }

        #endregion

        #region Methods

        #region Public Methods


        public string INIPath
        {
            get { return iniPath; }
        }

        public bool AccessShutdown
        {
            get
            {
                return accessShutdown;
            }
        }

        public bool AccessKernel
        {
            get
            {
                return accessKernel; ;
            }
        }

        public bool AccessCancel
        {
            get
            {
                return accessCancel;
            }
        }

        public bool AccessReload
        {
            get
            {
                return accessReload;
            }
        }

        public bool AccessDumpKernel
        {
            get
            {
                return accessDumpKernel;
            }
        }

        /// <summary>
        /// BIN path (as stored in torleren.ini)
        /// </summary>
        public String BinPath
        {
            get
            {
                return binPath;
            }
        }

        /// <summary>
        /// Loaded project path (as stored in torleren.ini)
        /// </summary>
        public String ProjectPath
        {
            get
            {
                return projectPath;
            }
        }

        /// <summary>
        /// True if Runtime Manager exits after shutdown
        /// </summary>
        public bool ExitAfterShutdown
        {
            get
            {
                return exitAfterShutdown;
            }
        }

        /// <summary>
        /// True if project is compiled
        /// </summary>
        public bool Compiled
        {
            get
            {
                return !String.IsNullOrEmpty(ProjectPath);
            }
        }

        /// <summary>
        /// Name of the project (based on ini file).
        /// </summary>
        public String ProjectName
        {
            get
            {
                return TorlerenParameterWrapper.GetEnvStr("CTEDIT", TorlerenIniConstants.LASTDATABASE, "");
            }
        }

        /// <summary>
        /// True if the Torleren project is configured for multi-process, false otherwise
        /// </summary>
        public bool MultiProcess
        {
            get
            {
                return multiProcess;
            }
        }

        /// <summary>
        /// True if RuntimeManager should spawn others processes based on configuration.
        /// False if RuntimeManager only spawn the main process.
        /// </summary>
        public bool StartAllProcesses
        {
            get
            {
                return startAllProcesses;
            }
        }

        /// <summary>
        /// True if RuntimeManager should spawn the OPC DA Server process.
        /// False if RuntimeManager should not spawn the OPC DA Server process.
        /// </summary>
        public bool StartOpcDaProcess
        {
            get
            {
                return startOpcDaProcess;
            }
        }

        /// <summary>
        /// Returns TimeSpan.MinValue if auto restart is turned off
        /// </summary>
        public TimeSpan AutoRestartTrigger
        {
            get
            {
                if (autoRestartTrigger < 0) 
                {
                    return TimeSpan.MinValue;
                }

                return TimeSpan.FromSeconds(autoRestartTrigger);
            }
        }

        public bool Hidden
        {
            get;
            private set;
        }

        public int NotRespondingRetries
        {
            get
            {
                return notRespondingRetries;
            }
        }

        /// <summary>
        /// Property to access the command line args as an array of strings. 
        /// </summary>
        public string[] CommandLineArgs
        {
            get { return commandLineArgs; }
        }

        /// <summary>
        /// Gets the cached process list.
        /// </summary>
        /// <value>The process details.</value>
        public List<TorlerenProcessDetails> ProcessDetails
        {
            get {
                if (processDetails == null)
                {
                    processDetails = loadProcessInfo();
                }
                return processDetails;
            }
        }
        
        /// <summary>
        /// Gets the project timestamp.
        /// </summary>
        /// <value>The project timestamp.</value>
        public string ProjectTimestamp
        {
            // Read from the file on every access, not cached.
            get { return loadProjectSignatureFromFile(); }
        }

        /// <summary>
        /// True if the processes may be terminated automatically when Windows shuts down.
        /// </summary>
        public bool AllowWinShutdown
        {
            get { return TorlerenParameterWrapper.GetEnvBoolean(TorlerenIniConstants.KERNEL_PARAM_SECTION, "WinShutdown", false); }
        }

        /// <summary>
        /// True if OPC Client auto starts OPC DA Server.
        /// </summary>
        public bool OpcAutoStartByClient
        {
            get { return opcAutoStartByClient; }
        }

        /// <summary>
        /// Flag if there is OPC DA Server in the configuration
        /// </summary>
        public bool IsOpcDaServerConfigured
        {
            get
            {
                bool isConfigured = false;
                foreach (TorlerenProcessDetails item in ProcessDetails)
                {
                    if (item.Type == TorlerenProcessType.OpcDaServer)
                    {
                        isConfigured = true;
                        break;
                    }
                }
                return isConfigured;
            }
        }

        /// <summary>
        /// Returns true if the configuration has changed since the
        /// last loading of process list.
        /// </summary>
        /// <returns>True if configuration of project has changed, false otherwise</returns>
        public virtual bool HasConfigurationChanged()
        {
            List<TorlerenProcessDetails> list = ProcessDetails;
            List<TorlerenProcessDetails> listAll = loadProcessInfoFromConfiguration();
            return !isSubsetOfAllProcessList(list, listAll);
        }

        /// <summary>
        /// True if the project has changed
        /// </summary>
        /// <returns>True if a new project has been started, false otherwise</returns>
        public bool HasProjectChanged()
        {
            return ProjectPath != TorlerenParameterWrapper.GetEnvStr("CTEDIT", TorlerenIniConstants.RUN, "");
        }

        /// <summary>
        /// Resets the configuration.
        /// </summary>
        /// <param name="cmdLineArgs">The command line args.</param>
        public void ResetConfiguration(string[] cmdLineArgs)
        {
            bool hasOptO = false;

            // the project is hard coded and never changed nor restarted
            // when using OPC DA Server
            
            startAllProcesses = true;
            // Set to its final value only after the settings file is loaded, because it depends on
            // the AutoStartByClient setting.
            startOpcDaProcess = false;    // can be changed if hasOptO

            // Dispose the previous wrapper before it is replaced, so a reset does not hold two.
            if (systemConfig != null)
            {
                systemConfig.Dispose();
                systemConfig = null;
            }

            // Work on a copy so blanking consumed options does not alter the caller's array; null
            // becomes an empty array.
            commandLineArgs = (null != cmdLineArgs) ? (string[])cmdLineArgs.Clone() : new string[0];
            for (int i = 0; i < commandLineArgs.Length; i++)
            {
                string parameter = commandLineArgs[i].Trim();
                // Matches -hidden or /hidden in any case. The option is blanked so it is not
                // passed on to the processes started with these arguments.
                if (parameter.Length > 1 && IsOptionPrefix(parameter[0]) && String.Compare(HIDDEN_MODE_OPTION, parameter.Substring(1), StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    commandLineArgs[i] = String.Empty;
                    Hidden = true;
                    continue;
                }
                // An -i option needs at least three characters after the prefix. For -i"c:\a.ini"
                // the quote split gives "", "c:\a.ini", "" and takes index 1; unquoted -ic:\a.ini
                // has no quote and takes index 0. The argument is not blanked, so it is still
                // passed on.
                if (parameter.Length > 3 && IsOptionPrefix(parameter[0]))
                {
                    if (parameter[1] == 'i' || parameter[1] == 'I')
                    {
                        String[] split = parameter.Substring(2).Split(new Char[] { '"' });
                        iniPath = split.Length > 1 ? split[1] : split[0];
                    }
                }
                // -N starts only the main process and is removed from the forwarded arguments.
                if (parameter.Length > 1 && IsOptionPrefix(parameter[0]))
                {
                    if (parameter[1] == 'N' || parameter[1] == 'n')
                    {
                        commandLineArgs[i] = String.Empty;
                        startAllProcesses = false;
                        continue;
                    }
                }
                // -O is kept in the forwarded arguments; whether the OPC DA server starts is
                // decided after the settings file is read.
                if (parameter.Length > 1 && IsOptionPrefix(parameter[0]))
                {
                    if (parameter[1] == 'O' || parameter[1] == 'o')
                    {
                        hasOptO = true;
                        startAllProcesses = false;  // can be modified if hasOptO
                        continue;
                    }
                }
                // Any other argument is forwarded after its quoting is repaired.
                commandLineArgs[i] = fixupParameter(parameter);
            }

            // ensure INI file is good
            if (iniPath.Length > 0)
            {
                // A path from the command line must be set before validation so that the
                // validation checks that file.
                DiskAid.SetTorlerenIniFilePath(iniPath);
            }
            DiskAid.ValidateTorlerenIniFile();
            
            // 260 characters, the classic Windows MAX_PATH, bounds the path that is returned.
            StringBuilder sb = new StringBuilder(260);
            DiskAid.GetTorlerenIniFilePath(sb, sb.Capacity);
            // Replaced by the resolved path, so INIPath reports the file actually used even when
            // no -i was given.
            iniPath = sb.ToString();

            systemConfig = new SystemConfigurationWrapper(sb.ToString(), "");
            if (systemConfig.Initialise())
            {
                // Drop the cached process list so it is rebuilt for the newly loaded
                // configuration.
                processDetails = null;
                binPath = TorlerenParameterWrapper.GetEnvStr("CTEDIT", TorlerenIniConstants.BIN, Application.StartupPath);
                projectPath = TorlerenParameterWrapper.GetEnvStr("CTEDIT", TorlerenIniConstants.RUN, "");
                // The signature file is looked up in the project RUN directory; with an empty RUN
                // path it resolves relative to the current directory.
                webSignaturePath = System.IO.Path.Combine(projectPath, "websignature.xml");
                multiProcess = systemConfig.IsMultiProcess();
                accessShutdown = TorlerenParameterWrapper.GetEnvBoolean("Debug", "Shutdown", true);
                accessKernel = TorlerenParameterWrapper.GetEnvBoolean("Debug", "Menu", false);
                accessCancel = TorlerenParameterWrapper.GetEnvBoolean("Page", "StartUpCancel", true);
                accessReload = TorlerenParameterWrapper.GetEnvBoolean("RuntimeManager", "AllowReload", true);
                accessDumpKernel = TorlerenParameterWrapper.GetEnvBoolean("RuntimeManager", "AllowDumpKernel", true);
                exitAfterShutdown = TorlerenParameterWrapper.GetEnvBoolean("RuntimeManager", "ExitAfterShutdown", true);
                autoRestartTrigger = TorlerenParameterWrapper.GetEnvLong("RuntimeManager", "AutoRestartTrigger", 3600);
                notRespondingRetries = TorlerenParameterWrapper.GetEnvLong("RuntimeManager", "NotRespondingRetries", 3);
                // Values below 2, including zero and negatives, are raised to 2.
                notRespondingRetries = notRespondingRetries < 2 ? 2 : notRespondingRetries;  // safety minimum of 2 retries
                opcAutoStartByClient = TorlerenParameterWrapper.GetEnvBoolean("OpcDaServer", "AutoStartByClient", false);
                // Must follow the webSignaturePath assignment, since the file fallback reads from
                // that path.
                originalWebSignature = loadProjectSignature();
                resetLoggingConfiguration();
            }

            // Runs even when initialisation failed; IsOpcDaServerConfigured then reads from the
            // existing systemConfig.
            if (hasOptO)
            {
                // start OPC DA server if env INI setting indicates it
                // can only be finally decided after INI file is loaded
                // so that options can be merged
                startOpcDaProcess = OpcAutoStartByClient;
                string log = "OPC DA Server started by the OPC Client. Start by OPC Client connection allowed.";
                if (!IsOpcDaServerConfigured)
                {
                    log = "OPC DA Server is not configured. Start by the OPC client ignored";
                }
                else if (!StartOpcDaProcess)
                {
                    log = "OPC DA Server is configured. Start by the OPC client prevented by AutoStartByClient INI setting";
                }
                RuntimeManager.Instance.EventLog.Information(log);
            }
        }

        // if the path to ini is defined on the commandline and contains a space
        // there is high chance that it is the result of a shortcut generated path quotes
        // missing starting from the start of the value.
        // also the same problem occurs with the system = parameter as most user rdp
        // into a runtime server and start up torleren.exe passing the system name
        // in the same way
        // eg c:\progra~1\Projects\DEMO\torleren.ini
        // would be expected c:\progra~1\Projects\DEMO\torleren.ini"
        // Also fixes missing -i"c:\ in shortcut generated pathname
        private string fixupParameter(string s)
        {
            string t = s;
            if (s.Length > 4)
            {
                // Only options whose prefix is '-' or '/' are repaired.
                if (s[0] == '-' || s[0] == '/')  // all parameters must start with -
                {

                    // if has space and not begins with quote (-x") and does not end with a quote
                    if ((s.IndexOf(' ') > 0) && (s[2] != '"' && s[s.Length - 1] != '"'))
                    {
                        t = String.Format("{0}{1}\"{2}\"", s[0], s[1], (s.Substring(2)));
                    }
                }
            }
            return t;
        }

        /// <summary>
        /// Loads the process details from the currently running process 
        /// and fallback to configuration when no processes running.
        /// </summary>
        /// <returns></returns>
        private List<TorlerenProcessDetails> loadProcessInfo()
        {
            // The running list is used as the result when it has a process the configuration
            // lacks, so it reflects what is actually executing.
            List<TorlerenProcessDetails> list = loadProcessInfoFromRunningProcess();
            List<TorlerenProcessDetails> listAll = loadProcessInfoFromConfiguration();

            if (!isSubsetOfAllProcessList(list, listAll))
            {
                return list;
            }
            // take running process values affinity and processId
            return mergeProcessSettings(list, listAll);
        }

        /// <summary>
        /// Check if the current Torleren node is a duplicate server
        /// </summary>
        public void CheckDuplicateServer()
        {
            // Throws instead of returning a flag, so startup stops on a duplicate server.
            if (systemConfig.IsMyDuplicateServer())
            {
                throw new InvalidConfigurationException(UIResources.strDuplicateServer);
            }
        }

        /// <summary>
        /// Reads the process list from UPM Configuration. CPU affinity is loaded in from the Mplex
        /// parameter, components are loaded in from various parts of the configuration.
        /// </summary>
        /// <returns>List of Torleren Processes from configuration</returns>
        private List<TorlerenProcessDetails> loadProcessInfoFromConfiguration()
        {
            List<TorlerenProcessDetails> processes = new List<TorlerenProcessDetails>();

            // find out what component should run on this machine.
            List<TorlerenComponentWrapper> myComponents = systemConfig.GetMyComponentList();
            
            // this machine has a configuration
            if (myComponents != null && myComponents.Count > 0)
            {
                // now need to determine how many process will run on this node
                TorlerenProcessDetails process = null;

                // Components are grouped into processes in the order the configuration returns
                // them.
                foreach (TorlerenComponentWrapper component in myComponents)
                {
                    string affinity = component.GetCPUAffinity();
                    string name = null;
                    
                    
                    TorlerenComponentEnum eType = TorlerenComponentEnum.None;

                    TorlerenProcessType type = TorlerenProcessType.None;
                    
                    if (component.GetType() == typeof(TorlerenClientWrapper))
                    {
                        TorlerenClientWrapper client = component as TorlerenClientWrapper;
                        name = client.GetName();
                        eType = TorlerenComponentEnum.Client;
                        type = TorlerenProcessType.Torleren32;
                    } 
                    else if (component.GetType() == typeof(TorlerenServerWrapper))
                    {
                        TorlerenServerWrapper server = component as TorlerenServerWrapper;
                        
                        // OPC DA server names carry no cluster prefix; other servers are named
                        // Cluster.Name, e.g. "Cluster1.IOServer1".
                        if (server.GetType() == ServerTypeWrapper.OpcDaServer)
                        {
                            name = server.GetName();
                        }
                        else
                        {
                            name = string.Format("{0}.{1}", server.GetCluster(), server.GetName());
                        }
                        
                        switch (server.GetType())
                        {
                            case ServerTypeWrapper.Alarm:
                                eType = TorlerenComponentEnum.Alarm;
                                type = TorlerenProcessType.Torleren32;
                                break;
                            case ServerTypeWrapper.Database:
                                eType = TorlerenComponentEnum.IoServer;
                                type = TorlerenProcessType.Torleren32;
                                break;
                            case ServerTypeWrapper.Report:
                                eType = TorlerenComponentEnum.Report;
                                type = TorlerenProcessType.Torleren32;
                                break;
                            case ServerTypeWrapper.Trend:
                                eType = TorlerenComponentEnum.Trend;
                                type = TorlerenProcessType.Torleren32;
                                break;
                            case ServerTypeWrapper.OpcDaServer:
                                eType = TorlerenComponentEnum.OpcDaServer;
                                type = TorlerenProcessType.OpcDaServer;
                                break;
                            default:
                                break;
                        }
                    }

                    // Each OPC DA server always gets its own process entry.
                    if (type == TorlerenProcessType.OpcDaServer)
                    {
                        TorlerenProcessDetails p = new TorlerenProcessDetails(affinity, 0, type);
                        p.AddComponent(new TorlerenComponent(name, eType));
                        processes.Add(p);
                    }
                    else if (type == TorlerenProcessType.Torleren32)
                    {
                        
                        // In multi-process mode every component gets a process of its own.
                        // Otherwise all Torleren32 components share the first process, which keeps
                        // the first component's affinity.
                        if (multiProcess || null == process)
                        {
                            process = new TorlerenProcessDetails(affinity, 0, type);
                            processes.Add(process);
                        }
                        // Components whose type stays None (an unmatched server type or unknown
                        // wrapper) are not added.
                        process.AddComponent(new TorlerenComponent(name, eType));
                    }
                }
            }
            
            // no node defined for this computer, no Torleren32 processes;
            return processes;
        }

        /// <summary>
        /// Reads the process list from UPM Runtime. Process ID and CPU affinity information are
        /// obtained, then the list of components being executed by that process.
        /// </summary>
        /// <returns>List of processes from the UPM Runtime</returns>
        private List<TorlerenProcessDetails> loadProcessInfoFromRunningProcess()
        {
            List<TorlerenProcessDetails> list = new List<TorlerenProcessDetails>();
            try
            {
                // Every process on the machine is queried; the helper returns null for processes
                // that are not Torleren processes.
                Process[] processes = Process.GetProcesses();
                foreach (Process process in processes)
                {
                    string val = InterOpUtil.GetTorlerenProcessString(process.Id);

                    if (val != null)
                    {
                        string[] temp = val.Split(new Char[] { ',' });

                        // Split always yields at least one element, so temp[0] is always available
                        // to classify the process.
                        if (temp.Length > 0)
                        {
                            string cpuAffinity = CPUAffinityHelper.ProcessorAffinityMaskToCPUs(process.ProcessorAffinity.ToInt32());
                            TorlerenProcessType processType = TorlerenComponent.GetComponentType(temp[0])
                                == TorlerenComponentEnum.OpcDaServer ?
                                TorlerenProcessType.OpcDaServer : TorlerenProcessType.Torleren32;

                            // Find a compatible process (matching profile)
                            TorlerenProcessDetails torlerenProcess = findTorlerenProcess(process.Id, list);

                            if (torlerenProcess == null)
                            {
                                torlerenProcess = new TorlerenProcessDetails(cpuAffinity, process.Id, processType);
                                list.Add(torlerenProcess);
                            }

                            foreach (string componentName in temp)
                            {
                                torlerenProcess.Components.Add(new TorlerenComponent(componentName));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return list;
        }

        /// <summary>
        /// All elements of list are found in listAll
        /// </summary>
        /// <param name="list">list to be tested</param>
        /// <param name="list">list of reference</param>
        /// <returns>Returns true if all given list elements can be found in the second list</returns>
        private bool isSubsetOfAllProcessList(List<TorlerenProcessDetails> list, List<TorlerenProcessDetails> listAll)
        {
            // A null list counts as a subset, so it is never treated as a configuration change.
            bool test = true;
            if (null != list)
            {
                // test each element
                foreach (TorlerenProcessDetails p in list)
                {
                    if (null == findTorlerenProcess(p, listAll))
                    {
                        test = false;
                        break;
                    }
                }
            }
            return test;
        }

        /// <summary>
        /// copies CPU and ProcessId from running process list if not default value
        /// </summary>
        /// <param name="list">running process list</param>
        /// <param name="listAll">Contains list of all torleren process to be merged</param>
        /// <returns>Returns all process list with merged ProcessId and CPU settings.</returns>
        private List<TorlerenProcessDetails> mergeProcessSettings(List<TorlerenProcessDetails> list, List<TorlerenProcessDetails> listAll)
        {
            if (null != list)
            {
                TorlerenProcessDetails oneAll;
                // test each element
                foreach (TorlerenProcessDetails one in list)
                {
                    oneAll = findTorlerenProcess(one, listAll);
                    if (null != oneAll)
                    {
                        // Only the runtime identity (CPUs and PID) is copied; the component lists
                        // come from the configuration.
                        oneAll.CPUs = one.CPUs;
                        oneAll.ProcessId = one.ProcessId;
                    }
                }
            }
            return listAll;
        }

        private TorlerenProcessDetails findTorlerenProcess(TorlerenProcessDetails process, List<TorlerenProcessDetails> list)
        {
            TorlerenProcessDetails foundProcess = null;

            if (list != null)
            {
                // Find a compatible process (matching profile)
                foreach (TorlerenProcessDetails p in list)
                {
                    if (process.IsMatchProcess(p))
                    {
                        foundProcess = p;
                        break;
                    }
                }
            }

            return foundProcess;
        }

        private TorlerenProcessDetails findTorlerenProcess(int processId, List<TorlerenProcessDetails> list)
        {
            TorlerenProcessDetails foundProcess = null;

            if (list != null)
            {
                // Find a compatible process (matching profile)
                foreach (TorlerenProcessDetails p in list)
                {
                    if (p.ProcessId == processId)
                    {
                        foundProcess = p;
                        break;
                    }
                }
            }

            return foundProcess;
        }

        /// <summary>
        /// Obtains a signature for this project. If the project is already running then that from the
        /// project is used, otherwise it is determined from ini information and the signature is loaded
        /// from the web signature file. This is then used for conflict detection to make sure this instance,
        /// about to be attempted to be started does not conflict with that of an existing, running
        /// Runtime Manager project (this detects the case where a project with the same name is loaded,
        /// but the INI file paths are different.)
        /// </summary>
        /// <returns>Signature of project</returns> 
        private string loadProjectSignature()
        {
            string sig = loadProjectSignatureFromRunningTorleren();
            if (null == sig)
            {
                sig = loadProjectSignatureFromFile();
            }
            return sig;
        }

        /// <summary>
        /// The project signature of a UPM Project
        /// </summary>
        /// <returns>Signature string of runnning project, null if no running project</returns>
        private string loadProjectSignatureFromRunningTorleren()
        {
            // Returns null when no project publishes the signature, which triggers the file
            // fallback.
            return InterOpUtil.GetGlobalObjectString(TORLEREN_PROJECT_SIGNATURE);
        }

        /// <summary>
        /// Loads the signature of the Project using the URISignature file in the INI path.
        /// If the URISignature file does not exist, the value null will be returned.
        /// </summary>
        /// <returns> Signature string of current project components (websignature.xml) , null there is no websignature.xml</returns>
        private string loadProjectSignatureFromFile()
        {
            string sig = null;

            // check if signature file exists before attempting to open
            if (System.IO.File.Exists(webSignaturePath))
            {
                using (System.IO.StreamReader sr = System.IO.File.OpenText(webSignaturePath))
                {
                    string[] sep = new string[] { "<systemfile>", "</systemfile>" };
                    string s = sr.ReadLine();

                    // The first line holding a complete <systemfile>...</systemfile> pair supplies
                    // the signature; later lines are ignored.
                    while (s != null)
                    {
                        string[] split = s.Split(sep, StringSplitOptions.None);
                        if (split.Length >= 3)
                        {
                            sig = split[1];
                            break;
                        }
                        else
                        {
                            s = sr.ReadLine();
                        }
                    }
                }
            }
            return sig;
        }

        /// <summary>
        /// Resets the UPM logger to remove any problems in attempting to open torleren.log.
        /// This will reset the log to use the default naming scheme (torleren.log).
        /// </summary>
        private void resetLoggingConfiguration()
        {
            int size = TorlerenParameterWrapper.GetEnvLong(
                TorlerenIniConstants.SECTION_DEBUG,
                TorlerenIniConstants.DEBUG_MAX_FILE_SIZE,
                -1);
            
            // -1 is the "not set" sentinel for each numeric key here, and an absent key keeps the
            // logger default.
            if (size != -1)
            {
                LoggerSettings.Default.MaxFileSize = size;
            }

            size = TorlerenParameterWrapper.GetEnvLong(
                TorlerenIniConstants.SECTION_DEBUG,
                TorlerenIniConstants.DEBUG_ARCHIVE_FILE,
                -1);
            // Archive setting is applied only when it is exactly 0 or 1.
            if (size == 1 || size == 0)
            {
                LoggerSettings.Default.ArchiveFiles = size;
            }

            size = TorlerenParameterWrapper.GetEnvLong(
                TorlerenIniConstants.SECTION_DEBUG,
                TorlerenIniConstants.DEBUG_FLUSH_PERIOD,
                -1);
            // Zero or negative flush periods are ignored.
            if (size > 0)
            {
                LoggerSettings.Default.FlushPeriod = size;
            }

			LogOptions o = new LogOptions();

            size = TorlerenParameterWrapper.GetEnvLong(
                TorlerenIniConstants.SECTION_DEBUG,
                TorlerenIniConstants.DEBUG_ENABLE_LOGGING,
                -1);
            if (size != -1)
            {
                // Any positive value enables logging.
                o.Enabled = size > 0;
            }

            size = TorlerenParameterWrapper.GetEnvLong(
                TorlerenIniConstants.SECTION_DEBUG,
                "Priority",
                -1);
            if (size != -1)
            {
                o.Priority = size;
            }

            size = TorlerenParameterWrapper.GetEnvLong(
                TorlerenIniConstants.SECTION_DEBUG,
                TorlerenIniConstants.DEBUG_SEVERITY_FILTER_MODE,
                -1);
            if (size != -1)
            {
                // A positive mode means Include; 0 or a negative value other than -1 means
                // Exclude.
                o.SeverityFilterMode = size > 0 ? FilterMode.Include : FilterMode.Exclude;
            }

            String val = TorlerenParameterWrapper.GetEnvStr(
                TorlerenIniConstants.SECTION_DEBUG,
                TorlerenIniConstants.DEBUG_SEVERITY_FILTER,
                "");
            if (!String.IsNullOrEmpty(val))
            {
                string[] split = val.Split(",".ToCharArray());
                int intval = 0;

                foreach(String filter in split)
                {
                    String text = filter.Trim();
                    try
                    {
                        // Named severities are OR-ed into one mask, e.g. "Error, Warning". Case is
                        // ignored, and unknown names are skipped with a warning.
                        intval = intval | (int)Enum.Parse(typeof(TraceEventType), text, true);
                    }
                    catch (ArgumentException)
                    {
                        RuntimeManager.Instance.EventLog.NonModalWarning(String.Format("Severity \"{0}\" not defined", text));
                    }
                    catch (Exception ex)
                    {
                        RuntimeManager.Instance.EventLog.NonModalWarning(ex.Message);
                    }
                }
                o.SeverityFilter = intval;
            }

            size = TorlerenParameterWrapper.GetEnvLong(
                TorlerenIniConstants.SECTION_DEBUG,
                TorlerenIniConstants.DEBUG_CATEGORY_FILTER_MODE,
                -1);
            if (size != -1)
            {
                o.CategoryFilterMode = size > 0 ? FilterMode.Include : FilterMode.Exclude;
            }

            val = TorlerenParameterWrapper.GetEnvStr(
                TorlerenIniConstants.SECTION_DEBUG,
                TorlerenIniConstants.DEBUG_CATEGORY_FILTER,
                "");
            if (!String.IsNullOrEmpty(val))
            {
                string[] split = val.Split(",".ToCharArray());
                List<string> newSplit = new List<string>();
                foreach (String filter in split)
                {
                    String text = filter.Trim();
                    // Entries are trimmed but kept even when empty.
                    newSplit.Add(text);
                }
                o.CategoryFilters = newSplit;
            }

            // Always starts logging; options without a setting keep the LogOptions defaults.
            RuntimeManager.Instance.EventLog.StartLogging(o);
        }

        /// <summary>
        /// Both '-' and '/' introduce an option.
        /// </summary>
        private static bool IsOptionPrefix(char ch)
        {
            return ch == '-' || ch == '/';
        }
#endregion
#endregion
    }
}
