/*
 * Checks the time synchronization service through ServiceProxy and TimeSourcePoller, with the
 * service program and time sources run by StandIns on loopback addresses. The first test takes the
 * service from not installed through install, start, a synchronization and stop, and then checks
 * that a disabled service cannot start. The second polls one address that has a source and one
 * that has none.
 */
namespace Tests.TimeSync
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Torleren.PelnoVik.TimeSynchronization.Configuration;
    using Torleren.PelnoVik.TimeSynchronization.Resources;
    using Torleren.Platform.Tasks;
    using Xunit;

    public class ServiceTests
    {
        [Fact]
        public void ServiceIsStartedSynchronizedAndStoppedThroughTheServiceManager()
        {
            using (var standIns = new StandIns())
            {
                var proxy = new ServiceProxy();
                // The StandIns constructor removed the service's registry key, so the proxy starts
                // from not installed.
                Assert.False(proxy.ServiceIsInstalled);
                Assert.Equal(ServiceStatusType.NotInstalled, proxy.StatusType);

                standIns.Install();
                standIns.StartSource("127.0.0.2");
                var settings = new ServiceSettings();
                settings.LoadRegistrySettings();
                settings.ConfigFilePath = Path.Combine(standIns.Folder, "TimeSyncConfig.xml");
                settings.TimeSources.Add("127.0.0.3");
                settings.TimeSources.Add("127.0.0.2");
                settings.SaveFileSettings(settings.ConfigFilePath);
                settings.SaveRegistrySettings();

                Assert.True(proxy.ServiceIsInstalled);
                Assert.Equal(ServiceStatusType.Stopped, proxy.StatusType);
                // Automatic is the startup type left by the install.
                Assert.Equal(ServiceStartupType.Automatic, proxy.StartupType);
                proxy.StartupType = ServiceStartupType.Manual;
                Assert.Equal(ServiceStartupType.Manual, proxy.StartupType);

                proxy.Start();
                StandIns.WaitFor(() => proxy.StatusType == ServiceStatusType.Running);
                // Starting a service that is already running throws.
                Assert.Throws<InvalidOperationException>(() => proxy.Start());
                proxy.SyncNow();
                // The first source does not answer, so the service synchronizes with the second.
                StandIns.WaitFor(() => settings.LastSyncTime != DateTime.MinValue);
                // The last synchronization must fall within 30 seconds before now, so a value left
                // over from earlier fails.
                Assert.InRange(DateTime.Now - settings.LastSyncTime, TimeSpan.Zero, TimeSpan.FromSeconds(30));

                proxy.Stop();
                StandIns.WaitFor(() => proxy.StatusType == ServiceStatusType.Stopped);
                proxy.StartupType = ServiceStartupType.Disabled;
                // A disabled service cannot be started.
                Assert.Throws<InvalidOperationException>(() => proxy.Start());
            }
        }

        [Fact]
        public void EachTimeSourceIsPolledForItsTimeOrShownNotAvailable()
        {
            using (var standIns = new StandIns())
            {
                standIns.StartSource("127.0.0.2");
                var callbacks = TaskManager.Default.CreateQueue("callbacks");
                var times = new Dictionary<string, string>();
                // One count per poller, signalled from each RemoteTimeChanged callback.
                var both = new CountdownEvent(2);
                foreach (string source in new[] { "127.0.0.2", "127.0.0.3" })
                {
                    var poller = new TimeSourcePoller(TaskManager.Default, source, standIns.Port);
                    poller.RemoteTimeChanged.Register(callbacks, args => { times[args.RemoteTimeSourceName] = args.Time; both.Signal(); });
                    poller.UpdateRemoteTime();
                }

                Assert.True(both.Wait(TimeSpan.FromSeconds(15)));
                // An address with nothing listening is reported as Not available instead of
                // failing the poll.
                Assert.Equal("Not available", times["127.0.0.3"]);
                // The live source's time is text that must parse to within 5 seconds of this
                // machine's clock, since both run on this machine.
                Assert.InRange(DateTime.Now - DateTime.Parse(times["127.0.0.2"]), TimeSpan.FromSeconds(-5), TimeSpan.FromSeconds(5));
            }
        }
    }
}
