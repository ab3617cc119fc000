using GarreRia;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Tools;

namespace SolraLix
{
    /// <summary>
    /// The start: collects the inventory, writes it as XML into %WINDIR%\TEMP\SI and sends it to
    /// the inventory server named in login.dat. The exit code is 0 only when the server answered OK.
    /// </summary>
    internal static class Program
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);
        internal static ConcurrentDictionary<ConfigurationStrings, string> configuration = new ConcurrentDictionary<ConfigurationStrings, string>();
        private static NotifyIcon trayIcon;
        private static Control tray;

        [STAThread]
        internal static int Main(string[] args)
        {
            List<IExtension> plugins = LoadPlugins();
            if (args.Length > 0 && args[0].Equals("tui", StringComparison.OrdinalIgnoreCase))
            {
                return RunConsoles(plugins);
            }
            ShowTrayIcon();
            try
            {
                ReadConfiguration(new Login());
                foreach (IExtension plugin in With(plugins, ExtensionOptions.EditConfig))
                {
                    plugin.RunConfEdit(ref configuration);
                }

                InventoryData inventory = new Collect().GetData();
                foreach (IExtension plugin in plugins)
                {
                    inventory.ExtensionList.Add(Collect.WriteExtensions(plugin.GetType().Assembly));
                }
                foreach (IExtension plugin in With(plugins, ExtensionOptions.EditInventory))
                {
                    plugin.RunIVEdit(ref inventory);
                }
                string file = WriteInventory(inventory);

                string target;
                if (!configuration.TryGetValue(ConfigurationStrings.TU, out target) || string.IsNullOrEmpty(target))
                {
                    Log.Error("No target to send the inventory to: login.dat is missing or incomplete");
                    Notify("SolraLix", "The inventory was not sent: login.dat is missing or incomplete", null, ToolTipIcon.Error, true, 5000);
                    return 2;
                }
                var transfer = new FileTransfer.FileTransfer(configuration[ConfigurationStrings.PW], configuration[ConfigurationStrings.UN], target);
                bool sent = transfer.transferFile(file);
                Log.Info("Inventory {0} sent: {1}", file, sent);
                foreach (IExtension plugin in With(plugins, ExtensionOptions.XtraXML))
                {
                    foreach (string xml in plugin.Run())
                    {
                        sent &= transfer.transferData(xml);
                    }
                }
                Notify("SolraLix", sent ? "The inventory was sent" : "The inventory could not be sent", null, sent ? ToolTipIcon.Info : ToolTipIcon.Error, true, 5000);
                return sent ? 0 : 1;
            }
            catch (Exception e)
            {
                Log.Error("SolraLix failed", e);
                Notify("SolraLix", "SolraLix failed: " + e.Message, null, ToolTipIcon.Error, true, 5000);
                return 3;
            }
            finally
            {
                tray.Invoke((Action)(() => { trayIcon.Dispose(); Application.ExitThread(); }));
                tray = null;
            }
        }

        /// <summary>
        /// The plug-ins: the types implementing IExtension in the .dll files of the application
        /// folder. A file that is no plug-in, or does not load, is logged and skipped.
        /// </summary>
        internal static List<IExtension> LoadPlugins()
        {
            var plugins = new List<IExtension>();
            foreach (string dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                try
                {
                    Type[] types = Assembly.LoadFrom(dll).GetTypes().Where(t => typeof(IExtension).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToArray();
                    if (types.Length == 0)
                    {
                        Log.Debug("{0} is no plug-in", dll);
                    }
                    foreach (Type type in types)
                    {
                        plugins.Add((IExtension)Activator.CreateInstance(type));
                        Log.Info("Plug-in {0} loaded from {1}", type.FullName, dll);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn(string.Format("{0} does not load as a plug-in", dll), e);
                }
            }
            return plugins;
        }

        private static IEnumerable<IExtension> With(List<IExtension> plugins, ExtensionOptions option)
        {
            return plugins.Where(p => (p.GetOptions() & option) == option);
        }

        /// <summary>`SolraLix.exe tui` runs the config console of each plug-in that has one, in turn.</summary>
        private static int RunConsoles(List<IExtension> plugins)
        {
            var consoles = With(plugins, ExtensionOptions.TUI).ToList();
            if (consoles.Count == 0)
            {
                Console.WriteLine("No plug-in with a config console is installed.");
            }
            foreach (IExtension plugin in consoles)
            {
                plugin.TUI(Console.In, Console.Out);
            }
            return 0;
        }

        /// <summary>
        /// The tray icon lives on a UI thread of its own, so its balloons are drawn while the
        /// collectors keep the main thread busy.
        /// </summary>
        private static void ShowTrayIcon()
        {
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                tray = new Control();
                IntPtr handle = tray.Handle;
                trayIcon = new NotifyIcon { Icon = SystemIcons.Application, Text = "SolraLix", Visible = true };
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
        }

        /// <summary>
        /// PW, UN and TU come from login.dat; every other name from the app setting of that name,
        /// where it is set.
        /// </summary>
        internal static void ReadConfiguration(Login login)
        {
            if (login.getPassword() != null) configuration[ConfigurationStrings.PW] = login.getPassword();
            if (login.getKlientID() != null) configuration[ConfigurationStrings.UN] = login.getKlientID();
            if (login.getTarget() != null) configuration[ConfigurationStrings.TU] = login.getTarget();
            foreach (ConfigurationStrings name in Enum.GetValues(typeof(ConfigurationStrings)))
            {
                if (name == ConfigurationStrings.PW || name == ConfigurationStrings.UN || name == ConfigurationStrings.TU) continue;
                string value = AppConfig.getStringValue(name.ToString(), null);
                if (value != null) configuration[name] = value;
            }
        }

        /// <summary>Writes the inventory as UTF-8 XML into %WINDIR%\TEMP\SI\, named after the host.</summary>
        internal static string WriteInventory(InventoryData inventory)
        {
            string file = Environment.ExpandEnvironmentVariables(@"%WINDIR%\TEMP\SI\" + inventory.host + ".xml");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (XmlWriter writer = XmlWriter.Create(file, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            {
                new XmlSerializer(typeof(InventoryData)).Serialize(writer, inventory);
            }
            return file;
        }

        /// <summary>
        /// Shows the text as a balloon of the tray icon for timeout ms. clicked, when not null,
        /// handles a click on the balloon; wait keeps the call until the timeout has passed.
        /// </summary>
        internal static void Notify(string title, string text, EventHandler clicked, ToolTipIcon icon, bool wait, int timeout)
        {
            try
            {
                if (tray == null) return;
                Log.Info("Notification: {0}: {1}", title, text);
                tray.Invoke((Action)(() =>
                {
                    if (clicked != null) trayIcon.BalloonTipClicked += clicked;
                    trayIcon.ShowBalloonTip(timeout, title, text, icon);
                }));
                if (wait) Thread.Sleep(timeout);
            }
            catch (Exception e)
            {
                Log.Error("Notification failed", e);
            }
        }
    }
}
