/*
 * Gives each time service test its own folder, a free TCP port and an empty service registry key,
 * and runs the service program under mono in its different modes. TORLEREN_SCM_DIR points at the
 * folder for the whole test process. Every process launched through Run is recorded. Dispose kills
 * those still running, ends the process named in TimeSyncService.pid, removes the registry key and
 * deletes the folder.
 */
namespace Tests.TimeSync
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Microsoft.Win32;
    using Torleren.PelnoVik.TimeSynchronization.Configuration;

    /// <summary>
    /// Runs the time service stand-in and the stand-in service control manager in a folder of the
    /// test's own, and removes the service's registry key afterwards.
    /// </summary>
    internal sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Path of the service program's assembly, which is run under mono.
        /// </summary>
        private static readonly string Exe = typeof(Torleren.Stubs.TimeSyncService.Program).Assembly.Location;
        private readonly List<Process> processes = new List<Process>();

        public StandIns()
        {
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("TORLEREN_SCM_DIR", Folder);
            // Port 0 lets the system pick a free loopback port; the listener is stopped at once
            // and only the number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // With false, a missing key is not an error, so each test starts without the service
            // registered.
            Registry.LocalMachine.DeleteSubKeyTree(ServiceRegistrySettings.RegServicePath, false);
        }

        public string Folder { get; }

        public int Port { get; }

        /// <summary>Registers the service as its own installer does, with the test's port.</summary>
        public void Install()
        {
            // Waits for the install run to end, so its registry entries exist before the test
            // reads them.
            Run("--install --port " + Port).WaitForExit();
        }

        /// <summary>Starts another node's time service on the address.</summary>
        public Process StartSource(string address)
        {
            var source = Run("--source --address " + address + " --port " + Port);
            // Up to 100 connection attempts 100 ms apart, about ten seconds, until the source
            // accepts on its address and port; each successful connection is closed at once.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient(address, Port))
                        return source;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            throw new TimeoutException("the time source did not start");
        }

        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fifteen seconds in all, checking every 100 ms.
                if (watch.Elapsed > TimeSpan.FromSeconds(15))
                    throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            foreach (var process in processes)
                if (!process.HasExited)
                    process.Kill();
            string pidFile = Path.Combine(Folder, "TimeSyncService.pid");
            // The process whose PID is in this file is ended with the system kill command.
            if (File.Exists(pidFile))
                Process.Start("kill", File.ReadAllText(pidFile).Trim()).WaitForExit();
            Registry.LocalMachine.DeleteSubKeyTree(ServiceRegistrySettings.RegServicePath, false);
            Directory.Delete(Folder, true);
        }

        private Process Run(string arguments)
        {
            // The assembly path is quoted so that a path with spaces stays one argument.
            var process = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            processes.Add(process);
            return process;
        }
    }
}
