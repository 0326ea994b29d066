// Stand-in for the node's time synchronization service (a Windows service that is not here).
// It answers the time requests of 018's TimeClient from its own clock on its address and port,
// and obeys the service's own control codes that the stand-in service control manager
// (stubs/ServiceManager) writes to its control file: 128 synchronizes now, 129 synchronizes when
// the configuration changed. A synchronization asks the configured time sources in order and
// records the time of the first answer as LastSyncTime in the registry; it does not set the
// clock of this machine.
//
//   TimeSyncService.exe --install [--port P]   registers it with the stand-in SCM and creates its registry key
//   TimeSyncService.exe [--address A] [--port P]   runs it (port: the registry's ServicePort)
//   TimeSyncService.exe --source --address A --port P   only answers time requests, as another node's service
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Torleren.PelnoVik.TimeSynchronization.Configuration;
using Torleren.PelnoVik.TimeSynchronization.Networking;
using Torleren.Platform.Tasks;

namespace Torleren.Stubs.TimeSyncService
{
    public static class Program
    {
        private const string ServiceName = "TimeSyncService";
        private const int ControlSyncNow = 128;
        private const int ControlSyncIfConfigChanged = 129;

        private static ServiceSettings _settings;

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
                options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";

            string scmDirectory = Environment.GetEnvironmentVariable("TORLEREN_SCM_DIR");
            if (string.IsNullOrEmpty(scmDirectory))
                scmDirectory = "/var/lib/torleren-scm";

            if (options.ContainsKey("--install"))
            {
                Install(scmDirectory, options.ContainsKey("--port") ? int.Parse(options["--port"]) : 6150);
                return 0;
            }

            _settings = LoadSettings();
            IPAddress address = IPAddress.Parse(options.ContainsKey("--address") ? options["--address"] : "127.0.0.1");
            int port = options.ContainsKey("--port") ? int.Parse(options["--port"]) : _settings.ServicePort;

            var listener = new TcpListener(address, port);
            listener.Start();
            Console.WriteLine("Time service on {0}:{1}", address, port);
            if (!options.ContainsKey("--source"))
            {
                new Thread(() => WatchControls(Path.Combine(scmDirectory, ServiceName + ".control"))) { IsBackground = true }.Start();
                new Thread(PollTimeSources) { IsBackground = true }.Start();
            }

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        private static void Install(string scmDirectory, int port)
        {
            Directory.CreateDirectory(scmDirectory);
            string exe = typeof(Program).Assembly.Location;
            File.WriteAllText(Path.Combine(scmDirectory, ServiceName + ".service"), "command=exec mono \"" + exe + "\"\nstart=2\n");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServiceRegistrySettings.RegServiceConfigPath))
            {
                if (key.GetValue(ServiceRegistrySettings.RegValueServicePort) == null)
                    key.SetValue(ServiceRegistrySettings.RegValueServicePort, port, RegistryValueKind.DWord);
                if (key.GetValue(ServiceRegistrySettings.RegValueTimeClientEnabled) == null)
                    key.SetValue(ServiceRegistrySettings.RegValueTimeClientEnabled, 0, RegistryValueKind.DWord);
                if (key.GetValue(ServiceRegistrySettings.RegValueLogInformation) == null)
                    key.SetValue(ServiceRegistrySettings.RegValueLogInformation, 0, RegistryValueKind.DWord);
                if (key.GetValue(ServiceRegistrySettings.RegValueConfigFilePath) == null)
                    key.SetValue(ServiceRegistrySettings.RegValueConfigFilePath, "", RegistryValueKind.String);
            }

            Console.WriteLine("Installed {0} in {1}", ServiceName, scmDirectory);
        }

        /// <summary>Answers each time request of a client with the current UTC time.</summary>
        private static void Serve(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream()))
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line + "\r\n" != CommonTimeMethods.TimeRequest)
                            break;
                        byte[] reply = CommonTimeMethods.DateTimeToSystemTime(DateTime.UtcNow).ToBytes();
                        client.GetStream().Write(reply, 0, reply.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static ServiceSettings LoadSettings()
        {
            var settings = new ServiceSettings();
            settings.LoadRegistrySettings();
            try
            {
                if (settings.ConfigFilePath.Length > 0)
                    settings.LoadFileSettings(settings.ConfigFilePath);
            }
            catch (LoadSettingsException e)
            {
                Console.WriteLine(e.Message);
            }

            return settings;
        }

        private static void WatchControls(string controlFile)
        {
            while (true)
            {
                Thread.Sleep(200);
                if (!File.Exists(controlFile))
                    continue;
                string[] controls = File.ReadAllLines(controlFile);
                File.Delete(controlFile);
                foreach (string control in controls.Where(c => c.Trim().Length > 0))
                {
                    Console.WriteLine("Control {0}", control);
                    if (int.Parse(control) == ControlSyncNow)
                    {
                        _settings = LoadSettings();
                        Synchronize();
                    }
                    else if (int.Parse(control) == ControlSyncIfConfigChanged)
                    {
                        ServiceSettings settings = LoadSettings();
                        bool changed = !settings.Equals(_settings);
                        _settings = settings;
                        if (changed)
                            Synchronize();
                    }
                }
            }
        }

        private static void PollTimeSources()
        {
            while (true)
            {
                ServiceSettings settings = _settings;
                Thread.Sleep(TimeSpan.FromMinutes(Math.Max(1, settings.PollTimeMinutes)));
                if (_settings.TimeClientEnabled)
                    Synchronize();
            }
        }

        /// <summary>
        /// Asks the time sources in order; the first that answers is the one synchronized with.
        /// </summary>
        private static void Synchronize()
        {
            lock (typeof(Program))
            {
                foreach (string source in _settings.TimeSources)
                {
                    var client = new TimeClient(TaskManager.Default, null, source, _settings.ServicePort);
                    client.Connect().EnqueueAndWait();
                    Task<SystemTime?> request = client.RequestRemoteTime();
                    request.EnqueueAndWait();
                    client.Disconnect().EnqueueAndWait();
                    if (request.Prop1.HasValue)
                    {
                        TimeSpan offset = CommonTimeMethods.SystemTimeToDateTime(request.Prop1.Value) - DateTime.UtcNow;
                        _settings.LastSyncTime = DateTime.Now;
                        Console.WriteLine("Synchronized with {0}, offset {1} ms", source, offset.TotalMilliseconds);
                        return;
                    }
                }

                Console.WriteLine("No time source answered");
            }
        }
    }
}
