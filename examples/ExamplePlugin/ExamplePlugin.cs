using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using GarreRia;
using Tools;

namespace ExamplePlugin
{
    /// <summary>The plug-in's settings: one set a line of its config console, saved as ExamplePlugin.pcfg.</summary>
    [Serializable]
    public class Settings
    {
        [ICmd(Help = "Entity id that replaces the configuration's CP")]
        public string EntityId { get; set; }

        [ICmd(Help = "Monitoring id written into the inventory")]
        public string MonitoringId { get; set; }

        [ICmd(Help = "Token sent in the extra document", HideChars = true)]
        public string Token { get; set; }

        [ICmd(Help = "Priority of the extra document")]
        public int Priority { get; set; }

        /// <summary>A static method of the settings class becomes a console command.</summary>
        public static void Reset(Settings s)
        {
            s.EntityId = s.MonitoringId = s.Token = null;
            s.Priority = 0;
        }
    }

    /// <summary>Shows the plug-in contract: a config console, configuration and inventory edits, one extra document.</summary>
    public class Plugin : IExtension
    {
        /// <summary>
        /// The saved set 0, or empty settings before anything was saved. The console saves into
        /// the file named after the settings' namespace.
        /// </summary>
        private static Settings Saved()
        {
            var sets = new DataProtection<int, Settings>().Unprotect(PathTools.getExecutionPath(typeof(Settings).Namespace + ".pcfg"));
            Settings s;
            return sets != null && sets.TryGetValue(0, out s) ? s : new Settings();
        }

        public ExtensionOptions GetOptions()
        {
            return ExtensionOptions.XtraXML | ExtensionOptions.TUI | ExtensionOptions.EditInventory | ExtensionOptions.EditConfig;
        }

        public void TUI(TextReader pin, TextWriter pout)
        {
            new TuiBase<Settings>("ExamplePlugin").RunTUI(pin, pout);
        }

        public void RunConfEdit(ref ConcurrentDictionary<ConfigurationStrings, string> conf)
        {
            string entity = Saved().EntityId;
            if (entity != null) conf[ConfigurationStrings.CP] = entity;
        }

        public void RunIVEdit(ref InventoryData d)
        {
            string id = Saved().MonitoringId;
            foreach (Machine m in d.Machines.Machine.Where(m => m.General != null && id != null))
            {
                m.General.PRTGID = id;
            }
        }

        public string[] Run()
        {
            Settings s = Saved();
            return new[]
            {
                string.Format("<ExampleData xmlns=\"http://www.schemas.example/ExamplePlugin\"><Priority>{0}</Priority><Token>{1}</Token></ExampleData>", s.Priority, SecurityElement.Escape(s.Token ?? ""))
            };
        }
    }
}
