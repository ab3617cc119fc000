using System;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Tools;
using Xunit;

namespace SolraLix.Tests
{
    /// <summary>
    /// SharePoint users and virtual machines, read through PowerShell (the embedded scripts) and,
    /// when SCVMM lists no VM, Hyper-V's WMI classes; answered from host files in data/ps.
    /// </summary>
    public class PowerShellTests : IDisposable
    {
        /// <summary>
        /// SOLRALIX_HOST points the collectors at a host file in data/ps. The old value is kept so
        /// Dispose can put it back.
        /// </summary>
        private readonly string oldHost = Environment.GetEnvironmentVariable("SOLRALIX_HOST");

        public PowerShellTests()
        {
            // The file scan is skipped, and two SharePoint URLs are set so both sites get listed.
            AppConfig.setUseMyIni();
            AppConfig.AddOrUpdate("SkipFileScan", "true");
            AppConfig.AddOrUpdate("CPSharePointUrls", "http://sp/a;http://sp/b");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SOLRALIX_HOST", oldHost);
            AppConfig.remoteKVP("SkipFileScan");
            AppConfig.remoteKVP("CPSharePointUrls");
        }

        private static Machine GetData(string host)
        {
            Use(host);
            return new Collect().GetData().Machines.Machine[0];
        }

        private static void Use(string host)
        {
            Environment.SetEnvironmentVariable("SOLRALIX_HOST", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "ps", host));
        }

        /// <summary>Runs one of Collect's private static collectors on the given host.</summary>
        private static T Call<T>(string method, string host)
        {
            Use(host);
            object r = typeof(Collect).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // Async collectors return a Task, which is waited on here. The others return T
            // directly.
            return r is Task<T> t ? t.Result : (T)r;
        }

        private static string[] Misc(VMStateElementVM vm)
        {
            // Entries are sorted so the asserts do not depend on the order in which keys were
            // added.
            return vm.Info.Miscellaneous.Select(x => x.Key + "=" + x.Value).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void SharePoint_ListsSitesWithUsersAndFeature()
        {
            MachineSite[] sites = GetData("scvmm.xml").SharePoint;

            Assert.Equal(new[] { "http://sp/a", "http://sp/b" }, sites.Select(s => s.URL));
            Assert.Equal(new[] { @"corp\alice S-1-5-21-1-1104 Enterprise", @"corp\bob S-1-5-21-1-1105 Enterprise" },
                sites[0].Users.Select(u => u.LoginName + " " + u.Sid + " " + u.FeatureType));
            // A URL whose users come out empty is still listed.
            Assert.Empty(sites[1].Users);
        }

        [Fact]
        public void Vmm_ListsScvmmVMs()
        {
            VMStateElementVM vm = GetData("scvmm.xml").VMM.VMlist.Single(v => v.computerName == "app01");

            // 8589934592 is 8192 megabytes times 1048576, since SCVMM's megabytes become bytes.
            Assert.Equal("hv01 Running 8589934592 4 Windows Server 2019",
                string.Join(" ", vm.hostName, vm.VirtualMachineState, vm.Info.RAM, vm.Info.VCPU, vm.Info.OS_System));
            Assert.Equal(new[] { "os.vhdx 1000", "data.vhdx 2000" }, vm.Info.Disks.Select(d => d.Name + " " + d.Diskspace));
            Assert.Equal(new[] { "HostId=host-1", "MemoryAssigned=6442450944", "VMId=vm-1" }, Misc(vm));
        }

        [Fact]
        public void Vmm_WithScvmmEmpty_ListsHyperVVMs()
        {
            VMStateElementVM[] vms = GetData("hyperv.xml").VMM.VMlist.ToArray();

            // Hyper-V VMs keep their listed order, and a fully qualified name is kept as it is.
            Assert.Equal(new[] { "web01.corp.example", "build02" }, vms.Select(v => v.computerName));
            Assert.Equal("Windows Server 2022 Datacenter 2", vms[0].Info.OS_System + " " + vms[0].Info.VCPU);
            Assert.Equal(new[] { "InstanceID=mem-web01", "Limit=1099511627776", "MemoryUsage=3221225472",
                "Reservation=2147483648", "VirtualQuantity=4294967296", "VMId=id-web01" }, Misc(vms[0]));
        }

        /// <summary>
        /// EnabledState 2 is Running, others Off; only a running VM's disks are read, each named
        /// after its path's last backslash and listed once.
        /// </summary>
        [Theory]
        [InlineData("web01.corp.example", "Running", "os.vhdx 2000,data.vhdx 3000")]
        [InlineData("build02", "Off", "")]
        public void HyperV_StateAndDiskNames(string name, string state, string disks)
        {
            // Hyper_V is called directly, so the SCVMM fallback plays no part here.
            VMStateElementVM vm = Call<VMStateElement>("Hyper_V", "hyperv.xml").VMlist.Single(v => v.computerName == name);

            Assert.Equal(state, vm.VirtualMachineState);
            Assert.Equal(disks, string.Join(",", vm.Info.Disks.Select(d => d.Name + " " + d.Diskspace)));
        }

        /// <summary>SCVMM's megabytes become bytes; a value that does not parse is skipped.</summary>
        [Theory]
        [InlineData("db01", 0L, 0, null)]
        public void Scvmm_MegabytesToBytes_UnparsedSkipped(string name, long ram, int cpus, string assigned)
        {
            // db01's values do not parse, so RAM and VCPU stay 0 and no MemoryAssigned entry is
            // added.
            VMStateElementVM vm = Call<VMStateElement>("ExecPowerShell", "scvmm.xml").VMlist.Single(v => v.computerName == name);

            Assert.Equal(ram, vm.Info.RAM);
            Assert.Equal(cpus, vm.Info.VCPU);
            Assert.Equal(assigned, vm.Info.Miscellaneous.Where(x => x.Key == "MemoryAssigned").Select(x => x.Value).SingleOrDefault());
        }
    }
}
