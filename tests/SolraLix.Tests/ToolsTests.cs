using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Tools;
using Xunit;

namespace SolraLix.Tests
{
    public class ToolsTests
    {
        /// <summary>
        /// The test data lies under the bin folder, in data/tools.
        /// </summary>
        internal static string Data(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "tools", name);

        static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ToolsTests-" + Guid.NewGuid().ToString("N"))).FullName;

        static KeyValuePair<string, string> Kv(string k, string v) => new KeyValuePair<string, string>(k, v);

        // ---- settings ----

        [Fact]
        public void AppConfig_AddOrUpdateOverridesAppConfigUntilRemoved()
        {
            AppConfig.setUseMyIni();
            Assert.Equal("from app.config", AppConfig.getStringValue("ToolsTestString"));
            try
            {
                AppConfig.AddOrUpdate("ToolsTestString", "set");
                Assert.Equal("set", AppConfig.getStringValue("ToolsTestString"));
            }
            finally { AppConfig.remoteKVP("ToolsTestString"); }
            Assert.Equal("from app.config", AppConfig.getStringValue("ToolsTestString"));
        }

        [Theory]
        [InlineData("ToolsTestInt", 42, true)]
        [InlineData("ToolsTestBad", 7, false)]
        [InlineData("ToolsTestMissing", 7, false)]
        public void AppConfig_GetIntValueDefaultsOrRaises(string key, int expected, bool valid)
        {
            // With a default given, a bad value and a missing key both give 7. Without one, both
            // raise an ArgumentException naming the key.
            Assert.Equal(expected, AppConfig.getIntValue(key, 7));
            if (valid) Assert.Equal(expected, AppConfig.getIntValue(key));
            else Assert.Contains(key, Assert.Throws<ArgumentException>(() => AppConfig.getIntValue(key)).Message);
        }

        [Fact]
        public void AppConfig_UseMyIniReadsMyIniOverConfig()
        {
            // A fresh domain: AppConfig loads my.ini once, on first use, when UseMyINI is true in its config.
            var config = Path.GetTempFileName();
            // The fourth field is empty: a key written as "# Greeting" finds no value.
            Assert.Equal("from my.ini|a=b|from config||added", Isolated.Run(i => i.MyIni(Data("my.ini")), config));
            File.Delete(config);
        }

        [Fact]
        public void ServiceConfig_ReadsConnectionsAndWritesSampleForMissingName()
        {
            var config = Path.GetTempFileName();
            // Missing is asked for twice and gives null both times. Afterwards, the config file
            // holds a sample entry for OracleReferenceSystem.
            var r = Isolated.Run(i => i.Service(), config);
            Assert.Equal("Data Source=inv|Inv|Inv|null|null", r);
            var added = XDocument.Load(config).Descendants("add").Single(e => (string)e.Attribute("name") == "OracleReferenceSystem");
            Assert.Equal("Data Source=DEV;User Id=DC;Password=<password>;", (string)added.Attribute("connectionString"));
            File.Delete(config);
        }

        /// <summary>Runs AppConfig and ServiceConfig in a domain of their own, with a copy of domain.config.</summary>
        public class Isolated : MarshalByRefObject
        {
            public static string Run(Func<Isolated, string> job, string config)
            {
                File.Copy(Data("domain.config"), config, true);
                var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
                // Left loaded: a Thread.Abort (NetworkShare's timeout) after an AppDomain.Unload
                // crashes Mono now and then.
                var domain = AppDomain.CreateDomain("ToolsIsolated", null, setup);
                // Isolated is a MarshalByRefObject, so the job's calls run inside the new domain
                // and only the string comes back.
                return job((Isolated)domain.CreateInstanceAndUnwrap(typeof(Isolated).Assembly.FullName, typeof(Isolated).FullName));
            }

            public string MyIni(string ini)
            {
                // Set before first use, so the one-time load reads this file.
                AppConfig.MyINIFileName = ini;
                // A value added before the first read leaves my.ini to be loaded all the same.
                AppConfig.AddOrUpdate("Added", "added");
                return string.Join("|", AppConfig.getStringValue("Greeting"), AppConfig.getStringValue("Pair"),
                    AppConfig.getStringValue("Kept"), AppConfig.getStringValue("# Greeting"), AppConfig.getStringValue("Added"));
            }

            public string Service()
            {
                return string.Join("|", ServiceConfig.GetConnectionStringByName("Inv"), ServiceConfig.GetConnectionSettingByName(null).Name,
                    string.Join(",", ServiceConfig.ListDBConnections()), ServiceConfig.GetConnectionStringByName("Missing") ?? "null",
                    ServiceConfig.GetConnectionStringByName("Missing") ?? "null");
            }
        }

        [Theory]
        [InlineData("default.config", "new-default")]
        [InlineData(null, "old-default")]
        public void ConfigMerger_MergeKeepsShippedDefaultsAndCustomValues(string defaults, string server)
        {
            // With no defaults file, Server keeps old-default. With default.config, it becomes
            // new-default.
            var doc = ConfigMerger.Merge(Data("merge.config"), Data("custom.config"), defaults == null ? null : Data(defaults));
            AssertMerged(doc, server);
            // For configSections, the custom type wins for "other" and the shipped type wins for
            // "log4net".
            Assert.Equal("Custom.Other", doc.SelectSingleNode("/configuration/configSections/section[@name='other']/@type").Value);
            Assert.Equal("Shipped.Log", doc.SelectSingleNode("/configuration/configSections/section[@name='log4net']/@type").Value);
        }

        [Fact]
        public void ConfigMerger_MergeSettingsMatchesAppSettingsByKey()
        {
            // A custom Server of old-default gives way to new-default when default.config is
            // given. Mine survives because the shipped file lacks it.
            var custom = new Dictionary<string, string> { { "Port", "8080" }, { "Server", "old-default" }, { "Mine", "custom" } };
            AssertMerged(ConfigMerger.MergeSettings(Data("merge.config"), custom, Data("default.config")), "new-default");
            string conn = "Data Source=\"a&b\";Password=<x>";
            // Quotes, & and <> in a value come back unchanged after the XML round trip.
            Assert.Equal(conn, ConfigMerger.MergeSettings(null, new Dictionary<string, string> { { "Conn", conn } }).SelectSingleNode("//add/@value").Value);
        }

        static void AssertMerged(XmlDocument doc, string server)
        {
            var settings = doc.SelectNodes("/configuration/appSettings/add").Cast<XmlElement>().Select(e => e.GetAttribute("key") + "=" + e.GetAttribute("value"));
            // The order is part of the result: shipped keys first, then custom ones, with Added
            // from the shipped file last.
            Assert.Equal(new[] { "Server=" + server, "Mine=custom", "Port=8080", "Added=shipped" }, settings);
        }

        [Fact]
        public void PropDat_ReadAddRemoveWrite()
        {
            var file = Environment.ExpandEnvironmentVariables("%WINDIR%/cpl24prop.dat");
            File.WriteAllLines(file, new[] { "A=1", "", "B=2" });
            AppConfig.setUseMyIni();
            AppConfig.AddOrUpdate("B", "2");
            try
            {
                var dat = new PropDat();
                dat.Read();
                dat.Add("C", "3");
                // true also drops B from AppConfig, as the null read further down shows.
                dat.Remove("B", "2", true);
                dat.Write();
                // The blank line does not survive Write.
                Assert.Equal(new[] { "A=1", "C=3" }, File.ReadAllLines(file));
                Assert.Null(AppConfig.getStringValue("B"));
                dat.RemoveAll(false);
                dat.Write();
                Assert.Empty(File.ReadAllLines(file));
            }
            finally { File.Delete(file); AppConfig.remoteKVP("B"); }
        }

        [Theory]
        [InlineData("true", true)]
        [InlineData("yes", false)]
        [InlineData(null, false)]
        public void ICP_IsICPOnlyWhenSettingIsTrue(string value, bool expected)
        {
            AppConfig.setUseMyIni();
            try
            {
                // A null row leaves the setting unset.
                if (value != null) AppConfig.AddOrUpdate("ICP_DEPLOYMENT", value);
                Assert.Equal(expected, ICP.isICP());
            }
            finally { AppConfig.remoteKVP("ICP_DEPLOYMENT"); }
        }

        // ---- secrets ----

        [Fact]
        public void DataProtection_ProtectsToFileAndBack()
        {
            var file = Path.GetTempFileName();
            try
            {
                var dp = new DataProtection<string, string>();
                // The entry with a null key is dropped, not stored.
                dp.Protect(file, Kv("user", "u1"), Kv(null, "dropped"), Kv("pwd", "s3cret"));
                Assert.DoesNotContain("s3cret", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
                Assert.Equal(new[] { Kv("user", "u1"), Kv("pwd", "s3cret") }, dp.Unprotect(file));
                // A DataProtection made with other bytes cannot read the file and gives null
                // instead of throwing.
                Assert.Null(new DataProtection<string, string>(new byte[] { 9, 9 }).Unprotect(file));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void DataProtection_FailuresGiveNull()
        {
            var dp = new DataProtection<string, string>();
            Assert.Null(dp.Unprotect(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())));
            // Protecting a duplicate key and unprotecting the result gives null.
            Assert.Null(dp.Unprotect(dp.Protect(Kv("a", "1"), Kv("a", "2"))));
        }

        [Theory]
        [InlineData(16, GeneratePassword.simple)]
        [InlineData(0, GeneratePassword.nerdy)]
        public void GeneratePassword_UsesOnlyAllowedChars(int length, string allowed)
        {
            var pwd = GeneratePassword.GenerateRandomString(length, allowed);
            // Length 0 gives an empty string.
            Assert.Equal(length, pwd.Length);
            Assert.All(pwd, c => Assert.Contains(c, allowed));
            // An empty alphabet raises DivideByZeroException, not ArgumentException.
            Assert.Throws<DivideByZeroException>(() => GeneratePassword.GenerateRandomString(1, ""));
        }

        [Theory]
        [InlineData("ä", "33E6D73FEE82904C8D7AFB78DE1154D1E8DC2A0EDB08120E63DF5B9385C2D9CC", "8499C2DEFF77ABF051D5579ECDB43D53")]
        public void Crypto_HashesUtf8AsUpperHex(string text, string sha256, string md5)
        {
            Assert.Equal(sha256, Crypto.DoHash(text));
            Assert.Equal(md5, Crypto.DoMd5Hash(text));
        }

        [Theory]
        [InlineData(StoreLocation.CurrentUser)]
        [InlineData(StoreLocation.LocalMachine)]
        public void Crypto_SignsWithStoreCertFoundByThumbprint(StoreLocation location)
        {
            using (var cert = new StoreCert(location))
            {
                // A lower-case thumbprint still finds the certificate.
                var sig = Crypto.Sign("<inv/>", cert.Cert.Thumbprint.ToLowerInvariant());
                var pub = (RSACryptoServiceProvider)cert.Cert.PublicKey.Key;
                Assert.True(Crypto.Verify("<inv/>", sig, pub));
                // One added space breaks the signature, so the text is signed as bytes, not as
                // XML.
                Assert.False(Crypto.Verify("<inv />", sig, pub));
            }
        }

        [Fact]
        public void Crypto_EncryptsAndDecryptsStreamsWithStoreCert()
        {
            var text = new string('x', 1000) + "ende";
            using (var cert = new StoreCert(StoreLocation.CurrentUser))
            {
                var enc = new MemoryStream();
                Crypto.Encrypt(new MemoryStream(Encoding.UTF8.GetBytes(text)), enc, cert.Cert.Thumbprint);
                var sealedBytes = enc.ToArray();
                // The sealed stream starts with two Int32 lengths, 256 and then 16.
                Assert.Equal(256, BitConverter.ToInt32(sealedBytes, 0));
                Assert.Equal(16, BitConverter.ToInt32(sealedBytes, 4));
                var dec = new MemoryStream();
                Crypto.Decrypt(new MemoryStream(sealedBytes), dec, cert.Cert.Thumbprint);
                Assert.Equal(text, Encoding.UTF8.GetString(dec.ToArray()));
            }
        }

        [Fact]
        public void Crypto_SelfCertComesFromAuthenticodeSignature()
        {
            // signed.dll: an empty library signed with tools.pfx by Mono's signcode.
            var signed = Crypto.GetX509Certificate2FromSignedAssembly(Assembly.LoadFile(Data("signed.dll")));
            Assert.Equal(new X509Certificate2(Data("tools.pfx"), "").Thumbprint, signed.Thumbprint);
            // The unsigned Tools assembly gives null.
            Assert.Null(Crypto.GetX509Certificate2FromSignedAssembly(typeof(Crypto).Assembly));
        }

        /// <summary>tools.pfx (self-signed, no password) in Mono's My store of a location, with its key and trusted.</summary>
        sealed class StoreCert : IDisposable
        {
            /// <summary>
            /// Exportable lets the private key parameters be copied into the key container.
            /// </summary>
            public readonly X509Certificate2 Cert = new X509Certificate2(Data("tools.pfx"), "", X509KeyStorageFlags.Exportable);
            readonly X509Store store;
            readonly RSACryptoServiceProvider key;
            readonly string trust = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/.mono/new-certs/Trust/";

            public StoreCert(StoreLocation location)
            {
                // Mono finds a store certificate's private key in the key container named after
                // the SHA-256 of its tbsCertificate.
                var raw = Cert.RawData;
                // In DER, the certificate starts with 30 82 and a two-byte length. tbsCertificate
                // follows at offset 4 with the same kind of header, so its size is raw[6..7] + 4,
                // e.g. 0x01F3 gives 503 bytes. This holds only when both lengths take the two-byte
                // form.
                var tbs = new byte[(raw[6] << 8 | raw[7]) + 4];
                Array.Copy(raw, 4, tbs, 0, tbs.Length);
                var csp = new CspParameters { KeyContainerName = BitConverter.ToString(SHA256.Create().ComputeHash(tbs)).Replace("-", "") };
                if (location == StoreLocation.LocalMachine) csp.Flags = CspProviderFlags.UseMachineKeyStore;
                key = new RSACryptoServiceProvider(csp);
                key.ImportParameters(((RSA)Cert.PrivateKey).ExportParameters(true));
                // Persisting keeps the key in the container for the store lookup. Dispose switches
                // persistence off and clears the key so it is deleted.
                key.PersistKeyInCsp = true;
                new X509Store(StoreName.My, StoreLocation.CurrentUser).Open(OpenFlags.ReadWrite); // FindCerts opens it first
                store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadWrite);
                store.Add(Cert);
                // FindCerts takes valid certificates only: Mono trusts roots in new-certs/Trust,
                // named by OpenSSL subject hash.
                Directory.CreateDirectory(trust);
                trust += "4a5057b4.0";
                // A PEM file: base64 in 76-character lines between the BEGIN and END lines.
                File.WriteAllText(trust, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(raw, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            }

            public void Dispose()
            {
                // Undoes each step of the constructor.
                store.Remove(Cert);
                store.Close();
                key.PersistKeyInCsp = false;
                key.Clear();
                File.Delete(trust);
            }
        }

        // ---- data ----

        [Fact]
        public void GZip_ZipsAndUnzipsTextAndFiles()
        {
            var text = "Inventar äöü " + new string('z', 5000);
            var zipped = GZip.Zip(text);
            // 1f 8b is the gzip signature. 5000 repeated z's must squeeze below 200 bytes.
            Assert.Equal(new byte[] { 0x1f, 0x8b }, zipped.Take(2));
            Assert.True(zipped.Length < 200);
            Assert.Equal(text, GZip.Unzip(zipped));
            var file = Path.GetTempFileName();
            File.WriteAllText(file, text);
            // An immutable file may be read, but not opened for writing, even by root.
            System.Diagnostics.Process.Start("chattr", "+i " + file).WaitForExit();
            try { Assert.Equal(text, GZip.Unzip(GZip.GetZippedBytesFromFile(file))); }
            finally { System.Diagnostics.Process.Start("chattr", "-i " + file).WaitForExit(); }
            File.Delete(file);
            // A missing file raises FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => GZip.GetZippedBytesFromFile(file));
        }

        [Fact]
        public void StreamTools_ReadsWholeStream()
        {
            // 40000 bytes cycling through 0–255, so a short or out-of-order read would show.
            var bytes = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
            Assert.Equal(bytes, StreamTools.StreamToByteArray(new MemoryStream(bytes)));
        }

        [Fact]
        public void DateTimeTools_FormatsAndParses()
        {
            var date = new DateTime(2021, 3, 4, 5, 6, 7);
            // A date of unspecified kind keeps its clock time; nothing is converted.
            Assert.Equal("2021-03-04 05:06:07", DateTimeTools.DateTimeToUTCString(date));
            Assert.Equal("2021-03-04 05:06:07", DateTimeTools.DateTimeToUTCString((DateTime?)date));
            // Null gives an empty string.
            Assert.Equal("", DateTimeTools.DateTimeToUTCString(null));
            Assert.Matches(@"^2021-03-04T05:06:07[+-]\d\d:\d\d$", DateTimeTools.DateTimeToXMLString(date));
            Assert.Equal(date, DateTimeTools.XMLStringToDateTime(DateTimeTools.DateTimeToXMLString(date)));
            var parsed = DateTimeTools.XMLStringToDateTime("2021-03-04T10:00:00+02:00");
            // The offset is dropped and the clock time kept: 10:00+02:00 becomes 10:00 of
            // unspecified kind.
            Assert.Equal(new DateTime(2021, 3, 4, 10, 0, 0), parsed);
            Assert.Equal(DateTimeKind.Unspecified, parsed.Kind);
        }

        [Theory]
        [InlineData(1023L, 0, "1023 B")]
        [InlineData(1024L, 0, "1 KiB")]
        [InlineData(5L << 30, 2, "5 GiB")]
        [InlineData(long.MaxValue, 1, "8 EiB")]
        [InlineData(-1L, 1, null)]
        public void ISOByte_UsesBinaryPrefixes(long number, int round, string expected)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // The invariant culture fixes the decimal separator in the output.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try { Assert.Equal(expected, ISOByte.getByteInISO(number, round)); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Theory]
        [InlineData("a=b=c", 1, "b=c")]
        [InlineData("abc", 5, "abc")]
        [InlineData("a=b", 2, "")]
        [InlineData("  ", 0, "")]
        public void IndexOf_SplitsAtFirstIndexer(string value, int index, string expected)
        {
            Assert.Equal(expected, IndexOf.DoIndexOf(value, '=', index));
        }

        [Theory]
        [InlineData("00112233-4455-6677-8899-AABBCCDDEEFF", "33221100-5544-7766-8899-AABBCCDDEEFF")]
        [InlineData("0011-22", "001122")]
        [InlineData(" ", null)]
        public void PrettyUUID_SwapsLeadingGroups(string uuid, string expected)
        {
            Assert.Equal(expected, PrettyUUID.ConvertToPrettyUUID(uuid));
        }

        [Theory]
        [InlineData("my.ini", new string[0], "\\my.ini")]
        [InlineData("data", new[] { "tools", "\\my.ini" }, "\\data\\tools\\my.ini")]
        [InlineData("\\data", new[] { "tools" }, "\\data\\tools")]
        [InlineData(null, new string[0], "\\")]
        public void PathTools_JoinsWithBackslashes(string file, string[] more, string expected)
        {
            // The base folder ends in a backslash, which is trimmed here. The parts are then
            // joined with backslashes, and a part's own leading backslash is not doubled.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            Assert.Equal(baseDir + expected, PathTools.getExecutionPath(file, more));
        }

        [Fact]
        public void XmlDocumentExtensions_CopiesToXDocument()
        {
            var doc = new XmlDocument();
            doc.LoadXml("<r xmlns='urn:t' a='1'><c>text</c></r>");
            var x = doc.ToXDocument();
            Assert.Equal("1", (string)x.Root.Attribute("a"));
            // The namespace survives the copy.
            Assert.Equal("text", (string)x.Root.Element(XName.Get("c", "urn:t")));
        }

        [Fact]
        public void Consumptions_SerializesToUtf8Xml()
        {
            var time = new DateTime(2021, 3, 4, 5, 6, 7);
            var item = new Tools.Consumption.ConsumptionsConsumptionItem { Id = "disk", Qty = 2.5m, QtyType = "GB", Grp1 = "g1", Time = time };
            var xml = Tools.Consumption.Consumptions.GetStringFromConsumptions(new Tools.Consumption.Consumptions
            {
                Consumption = new[] { new Tools.Consumption.ConsumptionsConsumption { Src = "host1", Item = new[] { item } } }
            });
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", xml);
            XNamespace ns = "http://www.schemas.example/Consumptions";
            var e = XDocument.Parse(xml).Root.Element(ns + "Consumption");
            Assert.Equal("host1", (string)e.Attribute("Src"));
            e = e.Element(ns + "Item");
            // Qty 2.5m appears as "2.5", and the Time property appears as the TimeStamp attribute
            // in XML date form.
            Assert.Equal("disk 2.5 GB g1 " + DateTimeTools.DateTimeToXMLString(time),
                string.Join(" ", new[] { "Id", "Qty", "QtyType", "Grp1", "TimeStamp" }.Select(a => (string)e.Attribute(a))));
        }

        // ---- network ----

        [Theory]
        [InlineData("127.0.0.0/30", null, null, "127.0.0.1 127.0.0.2")]
        [InlineData("127.0.0.0/255.255.255.252", null, null, "127.0.0.1 127.0.0.2")]
        [InlineData("127.0.0.7", null, null, "127.0.0.7")]
        [InlineData("127.0.0.4/31 127.0.0.5", null, null, "127.0.0.4 127.0.0.5 127.0.0.5")]
        [InlineData("127.0.0.0/29", "127.0.0.0/30", null, "127.0.0.3 127.0.0.4 127.0.0.5 127.0.0.6")]
        [InlineData("127.0.0.0/29", "127.0.0.0/30 127.0.0.5", "127.0.0.2 127.0.0.9", "127.0.0.2 127.0.0.3 127.0.0.4 127.0.0.6")]
        public void IPRange_ValidHostsLeaveOutBlacklistUnlessWhitelisted(string range, string black, string white, string expected)
        {
            Assert.Equal(expected, string.Join(" ", new IPRange(range, black, white).ValidHosts().Select(ip => ip.ToIpString())));
        }

        [Theory]
        [InlineData("127.0.0.6 127.0.0.9", null, "127.0.0.6")]
        [InlineData("127.0.0.9 127.0.0.10", null, null)]
        [InlineData("127.0.0.6", "127.0.0.6", null)]
        public void IPRange_ContainsFindsFirstCommonHost(string test, string poolBlack, string expected)
        {
            // The pool's hosts are .1 to .6. A blacklisted host counts as not shared.
            var pool = new IPRange("127.0.0.0/29", poolBlack);
            Assert.Equal(expected, IPRange.Contains_String(pool, new IPRange(test)));
            Assert.Equal(expected != null, IPRange.Contains(pool, new IPRange(test)));
        }

        [Fact]
        public void IpHelpers_ConvertBetweenTextAndNumbers()
        {
            Assert.Equal(0x7F000001u, "127.0.0.1".ParseIp());
            // A bare number is a prefix length: 24 gives 255.255.255.0.
            Assert.Equal(0xFFFFFF00u, "24".ParseIp());
            Assert.Equal("127.0.0.1", 0x7F000001u.ToIpString());
            Assert.Equal("255.255.255.0", 0xFFFFFF00u.ToIPAddress().ToString());
            // Each octet is padded to three digits: 01 becomes 001.
            Assert.Equal("127.000.000.001", "127.0.0.01".IpWithZeroPadding());
        }

        [Fact]
        public void NetworkShare_PathExistsFoundMissingAndTimeout()
        {
            var file = Path.GetTempFileName();
            // 1 means found, 0 missing, -1 timed out.
            Assert.Equal(1, NetworkShare.pathExists(file));
            Assert.Equal(1, NetworkShare.pathExists(new DirectoryInfo(Path.GetTempPath())));
            File.Delete(file);
            Assert.Equal(0, NetworkShare.pathExists(file));
            Assert.Equal(0, NetworkShare.pathExists(new DirectoryInfo(file)));
            // No share hangs here: a million "./" segments (about 0.2 s to normalise) make a slow
            // check. One call only: repeated Thread.Abort of check threads crashes Mono now and then.
            Assert.Equal(-1, NetworkShare.pathExists(new StringBuilder("/").Insert(1, "./", 1000000).ToString(), 20));
        }

        // ---- FileScanLib ----

        [Fact]
        public void FileScan_UnreachableDriveGoesToErrorLogWithRunTime()
        {
            // Under Mono "C:\" is a path relative to the current directory, which has no "C:"
            // folder: drive C is unreachable and no file is listed.
            var dir = TempDir();
            for (int run = 0; run < 2; run++)
                using (var scan = new FileScanLib.FileScanLib(dir + "/out.fs", false)) scan.Scan(run == 1, 'C');
            Assert.Empty(File.ReadAllLines(dir + "/out.fs"));
            var err = File.ReadAllLines(dir + "/out.fs.err.txt");
            // Two runs, the second with true, leave four error lines: the drive third and the run
            // time last.
            Assert.Equal(4, err.Length);
            Assert.Equal("C:\\", err[2]);
            Assert.Matches(@"^# RunTime \d\d:\d\d:\d\d\.\d\d$", err[3]);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FileScan_AFileItCannotReadLeavesTheRestOfItsFolderToBeScanned()
        {
            // Drive C is "C:" in the current directory; Mono lists it as "C:\" and reads it as "C:/".
            // Deep in it, a file of 250 a's has a full path longer than the system takes: its length
            // cannot be read.
            var dir = TempDir();
            // 19 folders of 200 characters take about 3820 characters beyond dir. Adding a
            // 254-character file name passes Linux's 4096-character path limit.
            string deep = Path.Combine(new[] { dir, "C:" }.Concat(Enumerable.Repeat(new string('d', 200), 19)).ToArray());
            Directory.CreateDirectory(deep + "/sub");
            File.WriteAllText(deep + "/sub/b.exe", "");
            // A link named C:\ makes Mono's listing resolve. The file is created by cd and a
            // relative name, since its full path is too long to pass.
            System.Diagnostics.Process.Start("sh", "-c \"ln -s C: '" + dir + "/C:\\' && cd " + deep + " && : > " + new string('a', 250) + ".exe\"").WaitForExit();
            string cwd = Environment.CurrentDirectory;
            try
            {
                // "C:" is relative, so the scan must run from dir. The old folder is restored in
                // finally.
                Environment.CurrentDirectory = dir;
                using (var scan = new FileScanLib.FileScanLib(dir + "/out.fs", false)) scan.Scan(false, 'C');
            }
            finally { Environment.CurrentDirectory = cwd; }
            // b.exe is listed with length 0, even though the unreadable file lies in the same
            // scan.
            Assert.StartsWith("b.exe\t0\t", Assert.Single(File.ReadAllLines(dir + "/out.fs")));
            Assert.EndsWith("aaa.exe", File.ReadAllLines(dir + "/out.fs.err.txt")[0]);
            // rm -rf, since Directory.Delete would have to name the over-long file by its full
            // path.
            System.Diagnostics.Process.Start("rm", "-rf " + dir).WaitForExit();
        }
    }
}
