using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GarreRia;
using Xunit;

namespace SolraLix.Tests
{
    /// <summary>The server stand-in of stubs/InventoryServer on a free loopback port; its request lines.</summary>
    public sealed class InventoryServer : IDisposable
    {
        internal const string Key = "s3cret", Client = "client-7";
        internal readonly string Url, Folder = Path.Combine(Path.GetTempPath(), "solralix-send-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public InventoryServer()
        {
            string port = FreePort().ToString();
            Url = "http://127.0.0.1:" + port + "/";
            Directory.CreateDirectory(Folder);
            process = Run(false, "--port", port, "--key", Key, "--client", Client, "--folder", Folder, "--files", Folder, "--sms-token", "tok", "--sms-balance", "10");
            // Waits for the server's first output line so no test starts before it is listening.
            Told(() => { });
        }

        internal static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal Process Run(bool wait, params string[] args)
        {
            // Each argument is quoted so a temp path with spaces stays one argument.
            var p = new Process { StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InventoryServer.exe"),
                string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true } };
            // Output arrives on another thread, hence the lock; a null Data marks the end of the
            // stream.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            if (wait) p.WaitForExit();
            return p;
        }

        /// <summary>Runs the call and returns the line the server told for it.</summary>
        internal string Told(Action call)
        {
            int before;
            // The count is taken before the call so an earlier line is never returned.
            lock (lines) before = lines.Count;
            call();
            // Polls up to 300 times every 50 ms, about 15 seconds, and returns the first line
            // added after the call; null if none arrives in time.
            for (int i = 0; i < 300; i++, Thread.Sleep(50)) lock (lines) if (lines.Count > before) return lines[before];
            return null;
        }

        public void Dispose()
        {
            process.Kill();
            Directory.Delete(Folder, true);
        }
    }

    public class TransferTests : IClassFixture<InventoryServer>
    {
        private readonly InventoryServer server;

        public TransferTests(InventoryServer server)
        {
            this.server = server;
        }

        [Fact]
        public void SendsTheCollectedInventoryToTheServer()
        {
            string login = Path.Combine(server.Folder, "login.dat");
            server.Run(true, "--write-login", login, "--key", InventoryServer.Key, "--client", InventoryServer.Client, "--url", server.Url);
            Program.ReadConfiguration(new Tools.Login(login));
            string file = Program.WriteInventory(new Collect().GetData());
            var c = Program.configuration;
            bool sent = false;
            string told = server.Told(() => sent = new FileTransfer.FileTransfer(c[ConfigurationStrings.PW], c[ConfigurationStrings.UN], c[ConfigurationStrings.TU]).transferFile(file));
            Assert.True(sent);
            // The told line ends with "-> OK " (6 characters) and then the path of the stored
            // copy.
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(told.Substring(told.IndexOf("-> OK ") + 6)));
        }

        [Theory]
        [InlineData(InventoryServer.Key, InventoryServer.Client, "a,b", true, "sendXMLData /a client=client-7 targets=[{0}b] -> OK")]
        [InlineData("wrong", InventoryServer.Client, "", false, "sendXMLData / client=client-7 targets=[] -> WRONG_KEY")]
        public void TheEnvelopeCarriesKeyClientAndTargetsAndOnlyOKCounts(string key, string client, string paths, bool ok, string told)
        {
            // For example, "a,b" becomes Url+"a",Url+"b", and an empty string becomes the bare
            // Url; {0} in the expected line is replaced with the Url.
            string targets = string.Join(",", paths.Split(',').Select(p => server.Url + p));
            File.WriteAllText(Path.Combine(server.Folder, "inv.xml"), "<inventory>ä</inventory>");
            // Starts opposite to the expected result, so the final check proves the call set it.
            bool sent = !ok;
            Assert.StartsWith(string.Format(told, server.Url), server.Told(() => sent = new FileTransfer.FileTransfer(key, client, targets).transferFile(Path.Combine(server.Folder, "inv.xml"))));
            Assert.Equal(ok, sent);
        }

        [Fact]
        public void ConnectionTestIsTrueOnlyWhenTheServerAnswersOK()
        {
            Assert.True(new FileTransfer.FileTransfer(InventoryServer.Key, InventoryServer.Client, server.Url).connectionTest());
            Assert.False(new FileTransfer.FileTransfer("wrong", InventoryServer.Client, server.Url).connectionTest());
            // A freshly freed port has no server behind it.
            Assert.False(new FileTransfer.FileTransfer(InventoryServer.Key, InventoryServer.Client, "http://127.0.0.1:" + InventoryServer.FreePort() + "/").connectionTest());
        }

        [Theory]
        [InlineData("https://127.0.0.1:1/a,https://127.0.0.1:1/b", true)]
        [InlineData("https://127.0.0.1:1/a,http://127.0.0.1:1/b", false)]
        public void HttpsRequiredRefusesEveryHttpTarget(string targets, bool accepted)
        {
            // With https required, a single http target makes the constructor throw.
            var e = Record.Exception(() => new FileTransfer.FileTransfer(InventoryServer.Key, InventoryServer.Client, targets, true));
            Assert.Equal(accepted, e == null);
        }

        /// <summary>data/send/login.dat holds s3cret, client-7, http://127.0.0.1:8731/inventory in this order.</summary>
        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        public void LoginReadsPasswordClientAndTargetInThisOrder(int count)
        {
            string file = Path.Combine(server.Folder, "short-login.dat");
            File.WriteAllLines(file, File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data/send/login.dat")).Take(count));
            var login = new Tools.Login(file);
            // With one line, even the password and client stay null.
            Assert.Equal(count > 1 ? "s3cret" : null, login.getPassword());
            Assert.Equal(count > 1 ? "client-7" : null, login.getKlientID());
            Assert.Equal(count > 2 ? "http://127.0.0.1:8731/inventory" : null, login.getTarget());
            Assert.Equal(count < 3, login.NullFieldsInInstance());
        }
    }
}
