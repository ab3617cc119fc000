using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Tools;
using Xunit;

namespace SolraLix.Tests
{
    /// <summary>Tools' calls to outside programs and services, against the stand-ins of stubs/.</summary>
    public class ToolsCallsTests : IClassFixture<InventoryServer>
    {
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly InventoryServer server;

        public ToolsCallsTests(InventoryServer server)
        {
            this.server = server;
            // The outside programs' stand-ins go where the code looks: the execution path and PS\PSTools in it.
            string stubs = bin;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            stubs = Path.Combine(stubs, "stubs", "OutsidePrograms");
            Directory.CreateDirectory(Path.Combine(bin, "PS", "PSTools"));
            // xUnit runs this constructor before every test, so each copy overwrites the file that
            // an earlier test left behind.
            File.Copy(Path.Combine(stubs, "PsExec.exe"), Path.Combine(bin, "PS", "PSTools", "PsExec.exe"), true);
            foreach (string name in new[] { "CPL24ScriptInventory.exe", "plink.exe" }) File.Copy(Path.Combine(stubs, name), Path.Combine(bin, name), true);
            // The non-ASCII text shows whether a download decodes UTF-8. The empty file is
            // DownloadFile's empty-answer case.
            File.WriteAllText(Path.Combine(server.Folder, "a.txt"), "äpfel");
            File.WriteAllText(Path.Combine(server.Folder, "empty.txt"), "");
        }

        /// <summary>Runs the call with the setting, the environment variable and the current folder set.</summary>
        private static T With<T>(string setting, string value, Func<T> call, string variable = null, string content = null, string folder = null)
        {
            // The old values are taken before anything changes, so the finally block can put them
            // back even when the call throws.
            string old = Environment.CurrentDirectory, oldContent = variable == null ? null : Environment.GetEnvironmentVariable(variable);
            AppConfig.setUseMyIni();
            AppConfig.AddOrUpdate(setting, value);
            if (variable != null) Environment.SetEnvironmentVariable(variable, content);
            // A null folder keeps the current one.
            Environment.CurrentDirectory = folder ?? old;
            try { return call(); }
            finally
            {
                // Removing the override leaves later tests with the app.config value again.
                AppConfig.remoteKVP(setting);
                // Setting a variable to null removes it, so a variable that was unset before is
                // unset again.
                if (variable != null) Environment.SetEnvironmentVariable(variable, oldContent);
                Environment.CurrentDirectory = old;
            }
        }

        /// <summary>The messages logged during the call.</summary>
        private static string[] Logged(Action call)
        {
            // An appender on the root logger sees the messages of every logger. It is removed in
            // finally so that no later test feeds it.
            var memory = new log4net.Appender.MemoryAppender();
            var root = ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root;
            root.AddAppender(memory);
            try { call(); }
            finally { root.RemoveAppender(memory); }
            return memory.GetEvents().Select(e => e.RenderedMessage).ToArray();
        }

        private static string Shell(string command)
        {
            // The command goes inside double quotes, so it must contain none of its own. The
            // commands here use single quotes only.
            var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read to the end before waiting, because a child that fills the pipe would
            // otherwise never exit.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void SmsSendsToEachNumberAndChargesTheBalance()
        {
            With("SMSBaseUrl", server.Url + "rest/", () =>
            {
                var sms = new SMS("tok");
                double before = sms.getBalance();
                // The blank number gets no result at all, while 12ab gets a rejected one. Four
                // numbers therefore give three results.
                SMSResult[] sent = sms.sendSMS("hello", "4917012345", " ", "12ab", "+4917054321");
                Assert.Equal("4917012345:True 12ab:False +4917054321:True", string.Join(" ", sent.Select(r => r.To + ":" + r.Accepted)));
                Assert.Equal(32, sent[0].MessageID.Length);
                // The balance drops by one per accepted message: two accepted, so 2.
                Assert.Equal(before - 2, sms.getBalance());
                // When every number is blank, the result is null, not an empty array.
                Assert.Null(sms.sendSMS("hello", " "));
                return 0;
            });
        }

        [Theory]
        [InlineData("SolraLix", "from=SolraLix to=[4917012345] text=hi & <you>")]
        [InlineData(" ", "from= to=[4917012345] text=hi & <you>")]
        public void SmsSendsTheSenderIdOnlyWhenSet(string senderId, string told)
        {
            // A blank SenderID sends an empty from. The text is recorded as given, with & and <>
            // unchanged.
            Assert.StartsWith("POST message -> " + told, With("SMSBaseUrl", server.Url + "rest/", () => With("SenderID", senderId, () =>
                server.Told(() => new SMS("tok").sendSMS("hi & <you>", "4917012345")))));
        }

        [Theory]
        [InlineData("tok", true)]
        [InlineData("other", false)]
        public void SmsAuthorizesWithTheBearerToken(string token, bool accepted)
        {
            Exception e = null;
            // Record.Exception keeps the call's exception, so a wrong token shows both as a thrown
            // error and as the server's refusal.
            string told = With("SMSBaseUrl", server.Url + "rest/", () => server.Told(() => e = Record.Exception(() => new SMS(token).getBalance())));
            Assert.Equal(accepted, e == null);
            Assert.Equal(!accepted, told == "GET account/balance -> refused");
        }

        [Fact]
        public async Task DownloadFetchesStreamsAndStringsAndPosts()
        {
            var uri = new Uri(server.Url + "a.txt");
            using (var stream = await Download.DownloadStreamAsync(uri)) Assert.Equal("äpfel", new StreamReader(stream).ReadToEnd());
            Assert.Equal("äpfel", await Download.DownloadStringAsync(uri));
            Assert.Equal("äpfel", await Download.DownloadString2Async(uri, encoding: Encoding.UTF8));
            // An error status: null from DownloadStringAsync, the body from DownloadString2Async.
            Assert.Null(await Download.DownloadStringAsync(new Uri(server.Url + "none.txt")));
            Assert.Equal("not found", await Download.DownloadString2Async(new Uri(server.Url + "none.txt")));
            Assert.Equal("<x>ä</x>", Download.PostString(new Uri(server.Url + "echo"), "<x>ä</x>", null, null, "text/xml"));
            // Form encoding turns the space into +.
            Assert.Equal("a=1&b=x+y", Download.PostNamedValueCollection(new Uri(server.Url + "echo"), new Dictionary<string, string> { { "a", "1" }, { "b", "x y" } }));
        }

        [Theory]
        [InlineData("a.txt", true, "äpfel")]
        [InlineData("empty.txt", false, "kept")]
        [InlineData("none.txt", false, "kept")]
        public void DownloadFileWritesOnlyANonEmptyAnswer(string name, bool written, string content)
        {
            string file = Path.Combine(server.Folder, "got", name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The file holds "kept" beforehand, so the test can tell whether DownloadFile wrote to
            // it.
            File.WriteAllText(file, "kept");
            // An empty answer and a not-found answer both return false and leave the file
            // untouched.
            Assert.Equal(written, Download.DownloadFile(server.Url + name, file));
            Assert.Equal(content, File.ReadAllText(file));
        }

        /// <summary>Update.dat's lines: savepath|url, [@file] stands for the text of that file in the execution path.</summary>
        [Theory]
        [InlineData(@"send\update\1.txt|[@send-url.txt]a.txt", "1.txt")]
        [InlineData(@"send\update\[@data\send\name.txt]|[@send-url.txt]a.txt", "a.txt")]
        [InlineData(@"send\update\2.txt|[@send-url.txt][@data\send\name.txt]", "2.txt")]
        [InlineData(@"#send\update\1.txt|[@send-url.txt]a.txt", null)]
        [InlineData(@"send\update\1.txt|[@send-url.txt]a.txt|x", null)]
        public void UpdateFetchesWhatUpdateDatNames(string line, string saved)
        {
            // The URL file ends in CRLF. The fetch still hits server.Url + a.txt, so the line
            // break is dropped when [@send-url.txt] is substituted.
            File.WriteAllText(Path.Combine(bin, "send-url.txt"), server.Url + "\r\n");
            // A comment line and a blank line come before the entry and must be skipped. A line
            // starting with # or holding a third field saves nothing.
            File.WriteAllText(Path.Combine(bin, "send-update.dat"), "# the tests' Update.dat\r\n\r\n" + line + "\r\n");
            string folder = Path.Combine(bin, "send", "update");
            try
            {
                Update.UpdateFromUpdateDat("send-update.dat");
                Assert.Equal(saved == null ? "" : saved + ":äpfel", string.Join(" ", Directory.Exists(folder) ? Directory.GetFiles(folder).Select(f => Path.GetFileName(f) + ":" + File.ReadAllText(f)) : new string[0]));
            }
            finally
            {
                // The whole send folder is removed, but only when the update folder was created.
                if (Directory.Exists(folder)) Directory.Delete(Path.Combine(bin, "send"), true);
            }
        }

        [Fact]
        public void UpdateRunsOnItsTimer()
        {
            File.WriteAllText(Path.Combine(bin, "send-url.txt"), server.Url);
            File.WriteAllText(Path.Combine(bin, "send-timer.dat"), @"send\update\timer.txt|[@send-url.txt]a.txt");
            string file = Path.Combine(bin, "send", "update", "timer.txt");
            using (var update = new Update(3600, "send-timer.dat"))
            {
                update.Start();
                // Polls up to 200 × 50 ms = 10 s for the first run's file.
                for (int i = 0; i < 200 && !File.Exists(file); i++) Thread.Sleep(50);
                // Waits for a run still in progress before Dispose.
                update.WaitForFinish(10000);
            }
            Assert.Equal("äpfel", File.ReadAllText(file));
            Directory.Delete(Path.Combine(bin, "send"), true);
        }

        /// <summary>Mono finds a bare program name in the current folder or on PATH, not in WorkingDirectory.</summary>
        [Theory]
        [InlineData("7", true, 7)]
        [InlineData("7", false, -20000)]
        public void StartCPL24ScriptInventoryGivesItsExitCode(string code, bool found, int exitCode)
        {
            Assert.Equal(exitCode, With("unused", null, Exec.StartCPL24ScriptInventory, "SOLRALIX_CPL24_EXIT", code, found ? bin : server.Folder));
        }

        /// <summary>
        /// The stand-in prints the arguments as Mono splits the command line: by shell rules, so the
        /// computer's \\ arrives as \ (Windows would hand on \\PC01).
        /// </summary>
        [Theory]
        [InlineData("scan.exe", "PC01", null, @"[/accepteula][-d][-s][-c][-v][..\..\scan.exe][\PC01]")]
        [InlineData(@"a b\scan.exe", "PC01", "-i 2", @"[/accepteula][-d][-s][-c][-v][..\..\a b\scan.exe][\PC01][-i][2]")]
        [InlineData("sc\"an.exe", "PC01", null, "")]
        public void PsExecGetsTheFileQuotedAndScanparamsUnquoted(string file, string computer, string scanparams, string printed)
        {
            string[] logged = Logged(() => With("scanparams", scanparams, () => { Exec.StartCPL24ScriptInventoryVIAPsExec(file, computer); return 0; }));
            Assert.Equal(printed, string.Concat(logged.Where(l => l.StartsWith("["))));
            // A file name with a double quote starts nothing, so it prints no arguments and logs
            // no exit code.
            Assert.Equal(printed != "", logged.Any(l => l.StartsWith("ExitCode: 0")));
        }

        /// <summary>plink.exe hands on to Debian's plink, against an SSH server on 127.0.0.1 started here.</summary>
        [Fact]
        public void PLinkGivesTheCommandsOutputOrNull()
        {
            // A fresh random password and a free port on every run.
            string dir = Path.Combine(server.Folder, "ssh"), password = Guid.NewGuid().ToString("N"), port = InventoryServer.FreePort().ToString();
            Directory.CreateDirectory(dir);
            // A machine's own account of that name stays: only an account added here is removed.
            bool added = Shell("id solralix >/dev/null 2>&1 || { useradd -M -d / -s /bin/sh solralix && echo added; }") != "";
            // The host key has an empty passphrase. sshd refuses to start without /run/sshd.
            Shell("ssh-keygen -q -t ed25519 -N '' -f " + dir + "/key; echo solralix:" + password + " | chpasswd; mkdir -p /run/sshd");
            // The server listens on loopback only and admits only this account. With PAM off, it
            // checks the password that chpasswd set.
            File.WriteAllText(dir + "/config", "Port " + port + "\nListenAddress 127.0.0.1\nHostKey " + dir + "/key\nPidFile " + dir + "/pid\n" +
                "UsePAM no\nPasswordAuthentication yes\nKbdInteractiveAuthentication no\nAllowUsers solralix\n");
            // -D keeps sshd in the foreground as this process, so Kill stops it.
            var sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -f " + dir + "/config") { UseShellExecute = false });
            try
            {
                // Waits up to 100 × 100 ms = 10 s until the port accepts connections.
                for (int i = 0; i < 100; i++, Thread.Sleep(100)) try { new TcpClient("127.0.0.1", int.Parse(port)).Close(); break; } catch (SocketException) { }
                var plink = new PLink(password, "solralix@127.0.0.1");
                // ssh-keygen -l prints the size, then the SHA256 fingerprint, and so on. Field 1
                // pins the host key, so plink asks nothing.
                string options = "-P " + port + " -hostkey " + Shell("ssh-keygen -lf " + dir + "/key.pub -E sha256").Split(' ')[1];
                // Each output line arrives ending in CRLF.
                Assert.Equal("hello\r\nsolralix\r\n", With("unused", null, () => plink.getInfo("echo hello; id -un"), "SOLRALIX_PLINK_OPTIONS", options, bin));
                // A non-zero exit status gives null.
                Assert.Null(With("unused", null, () => plink.getInfo("exit 3"), "SOLRALIX_PLINK_OPTIONS", options, bin));
                // The password is on no command line that ps shows.
                Assert.DoesNotContain(password, With("unused", null, () => plink.getInfo("ps -eo args"), "SOLRALIX_PLINK_OPTIONS", options, bin));
                // More error output than a pipe holds does not block the command.
                var flood = Task.Run(() => With("unused", null, () => plink.getInfo("head -c 200000 /dev/zero >&2; echo done"), "SOLRALIX_PLINK_OPTIONS", options, bin));
                Assert.True(flood.Wait(30000), "plink blocked on its error output");
                Assert.Equal("done\r\n", flood.Result);
            }
            finally
            {
                // Always stops sshd, but removes the account only if this test added it.
                sshd.Kill();
                if (added) Shell("userdel solralix");
            }
        }
    }
}
