using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using log4net.Appender;
using log4net.Core;
using Tools;
using Tools.Consumption;
using Xunit;

namespace SolraLix.Tests
{
    /// <summary>
    /// The schemas of Tools/Schemas (copied to the output and embedded as Tools.Resource):
    /// Tools.XML tells a document's type by them, DataSetTools builds the import row with it.
    /// </summary>
    public class SchemaTests
    {
        /// <summary>
        /// Bin is the folder that holds the schema files and the data folder.
        /// </summary>
        static readonly string Bin = PathTools.getExecutionPath(null);
        /// <summary>
        /// These are the schemas an inventory needs, with Inventory building on the other four.
        /// </summary>
        static readonly string[] InventorySchemas = { "Datatypes", "Machine", "VMState", "AD", "Inventory" };

        /// <summary>The schemas by name as verifyXML takes them: files are Bin\NAME.xsd, resources res:NAME.</summary>
        static KeyValuePair<string, string>[] Schemas(bool files, params string[] names)
        {
            return names.Select(n => new KeyValuePair<string, string>(files ? Bin + "\\" + n + ".xsd" : "res:" + n, "http://www.schemas.example/" + n)).ToArray();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InventoryGetsAnImportRow(bool zip)
        {
            string host = Environment.GetEnvironmentVariable("SOLRALIX_HOST");
            // The collectors read data/schema/host.xml instead of the live machine.
            Environment.SetEnvironmentVariable("SOLRALIX_HOST", Path.Combine(Bin, "data", "schema", "host.xml"));
            AppConfig.setUseMyIni();
            // ZipDocument decides whether DOCUMENT holds gzip bytes or plain UTF-8 text.
            AppConfig.AddOrUpdate("ZipDocument", zip ? "true" : "false");
            try
            {
                string file = Program.WriteInventory(new Collect().GetData());
                string xml = File.ReadAllText(file);

                DataSet ds;
                string type;
                DataSetTools.GetDatasetFromXmlString(xml, out ds, out type, "TESTHOST", Path.GetFileName(file));

                Assert.Equal("IV", type);
                DataRow row = ds.Tables["INIMPXML"].Rows.Cast<DataRow>().Single();
                Assert.Equal("IV", row["TYP"]);
                Assert.Equal("TESTHOST.xml", row["DOCUMENT_NAME"]);
                // The row must still be Added so that an update of the table inserts it.
                Assert.Equal(DataRowState.Added, row.RowState);
                byte[] document = (byte[])row["DOCUMENT"];
                Assert.Equal(xml, zip ? GZip.Unzip(document) : Encoding.UTF8.GetString(document));
            }
            finally
            {
                AppConfig.remoteKVP("ZipDocument");
                Environment.SetEnvironmentVariable("SOLRALIX_HOST", host);
            }
        }

        [Fact]
        public void InventoryAndConsumptionsAreToldApart()
        {
            XDocument inventory = XDocument.Load(Program.WriteInventory(FullInventory()));
            // One consumption item is enough for the document to be typed as consumptions.
            var item = new ConsumptionsConsumptionItem { Id = "cpu", Qty = 1.5m, QtyType = "h", Grp1 = "SRV", Time = new DateTime(2024, 5, 1, 8, 0, 0) };
            XDocument consumptions = XDocument.Parse(Consumptions.GetStringFromConsumptions(new Consumptions
            {
                Consumption = new[] { new ConsumptionsConsumption { Src = "SolraLix", Item = new[] { item } } }
            }));

            Assert.Equal("IV", XML.GetXMLType(inventory, null, Bin));
            Assert.Equal("NS", XML.GetXMLType(consumptions, null, Bin));
            // Against the other's schemas each fails on its root namespace.
            Assert.False(XML.verifyXML(consumptions, Schemas(true, InventorySchemas)));
            Assert.False(XML.verifyXML(inventory, Schemas(true, "Datatypes", "Consumptions")));
        }

        // Edits of the full inventory as written: the type must follow, validation errors are
        // logged, and the schemas of Tools.Resource judge as the files do.
        [Theory]
        [InlineData("(<IPv4>.*?</IPv4>)(\\s*)(<IPv6>.*?</IPv6>)", "$3$2$1", "IV", false)]
        [InlineData("(<file>.*?</file>)(\\s*)(<host>.*?</host>)", "$3$2$1", null, true)]
        [InlineData("xmlns=\"http://www.schemas.example/Inventory\"", "xmlns=\"http://www.schemas.example/Inventory/2\"", null, false)]
        public void InventoryTypeFollowsTheSchemas(string pattern, string replacement, string type, bool logged)
        {
            string written = File.ReadAllText(Program.WriteInventory(FullInventory()));
            // Swapping IPv4 and IPv6 keeps the type IV. Swapping file and host fails validation
            // and logs an error. An unknown root namespace matches no schema and logs nothing.
            string xml = Regex.Replace(written, pattern, replacement, RegexOptions.Singleline);
            // This guards that the pattern matched, so every case really tests an edit.
            Assert.NotEqual(written, xml);

            var errors = new MemoryAppender();
            var logger = (log4net.Repository.Hierarchy.Logger)log4net.LogManager.GetLogger(typeof(XML)).Logger;
            // A MemoryAppender on XML's logger catches the validation errors that GetXMLType logs.
            logger.AddAppender(errors);
            try
            {
                Assert.Equal(type, XML.GetXMLType(XDocument.Parse(xml), null, Bin));
            }
            finally
            {
                logger.RemoveAppender(errors);
            }
            Assert.Equal(logged, errors.GetEvents().Any(e => e.Level == Level.Error));

            // The schema files and the embedded resources must give the same verdict on every
            // case.
            Assert.Equal(type != null, XML.verifyXML(XDocument.Parse(xml), Schemas(true, InventorySchemas)));
            Assert.Equal(type != null, XML.verifyXML(XDocument.Parse(xml), Schemas(false, InventorySchemas)));
        }

        // data/schema/CustomXSD lists Reading.xsd and Tally.xsd (which builds on Reading.xsd) as R
        // and T.
        [Theory]
        [InlineData("<Reading xmlns=\"http://www.custom.example/Reading\">12.5</Reading>", "CR")]
        [InlineData("<Tally xmlns=\"http://www.custom.example/Tally\"><Count>1</Count><Count>2</Count></Tally>", "CT")]
        [InlineData("<Tally xmlns=\"http://www.custom.example/Tally\"><Count>two</Count></Tally>", null)]
        [InlineData("<Reading xmlns=\"http://www.custom.example/Meter\">1</Reading>", null)]
        public void CustomSchemasGiveTheirKey(string xml, string type)
        {
            // Each custom key gets a C in front, so R becomes CR and T becomes CT. A Count that is
            // not a number, or the Meter namespace, gives no type.
            Assert.Equal(type, XML.GetXMLType(XDocument.Parse(xml), null, Path.Combine(Bin, "data", "schema")));
        }

        [Theory]
        [InlineData("<a>&#x1F;&#x0A;</a>", "<a>&#x0A;</a>")]
        [InlineData("<a>&#x20;</a>", "<a>&#x20;</a>")]
        public void RemoveInvalidHexaDropsControlCharacterReferences(string xml, string cleaned)
        {
            // The &#x1F; reference is dropped, while &#x0A; and &#x20; stay. Parsing then proves
            // the result loads.
            Assert.Equal(cleaned, XML.RemoveInvalidHexa(xml));
            XDocument.Parse(cleaned);
        }

        /// <summary>An inventory with every optional part filled, written as SCHEMAFULL.xml.</summary>
        static InventoryData FullInventory()
        {
            var general = new MachineFull
            {
                EntityId = "E1", Name = "SRV", UUID = "U", Domain = "D", OS = "Windows", ServicePack = "1", Architecture = ARCHITECTURE.Item64BIT,
                OSInstallDate = "I", LastBootUpTime = "B", ProductKey = "K", PSVersion = "5.1", TSAppCompat = BOOLEANNN.False, RAM = "8", Pagefile = "1",
                CPUs = "1", Cores = "2", Threads = "4", HyperThreading = BOOLEAN.True, Virtual = Virtual.HyperV, PhysicalHostNameFullQualified = "H",
                BiosSerialNumber = "S", Cluster = "C", PRTGID = "P",
                ComputerModel = new MachineFullComputerModel { Manufacturer = "M", Model = "V" },
                CPUDetails = new[] { new MachineFullCPUDetail { Name = "cpu", PowerManagementSupported = BOOLEAN.False, VMMonitorModeExtensions = BOOLEAN.True }, null },
                Drives = new[] { new MachineFullDrive { DeviceID = "C:", DeviceMountpoint = "C:\\", Size = "2", Freespace = "1" } },
                Services = new[] { new MachineFullService { Name = "BITS", DisplayName = "B", Status = MSServiceState.PausePending } },
                LocalUsers = new[] { new MachineFullLocalUser { SID = "S-1", Name = "u", Groups = new[] { new MachineFullLocalUserGroup { SID = "S-2", Value = "g" } } } },
                Features = new[] { new MachineFullFeature { Name = "F", DisplayName = "f" } },
                Networkinterfaces = new[] { new MachineFullNetworkinterface { ID = "1", DHCPEnabled = BOOLEAN.False, IPs = new MachineFullNetworkinterfaceIPs
                {
                    Items = new object[] { new MachineFullNetworkinterfaceIPsIPv4 { IP = "127.0.0.1", Subnet = "255.0.0.0" }, new MachineFullNetworkinterfaceIPsIPv6 { IP = "::1", Subnet = "128" } }
                } } },
                SQLInstances = new[] { new MachineFullSQLInstance
                {
                    // Items and ItemsElementName run in parallel: the element name at each index
                    // names the value at that index.
                    Items = new[] { "MSSQL", "15.0", "1" },
                    ItemsElementName = new[] { ItemsChoiceType.InstanceID, ItemsChoiceType.Version, ItemsChoiceType.Clustered }
                } },
                Software = new[] { new MachineFullSoftware { Name = "A", Version = "1" } },
                EnvironmentVariables = new[] { new MachineFullEnvironmentVariable { Name = "PATH", Value = "C:\\" } },
                ClusterInfos = new MachineFullClusterInfos { IsClustered = BOOLEAN.True, State = ClusterState.NotRunning, VMName = "vm1",
                    Resources = new[] { new MachineFullClusterResource { Name = "R", OwnerGroup = "G" } } },
            };
            general.AddError("E");
            var ad = new ADContentElement
            {
                AD = "corp", Date = "D", DNSRoot = "corp.test",
                OUs = new[] { new ADContentElementOU { objectGUID = "O", distinguishedName = "OU=o", Name = "o" } },
                DeletedObjects = new[] { new ADContentElementDeletedObject { objectGUID = "X", whenChanged = new DateTime(2024, 1, 2) } },
                Users = new[] { new ADContentElementUser { objectGUID = "U", Name = "u", Enabled = BOOLEAN.False,
                    ADAttributes = new[] { new ADContentElementUserADAttribute { name = "mail", Value = "u@corp.test" } } } },
                Groups = new[] { new ADContentElementGroup { objectGUID = "G", Name = "g" } },
                Memberships = new[] { new ADContentElementMembership { groupGUID = "G", memberGUID = "U" } },
            };
            // Diskspace 1L << 40 is 1099511627776, which is beyond an int.
            var vm = new VMStateElementVM { BiosGuid = "B", computerName = "vm1", hostName = "H", VirtualMachineState = "Running", Info = new VMStateElementVMInfo
            {
                Hypervisor = "Hyper-V", OS_System = "W", RAM = 4096, VCPU = 4,
                Disks = new List<VMStateElementVMInfoDisk> { new VMStateElementVMInfoDisk { Name = "disk0", Diskspace = 1L << 40 } },
                Miscellaneous = new List<Miscellaneous> { new Miscellaneous { Key = "k", Value = "v" } },
            } };
            var machine = new Machine
            {
                Filescan = new byte[] { 1, 2 }, AD = ad, VMM = new VMStateElement { Date = "D", VMlist = new List<VMStateElementVM> { vm } }, General = general,
                SharePoint = new[] { new MachineSite { URL = "http://sp", Users = new[] { new MachineSiteUser { LoginName = "l", Sid = "S" } } } },
                Errors = new MachineError { Name = "SRV", Domain = "D", Errors = new[] { "e" } },
            };
            // The second, empty Machine is written as well, so a machine with no parts must still
            // pass as IV.
            return new InventoryData
            {
                stamp = DateTime.Now, file = "SolraLix.exe", host = "SCHEMAFULL", username = "D\\u",
                ExtensionList = new List<InventoryData.Extension> { new InventoryData.Extension { Name = "SolraLix", Version = "1.0" } },
                Machines = new InventoryDataMachines { Machine = new[] { machine, new Machine() } },
            };
        }
    }
}
