using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarreRia;
using Xunit;

namespace SolraLix.Tests
{
    /// <summary>A plug-in that Program finds in the test folder; it records what Program calls.</summary>
    public class RecordingPlugin : IExtension
    {
        internal static bool Active;
        internal static List<string> Calls = new List<string>();

        public ExtensionOptions GetOptions()
        {
            return Active ? ExtensionOptions.EditConfig | ExtensionOptions.EditInventory | ExtensionOptions.XtraXML : ExtensionOptions.None;
        }

        public void RunConfEdit(ref ConcurrentDictionary<ConfigurationStrings, string> conf)
        {
            Calls.Add("RunConfEdit");
            conf[ConfigurationStrings.CP] = "E-77";
            conf[ConfigurationStrings.PW] = "pw";
            conf[ConfigurationStrings.UN] = "client";
            conf[ConfigurationStrings.TU] = "http://127.0.0.1:1/closed";
        }

        public void RunIVEdit(ref InventoryData d)
        {
            Calls.Add("RunIVEdit " + d.Machines.Machine[0].General.EntityId);
            d.Machines.Machine[0].General.PRTGID = "edited";
        }

        public string[] Run()
        {
            Calls.Add("Run");
            return new[] { "<extra/>" };
        }

        public void TUI(TextReader pin, TextWriter pout)
        {
            Calls.Add("TUI");
        }
    }

    public class PluginTests
    {
        [Fact]
        public void ProgramCallsPluginsByTheirOptionsInOrder()
        {
            File.Delete(Tools.PathTools.getExecutionPath("login.dat"));
            File.Delete(Tools.PathTools.getExecutionPath("ExamplePlugin.pcfg"));
            RecordingPlugin.Calls.Clear();
            RecordingPlugin.Active = true;
            int exit;
            try
            {
                exit = Program.Main(new string[0]);
            }
            finally
            {
                RecordingPlugin.Active = false;
            }

            // The target is a closed port: the send fails after every plug-in ran.
            Assert.Equal(1, exit);
            Assert.Equal(new[] { "RunConfEdit", "RunIVEdit E-77", "Run" }, RecordingPlugin.Calls);
            string xml = File.ReadAllText(Environment.ExpandEnvironmentVariables(@"%WINDIR%\TEMP\SI\TESTHOST.xml"));
            Assert.Contains("<PRTGID>edited</PRTGID>", xml);
            Assert.Contains("<Name>SolraLix.Tests</Name>", xml);
            Assert.Contains("<Name>ExamplePlugin</Name>", xml);
        }

        [Fact]
        public void ConsoleModeRunsOnlyPluginsWithAConsole()
        {
            RecordingPlugin.Calls.Clear();
            string output = CoreTests.RunConsole(() => Program.Main(new[] { "tui" }), "exit\n");
            Assert.Contains("Welcome to the ExamplePlugin config TUI", output);
            Assert.Empty(RecordingPlugin.Calls);
        }

        [Fact]
        public void ExamplePluginAppliesWhatItsConsoleSaved()
        {
            File.Delete(Tools.PathTools.getExecutionPath("ExamplePlugin.pcfg"));
            var plugin = new ExamplePlugin.Plugin();
            CoreTests.RunConsole(() => plugin.TUI(Console.In, Console.Out),
                "set-entityid E-1\nset-monitoringid MON-1\nset-token t<1>\nset-priority 3\nsave\nset-entityid unsaved\nexit\n");

            var conf = new ConcurrentDictionary<ConfigurationStrings, string>();
            plugin.RunConfEdit(ref conf);
            var inventory = new InventoryData { Machines = new InventoryDataMachines { Machine = new[] { new Machine { General = new MachineFull() } } } };
            plugin.RunIVEdit(ref inventory);

            Assert.Equal("E-1", conf[ConfigurationStrings.CP]);
            Assert.Equal("MON-1", inventory.Machines.Machine[0].General.PRTGID);
            Assert.Equal("<ExampleData xmlns=\"http://www.schemas.example/ExamplePlugin\"><Priority>3</Priority><Token>t&lt;1&gt;</Token></ExampleData>", plugin.Run().Single());
        }
    }
}
