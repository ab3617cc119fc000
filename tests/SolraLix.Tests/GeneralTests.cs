using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Tools;
using Xunit;

namespace SolraLix.Tests
{
    /// <summary>
    /// The general machine inventory (Collect.GeneralData): WMI and services from data/general/host.xml
    /// (changed per case), registry values written into Mono's registry and removed again.
    /// </summary>
    public class GeneralTests : IDisposable
    {
        private const string NT = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// Both prefixes end in "SolraLix.", which lets Dispose delete these test subkeys whole.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SolraLix.";
        private const string Wow = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\SolraLix.";
        /// <summary>
        /// xUnit creates an instance per test, so each test restores the variable in Dispose.
        /// </summary>
        private readonly string oldHost = Environment.GetEnvironmentVariable("SOLRALIX_HOST");
        private readonly string file = Path.GetTempFileName();
        private readonly List<string[]> written = new List<string[]>();

        public GeneralTests()
        {
            // This runs before every test, and Dispose undoes it after.
            AppConfig.setUseMyIni();
            AppConfig.AddOrUpdate("SkipFileScan", "true");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SOLRALIX_HOST", oldHost);
            AppConfig.remoteKVP("SkipFileScan");
            File.Delete(file);
            foreach (string[] kv in written)
            {
                // The false arguments keep the cleanup from throwing when a value or key is
                // already gone.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(kv[0], true))
                    if (key != null) key.DeleteValue(kv[1], false);
                // Only SolraLix. keys are removed whole. Other keys, such as CurrentVersion, may
                // hold values of the host and lose only the value written here.
                if (kv[0].Contains("SolraLix.")) Registry.LocalMachine.DeleteSubKeyTree(kv[0], false);
            }
        }

        private void Reg(string key, string name, object value)
        {
            // A null leaves the value unwritten, so theory rows can test an absent value.
            if (value == null) return;
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue(name, value);
            written.Add(new[] { key, name });
        }

        /// <summary>Runs GetData on the test host file, after change has edited it.</summary>
        private MachineFull General(Action<XDocument> change = null)
        {
            XDocument doc = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "general", "host.xml"));
            if (change != null) change(doc);
            doc.Save(file);
            Environment.SetEnvironmentVariable("SOLRALIX_HOST", file);
            return new Collect().GetData().Machines.Machine[0].General;
        }

        private static void Set(XDocument doc, string cls, string name, string value)
        {
            // This changes the property on every instance of the class, not only the first.
            foreach (XElement p in doc.Descendants("instance").Where(i => (string)i.Attribute("class") == cls).Elements("property").Where(p => (string)p.Attribute("name") == name))
                p.Value = value;
        }

        /// <summary>A DigitalProductId whose 15 bytes from at (52; 808 in DigitalProductId4) hold the key ("" gives zeros).</summary>
        private static byte[] Blob(string key, int at = 52)
        {
            var blob = new byte[at + 112];
            blob[0] = 164;
            foreach (char c in key.Replace("-", ""))
            {
                // Each character adds its index in the 24-letter alphabet to the 15-byte
                // little-endian number n, as n = n * 24 + index.
                int carry = "BCDFGHJKMPQRTVWXY2346789".IndexOf(c);
                // The carry runs through the bytes: "CB" gives 1 after C, then 1 * 24 + 0 = 24 in
                // blob[at].
                for (int i = at; i < at + 15; i++, carry >>= 8) blob[i] = (byte)(carry += blob[i] * 24);
            }
            return blob;
        }

        [Fact]
        public void GetData_GeneralInventoryCarriesTheHost()
        {
            Reg(@"SOFTWARE\Microsoft\PowerShell\1\PowerShellEngine", "PowerShellVersion", "2.0");
            Reg(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "TSAppCompat", 1);
            Reg(Uninstall + "A", "DisplayName", " \u0007Edit&#x7;or\0P\t");
            Reg(Uninstall + "A", "Publisher", "T");
            // B has no DisplayName and D's DisplayName is only a NUL. Neither may show up under
            // manufacturer T.
            Reg(Uninstall + "B", "Publisher", "T");
            // Wow6432Node keys are read as well: Viewer must be listed.
            Reg(Wow + "C", "DisplayName", "Viewer");
            Reg(Wow + "C", "Publisher", "T");
            Reg(Wow + "D", "DisplayName", "\0");
            Reg(Wow + "D", "Publisher", "T");

            MachineFull g = General();

            Assert.Equal("4C4C4544-0046-4A10-8035-B7C04F4D3732", g.UUID);
            Assert.Equal("7F5MJ72", g.BiosSerialNumber);
            Assert.Equal("Service Pack 1", g.ServicePack);
            // The time is compared in UTC, so the offset format of the text does not matter.
            Assert.Equal(new DateTime(2024, 3, 5, 5, 15, 12, DateTimeKind.Utc), DateTimeOffset.Parse(g.LastBootUpTime).UtcDateTime);
            Assert.Equal("WORKGROUP", g.Domain);
            Assert.Equal("Dell Inc./PowerEdge R730", g.ComputerModel.Manufacturer + "/" + g.ComputerModel.Model);
            Assert.Equal(new[] { "CPU0", "CPU1" }, g.CPUDetails.Select(c => c.DeviceID));
            Assert.Equal(BOOLEAN.True, g.CPUDetails[0].SecondLevelAddressTranslationExtensions);
            Assert.Equal(BOOLEAN.Empty, g.CPUDetails[0].PowerManagementSupported);
            Assert.Equal("20971520", g.Pagefile);
            Assert.Equal(new[] { "NetFx3" }, g.Features.Select(f => f.Name));
            MachineFullNetworkinterface nic = Assert.Single(g.Networkinterfaces);
            Assert.Equal("192.0.2.1, 192.0.2.2", nic.DefaultIPGateway);
            Assert.Equal(BOOLEAN.True, nic.DHCPEnabled);
            var v4 = Assert.IsType<MachineFullNetworkinterfaceIPsIPv4>(nic.IPs.Items[0]);
            var v6 = Assert.IsType<MachineFullNetworkinterfaceIPsIPv6>(nic.IPs.Items[1]);
            Assert.Equal("192.0.2.21/255.255.255.0 2001:db8::15/64", v4.IP + "/" + v4.Subnet + " " + v6.IP + "/" + v6.Subnet);
            MachineFullSQLInstance sql = Assert.Single(g.SQLInstances);
            Assert.Equal(new[] { "ServiceName=MSSQLSERVER", "Clustered=0", "DataPath=E:\\Data", "Version=12.0", "VSName=x" },
                sql.ItemsElementName.Zip(sql.Items, (t, v) => t + "=" + v));
            Assert.Equal(new[] { "MSSQLSERVER=Running", "Spooler=Paused" }, g.Services.Select(s => s.Name + "=" + s.Status));
            Assert.Equal("2.0", g.PSVersion);
            Assert.Equal(BOOLEANNN.True, g.TSAppCompat);
            Assert.Equal(new[] { "Editor", "Viewer" }, g.Software.Where(s => s.Manufacturer == "T").Select(s => s.Name));
            // Errors may be null when nothing failed.
            Assert.DoesNotContain(g.Errors ?? new string[0], e => e.Contains("WMI") || e.Contains("CPU") || e.Contains("software"));
        }

        /// <summary>Sockets 2, 8 cores and the given logical processors per socket.</summary>
        [Theory]
        [InlineData("Dell Inc.", "PowerEdge R730", "Matrox", 16, Virtual.Item, "2", "32", BOOLEAN.True)]
        [InlineData("Dell Inc.", "PowerEdge R730", "Matrox", 8, Virtual.Item, "2", "16", BOOLEAN.False)]
        [InlineData("Microsoft Corporation", "Virtual Machine", "Standard VGA", 16, Virtual.HyperV, "16", "16", BOOLEAN.True)]
        [InlineData("Dell Inc.", "PowerEdge R730", "Microsoft Hyper-V Video", 16, Virtual.HyperV, "16", "32", BOOLEAN.True)]
        [InlineData("Contoso", "Virtual Machine", "Standard VGA", 16, Virtual.Item, "2", "2", BOOLEAN.True)]
        [InlineData("VMware, Inc.", "VMware Virtual Platform", "Standard VGA", 16, Virtual.VMWare, "2", "32", BOOLEAN.True)]
        [InlineData("Dell Inc.", "PowerEdge R730", "VMware SVGA 3D", 16, Virtual.VMWare, "2", "32", BOOLEAN.True)]
        public void CPU_CountsFollowModelAndVirtualisation(string maker, string model, string video, int logical, Virtual virt, string cpus, string threads, BOOLEAN ht)
        {
            MachineFull g = General(doc =>
            {
                Set(doc, "Win32_ComputerSystem", "Manufacturer", maker);
                Set(doc, "Win32_ComputerSystem", "Model", model);
                Set(doc, "Win32_VideoController", "Caption", video);
                Set(doc, "Win32_Processor", "NumberOfLogicalProcessors", logical.ToString());
            });
            // With 2 sockets of 8 cores, there are 16 cores. 16 logical per socket gives 32
            // threads and hyperthreading; 8 gives 16 threads and none.
            Assert.Equal(new object[] { virt, cpus, "16", threads, ht }, new object[] { g.Virtual, g.CPUs, g.Cores, g.Threads, g.HyperThreading });
        }

        [Theory]
        [InlineData("Win32_OperatingSystem", "WMI-error at Win32_OperatingKlasse")]
        [InlineData("Win32_ComputerSystem", "WMI Error on Win32_ComputerSystem")]
        [InlineData("SqlServer", "error on reading SQL instances")]
        public void Wmi_FailureIsRecordedAndTheRestFilled(string what, string error)
        {
            // This drops the WMI instances of that class, or the registry keys whose path contains
            // it.
            MachineFull g = General(doc => doc.Descendants()
                .Where(e => (string)e.Attribute("class") == what || ((string)e.Attribute("path") ?? "").Contains(what)).Remove());
            Assert.Contains(error, g.Errors);
            // Values from other classes and sources must still be filled after the one failure.
            Assert.Equal(new[] { "16", "20971520", "7F5MJ72" }, new[] { g.Cores, g.Pagefile, g.BiosSerialNumber });
            Assert.Equal(2, g.Services.Length);
            Assert.Single(g.Networkinterfaces);
        }

        /// <summary>dpid "" holds zeros, which decode to the all-B key; null leaves the value out.</summary>
        [Theory]
        [InlineData("489J6-VHDMP-X63PK-3K798-CPX3Y", "YC6KT-GKW9T-YTKYR-T4X34-R7VHC", 1325502000, "489J6-VHDMP-X63PK-3K798-CPX3Y")]
        [InlineData("", "YC6KT-GKW9T-YTKYR-T4X34-R7VHC", 0, "YC6KT-GKW9T-YTKYR-T4X34-R7VHC")]
        [InlineData("", null, null, "BBBBB-BBBBB-BBBBB-BBBBB-BBBBB")]
        [InlineData(null, null, null, "")]
        public void Registry_ProductKeyAndInstallDate(string dpid, string dpid4, int? installDate, string key)
        {
            // DigitalProductId wins when it holds a key. When it holds only zeros,
            // DigitalProductId4 is used if present; zeros alone give the all-B key.
            Reg(NT, "DigitalProductId", dpid == null ? null : Blob(dpid));
            Reg(NT, "DigitalProductId4", dpid4 == null ? null : Blob(dpid4, 808));
            // A non-null int? is stored as a DWORD. 1325502000 must read back as that many Unix
            // seconds, and 0 as the epoch.
            Reg(NT, "InstallDate", installDate);

            MachineFull g = General();

            Assert.Equal(key, g.ProductKey);
            Assert.Equal((long?)installDate, g.OSInstallDate == "" ? (long?)null : DateTimeOffset.Parse(g.OSInstallDate).ToUnixTimeSeconds());
        }
    }
}
