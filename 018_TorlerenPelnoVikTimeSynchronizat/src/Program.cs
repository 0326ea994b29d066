/*
 * Starts the configuration tool. An optional first argument beginning with -i or /i names a
 * settings file; it is validated first and recorded in _validIniSpecified. A mutex named after the
 * program's path then keeps one running copy. A later start instead restores the first copy's
 * top-level window and brings it to the front. The first copy checks the platform, administrator
 * rights, registry and file settings, and whether the service is installed, then runs FormConfig
 * with the loaded settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Torleren.PelnoVik.TimeSynchronization.Configuration
{
    public static class ConfigProgram
    {
        /// <summary>
        /// Looks strings up by name for the current UI culture in the embedded Strings resources.
        /// </summary>
        static ResourceManager _resourceManager = new ResourceManager("Torleren.PelnoVik.TimeSynchronization.Configuration.Properties.Strings", Assembly.GetExecutingAssembly());
        static bool _validIniSpecified;
        
        internal static bool ValidIniSpecified
        {
            get { return _validIniSpecified; }
        }

        /// <summary>
        /// Turns literal backslash-n pairs stored in the resources into real line breaks; an
        /// unknown name yields an empty string, so callers never get null.
        /// </summary>
        public static string GetLocalizedString(string name)
        {
            string txt = _resourceManager.GetString(name);

            if (txt != null)
            {
                txt = txt.Replace("\\n", Environment.NewLine);
            }
            else
            {
                txt = string.Empty;
            }

            return txt;
        }

        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Only the first argument is examined, and the path follows the switch with no
                // space: "-iC:\cfg.ini" gives "C:\cfg.ini", and a bare "-i" gives an empty path.
                if (args[0].StartsWith("-i", StringComparison.CurrentCultureIgnoreCase) || args[0].StartsWith("/i", StringComparison.CurrentCultureIgnoreCase))
                {
                    string iniPath = args[0].Substring(2);
                    DiskAid.SetTorlerenIniFilePath(iniPath);

                    // A result of 0 counts as an invalid file; the error is shown and the program
                    // exits without starting.
                    if (DiskAid.ValidateTorlerenIniFile() == 0)
                    {
                        UserInterface.ShowMessage(GetLocalizedString("Error"), 
                            string.Format(System.Globalization.CultureInfo.CurrentCulture, GetLocalizedString("InvalidINIFile"), iniPath), MessageBoxIcon.Error);
                        return;
                    }

                    // Set only after validation succeeds, so ValidIniSpecified never reports an
                    // unchecked path.
                    _validIniSpecified = true;
                }
            }

            StartSingleInstance();
        }

        private static void StartSingleInstance()
        {
            bool createdNew;
            
            // Backslash separates namespaces in kernel object names, so it is replaced:
            // "C:\App\cfg.exe" becomes "C:_App_cfg.exe". On Windows, copies in different folders
            // therefore use different mutexes.
            string mutexName = Process.GetCurrentProcess().MainModule.FileName.Replace(@"\", "_");

            using (var mutex = new Mutex(true, mutexName, out createdNew))
            {
                // A named mutex does not cross processes under Mono, so there a running copy of
                // the program is the first instance.
                createdNew = createdNew && (Environment.OSVersion.Platform == PlatformID.Win32NT || GetProcessesOfProgram().Length == 1);
                // The mutex is created already owned; the using block disposes it after the
                // application returns, which frees the name for a later start.
                if (createdNew)
                {
                    StartApplication();
                    GC.KeepAlive(mutex);
                }
                else
                {
                    var currentProcess = Process.GetCurrentProcess();

                    // Activates the window of the first other copy found and then stops, even if
                    // several copies run.
                    foreach (Process process in GetProcessesOfProgram())
                    {
                        if (process.Id != currentProcess.Id)
                        {
                            var placement = new WindowPlacement();
                            // GetWindowPlacement requires the structure's size in Length before
                            // the call.
                            placement.Length = Marshal.SizeOf(placement);
                            
                            IntPtr handle = GetTopWindowInProcess(process);
                            NativeMethods.GetWindowPlacement(handle, ref placement);
                            
                            // Any state other than normal, such as minimized or maximized, is set
                            // to restored before the window is brought forward.
                            if (placement.ShowCmd != WindowPlacement.WindowPlacementState.Normal)
                            {
                                placement.ShowCmd = WindowPlacement.WindowPlacementState.ShowRestored;
                                NativeMethods.SetWindowPlacement(handle, ref placement);
                            }

                            NativeMethods.SetForegroundWindow(handle);

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in order, and each failure shows a message and returns before the main form:
        /// platform, administrator rights, settings file, then service installation.
        /// </summary>
        private static void StartApplication()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var system = Environment.OSVersion;

            // Only Windows NT and Unix platforms go on; any other platform gets the
            // incompatible-OS message.
            if (!system.Platform.Equals(PlatformID.Win32NT) && !system.Platform.Equals(PlatformID.Unix))
            {
                UserInterface.ShowMessage(GetLocalizedString("IncompatibleOS"), GetLocalizedString("IncompatibleOSMessage"), MessageBoxIcon.Error);
                return;
            }

            AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                UserInterface.ShowMessage(GetLocalizedString("AdminRights"), GetLocalizedString("AdminRightsMessage"), MessageBoxIcon.Error);
                return;
            }
            
            // Registry settings load first because they hold the path of the settings file read
            // next.
            ServiceSettings settings = new ServiceSettings();
            settings.LoadRegistrySettings();

            if (settings.ConfigFilePath.Length > 0)
            {
                try
                {
                    settings.LoadFileSettings(settings.ConfigFilePath);
                }
                catch (LoadSettingsException ex)
                {
                    // Answering Yes keeps going with default file settings; No ends the program.
                    string message = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}\n\n{1}", ex.Message, GetLocalizedString("RevertToDefault"));

                    if (UserInterface.AskQuestion(
                        GetLocalizedString("ErrorLoadingConfig"), 
                        message, 
                        MessageBoxButtons.YesNo, 
                        MessageBoxDefaultButton.Button1) == DialogResult.No)
                    {
                        return;
                    }
                }
            }

            var serviceProxy = new ServiceProxy();

            if (!serviceProxy.ServiceIsInstalled)
            {
                UserInterface.ShowMessage(GetLocalizedString("ApplicationTitle"), GetLocalizedString("TimeSynchronizationServiceIsNotInstalled"), MessageBoxIcon.Error);
                return;
            }

            // Blocks in the message loop until the main form closes.
            Application.Run(new FormConfig(settings));
        }

        /// <summary>
        /// The running copies of the program, by its process name. Under Mono another program's
        /// process is named after the runtime, so there a copy is a process that runs the program's
        /// file, from whichever folder: the file is the first or (after the runtime) the second word
        /// of its command line, so a shell that starts it is not counted.
        /// </summary>
        private static Process[] GetProcessesOfProgram()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                return Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            string program = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            // The list includes the current process, so a count of 1 means no other copy is
            // running.
            return Process.GetProcesses().Where(p =>
            {
                try
                {
                    return File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0').Take(2).Any(a => Path.GetFileName(a) == program);
                }
                catch (IOException)
                {
                    return false;   // the process has ended
                }
            }).ToArray();
        }

        /// <summary>
        /// Walks the top-level windows in z-order from the top and returns the first unparented
        /// window owned by the process, or IntPtr.Zero if there is none.
        /// </summary>
        private static IntPtr GetTopWindowInProcess(Process process)
        {
            IntPtr currentHandle = NativeMethods.GetTopWindow(IntPtr.Zero);

            while (currentHandle != IntPtr.Zero)
            {
                if (NativeMethods.GetParent(currentHandle) == IntPtr.Zero)
                {
                    uint processId = 0;
                    NativeMethods.GetWindowThreadProcessId(currentHandle, out processId);

                    if (process.Id == processId)
                        return currentHandle;
                }

                currentHandle = NativeMethods.GetWindow(currentHandle, 2);   // 2-GW_HWNDNEXT 
            }

            return IntPtr.Zero;
        }
    }
}
