/*
 * Builds TorlerenConfiguration from a command line and from a test node that supplies the project,
 * its components and an ini file. The tests check which options are taken from the command line,
 * which ini keys fall back to defaults, and how components are grouped into processes. They also
 * check that duplicate servers and a missing compiled project are refused. Components describes
 * one client with CPUs set to 0, an alarm and a database server in cluster C1, and an OPC DA
 * server with no cluster.
 */
namespace Tests.RuntimeManager
{
    using System;
    using System.Linq;
    using Torleren.PelnoVik.RuntimeManager;
    using Xunit;

    public class ConfigurationTests
    {
        private const string Components = "<Client Name=\"Display\" CPUs=\"0\" /><Server Type=\"Alarm\" Cluster=\"C1\" Name=\"Alarm1\" />" +
            "<Server Type=\"Database\" Cluster=\"C1\" Name=\"IO1\" /><Server Type=\"OpcDaServer\" Name=\"Opc1\" />";

        [Fact]
        public void OptionsAreTakenFromTheCommandLineAndMissingKeysGetTheirDefaults()
        {
            using (var node = new Node(Components, ini: "[RuntimeManager]\nNotRespondingRetries=0\nAllowReload=0\n"))
            {
                // Between them, -hidden and /N make Hidden true and StartAllProcesses false.
                var configuration = new TorlerenConfiguration(new[] { node.Argument, "-hidden", "/N", "-xsome value" });
                Assert.Equal(node.IniPath, configuration.INIPath);
                Assert.True(configuration.Hidden);
                Assert.False(configuration.StartAllProcesses);
                // The options the manager consumes are not handed on; a value with a space is quoted.
                Assert.Equal(new[] { node.Argument, "", "", "-x\"some value\"" }, configuration.CommandLineArgs);
                Assert.Equal(node.Folder, configuration.ProjectPath);
                Assert.Equal("Test", configuration.ProjectName);
                Assert.True(configuration.Compiled);
                Assert.False(configuration.AccessReload);
                Assert.True(configuration.AccessShutdown);
                Assert.True(configuration.ExitAfterShutdown);
                // With AutoRestartTrigger missing from the ini, the default is 3600 seconds.
                // NotRespondingRetries reads 2 even though the ini gives 0, and AllowReload=0
                // turns AccessReload off.
                Assert.Equal(TimeSpan.FromSeconds(3600), configuration.AutoRestartTrigger);
                Assert.Equal(2, configuration.NotRespondingRetries);
                Assert.True(configuration.IsOpcDaServerConfigured);
                Assert.False(configuration.StartOpcDaProcess);
            }
        }

        [Fact]
        public void ComponentsAreGroupedIntoProcessesAsTheNodeSays()
        {
            // With multiProcess false, the client and the C1 servers share one process and the OPC
            // DA server gets its own, giving 2. An AutoRestartTrigger of -1 reads back as
            // TimeSpan.MinValue.
            using (var node = new Node(Components, multiProcess: false, ini: "[RuntimeManager]\nAutoRestartTrigger=-1\n"))
            {
                var configuration = new TorlerenConfiguration(new[] { node.Argument, "-O" });
                Assert.Equal(TimeSpan.MinValue, configuration.AutoRestartTrigger);
                var processes = configuration.ProcessDetails;
                Assert.Equal(2, processes.Count);
                // Each component prints as a type letter and then its cluster and name; the
                // database server prints with I.
                Assert.Equal(new[] { "C:Display", "A:C1.Alarm1", "I:C1.IO1" }, processes[0].Components.Select(c => c.ToString()));
                Assert.Equal("0", processes[0].CPUs);
                Assert.Equal(TorlerenProcessType.OpcDaServer, processes[1].Type);
                Assert.False(configuration.HasConfigurationChanged());
                Assert.False(configuration.HasProjectChanged());
                configuration.CheckDuplicateServer();
            }

            using (var node = new Node(Components))
            {
                // By default each of the four components gets its own process.
                Assert.Equal(4, new TorlerenConfiguration(new[] { node.Argument }).ProcessDetails.Count);
            }
        }

        [Fact]
        public void ADuplicateServerOrAMissingProjectIsRefused()
        {
            using (var node = new Node("<Server Type=\"Trend\" Cluster=\"C1\" Name=\"Trend9\" />"))
            {
                var configuration = new TorlerenConfiguration(new[] { node.Argument });
                // CheckDuplicateServer throws InvalidConfigurationException for this node's
                // configuration.
                Assert.Throws<InvalidConfigurationException>(() => configuration.CheckDuplicateServer());
            }

            using (var node = new Node(Components))
            {
                // Overwriting the ini with only this section leaves the configuration uncompiled
                // and with no processes.
                System.IO.File.WriteAllText(node.IniPath, "[CTEDIT]\nLASTDATABASE=Test\n");
                var configuration = new TorlerenConfiguration(new[] { node.Argument });
                Assert.False(configuration.Compiled);
                Assert.Empty(configuration.ProcessDetails);
            }
        }
    }
}
