using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using GarreRia;
using Xunit;

namespace SolraLix.Tests
{
    /// <summary>A plug-in that Program finds in the test folder; it records what Program calls.</summary>
    public class RecordingPlugin : IExtension
    {
        /// <summary>
        /// While Active is false the plug-in reports no options. Other tests that run Program then
        /// never call it.
        /// </summary>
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
            // Sends go to a closed port, so Main returns 1 only after every plug-in has run.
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
            // The saved login and plug-in config are removed so Main starts without them.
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
            // The inventory edit already sees the EntityId that the config edit set through CP.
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
            // Only ExamplePlugin offers a console. RecordingPlugin is inactive here and must not
            // be called.
            string output = CoreTests.RunConsole(() => Program.Main(new[] { "tui" }), "exit\n");
            Assert.Contains("Welcome to the ExamplePlugin config TUI", output);
            Assert.Empty(RecordingPlugin.Calls);
        }
    }
}
