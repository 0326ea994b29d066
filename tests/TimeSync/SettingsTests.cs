/*
 * Round-trips the time service settings through the registry and the settings file, and checks
 * their failure paths. ServiceSettings keeps one part in the registry, read by
 * LoadRegistrySettings and written by SaveRegistrySettings, and another in an XML file named by
 * ConfigFilePath. The registry part is loaded first so that ConfigFilePath is known when the file
 * is read. Each test removes the registry key before and after through StandIns.
 */
namespace Tests.TimeSync
{
    using System;
    using System.IO;
    using Microsoft.Win32;
    using Torleren.PelnoVik.TimeSynchronization.Configuration;
    using Xunit;

    public class SettingsTests
    {
        [Fact]
        public void SettingsRoundTripThroughTheRegistryAndTheFile()
        {
            using (var standIns = new StandIns())
            {
                standIns.Install();
                var saved = new ServiceSettings();
                saved.LoadRegistrySettings();
                // The port comes from the registry entry written by Install.
                Assert.Equal(standIns.Port, saved.ServicePort);
                saved.ConfigFilePath = Path.Combine(standIns.Folder, "TimeSyncConfig.xml");
                saved.ServicePort = 6200;
                saved.TimeClientEnabled = true;
                saved.LogInformationEvents = true;
                saved.PollTimeMinutes = 90;
                saved.TimeSources.Add("nodeB");
                saved.TimeSources.Add("nodeA");
                saved.SaveFileSettings(saved.ConfigFilePath);
                saved.SaveRegistrySettings();
                var syncTime = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Local);
                // Set after both saves, yet the new object below still reads it, so assigning
                // LastSyncTime stores the value.
                saved.LastSyncTime = syncTime;

                var loaded = new ServiceSettings();
                loaded.LoadRegistrySettings();
                loaded.LoadFileSettings(loaded.ConfigFilePath);
                Assert.True(loaded.Loaded);
                Assert.True(loaded.Equals(saved));
                // The sources keep the order they were added in; they are not sorted.
                Assert.Equal(new[] { "nodeB", "nodeA" }, loaded.TimeSources);
                Assert.Equal(6200, loaded.ServicePort);
                Assert.Equal(syncTime, loaded.LastSyncTime);
                // LastSyncTimeString is the time's ToString in the current culture.
                Assert.Equal(syncTime.ToString(), loaded.LastSyncTimeString);
            }
        }

        [Fact]
        public void SettingsErrorPaths()
        {
            using (var standIns = new StandIns())
            {
                var settings = new ServiceSettings();
                // No service key: nothing is stored, and there has been no synchronization.
                settings.LoadRegistrySettings();
                Assert.Equal(string.Empty, settings.ConfigFilePath);
                Assert.Equal(0, settings.ServicePort);
                Assert.Equal("Not available", settings.LastSyncTimeString);

                string missing = Path.Combine(standIns.Folder, "missing.xml");
                var e = Assert.Throws<LoadSettingsException>(() => settings.LoadFileSettings(missing));
                // The exception's message states the reason after a fixed prefix.
                Assert.Equal("The settings could not be loaded: The file '" + missing + "' does not exist.", e.Message);

                string broken = Path.Combine(standIns.Folder, "broken.xml");
                var good = new ServiceSettings { PollTimeMinutes = 30 };
                good.TimeSources.Add("nodeA");
                good.SaveFileSettings(broken);
                // A good file is loaded first so the fallback is visible: after the failed load,
                // its values are gone.
                settings.LoadFileSettings(broken);
                File.WriteAllText(broken, "<ServiceFileSettings><PollTimeMinutes>x");
                Assert.Throws<LoadSettingsException>(() => settings.LoadFileSettings(broken));
                // The file part falls back to its defaults.
                Assert.Empty(settings.TimeSources);
                // 1440 minutes is one day.
                Assert.Equal(1440, settings.PollTimeMinutes);
                Assert.False(settings.Loaded);

                // Saving into a folder that does not exist throws SaveSettingsException.
                Assert.Throws<SaveSettingsException>(() => settings.SaveFileSettings(Path.Combine(standIns.Folder, "no", "such", "folder.xml")));
            }
        }
    }
}
