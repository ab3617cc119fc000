using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using GarreRia;
using Log.Data;
using SolraLix;
using Xunit;

namespace SolraLix.Tests
{
    /// <summary>
    /// The console offers a set-&lt;property&gt; command for each property here; the tests drive
    /// User, Secret, Port and Day this way.
    /// </summary>
    [Serializable]
    public class ConsoleSettings
    {
        [ICmd(Help = "the user")]
        public string User { get; set; }
        /// <summary>
        /// With HideChars, display prints stars in place of the value.
        /// ConsoleSavesAndReloadsItsSets checks that "hush" never shows.
        /// </summary>
        [ICmd(Help = "the secret", HideChars = true)]
        public string Secret { get; set; }
        public int Port { get; set; }
        public DayOfWeek Day { get; set; }

        /// <summary>
        /// The reset command is expected to land here: ConsoleSetsAreNumberedClonedAndDeleted looks
        /// for User reset on the set it was given on.
        /// </summary>
        public static void Reset(ConsoleSettings s) { s.User = "reset"; }
    }

    public class CoreTests
    {
        /// <summary>Runs the config console on piped input and returns what it printed.</summary>
        internal static string RunConsole<T>(string input) where T : new()
        {
            return RunConsole(() => new TuiBase<T>("Test").RunTUI(Console.In, Console.Out), input);
        }

        /// <summary>Runs a console with the input piped in and returns what it printed.</summary>
        internal static string RunConsole(Action console, string input)
        {
            // Console In and Out are process-wide, so they are restored in finally, even when the
            // console throws.
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            var output = new StringWriter();
            try
            {
                Console.SetIn(new StringReader(input));
                Console.SetOut(output);
                console();
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        [Fact]
        public void ConsoleSavesAndReloadsItsSets()
        {
            // With no saved file, the first run starts from scratch; the second run has to read
            // what this one saved.
            File.Delete(Tools.PathTools.getExecutionPath("SolraLix.Tests.pcfg"));
            string first = RunConsole<ConsoleSettings>("set-user alice\nset-secret hush\nset-port 8080\nset-day Friday\nsave\nexit\n");
            Assert.Contains("Welcome to the Test config TUI", first);

            string second = RunConsole<ConsoleSettings>("display\nexit\n");
            Assert.Matches(@"User\s+alice", second);
            // The line end after the stars makes the match fail if more or other characters follow
            // them.
            Assert.Matches(@"Secret\s+\*\*\*\*\r?\n", second);
            Assert.Matches(@"Port\s+8080", second);
            Assert.Matches(@"Day\s+Friday", second);
            Assert.DoesNotContain("hush", second);
        }

        [Fact]
        public void ConsoleEndsWithItsInput()
        {
            // The input has no exit. The wait turns a console that keeps reading after the end of
            // input into a failure instead of a hung test run.
            var console = Task.Run(() => RunConsole<ConsoleSettings>("display\n"));
            Assert.True(console.Wait(10000), "the console went on after its input ended");
            Assert.Contains("Set number", console.Result);
        }

        [Fact]
        public void ConsoleLeavesAConfigFileItCannotReadAsItIs()
        {
            string file = Tools.PathTools.getExecutionPath("SolraLix.Tests.pcfg");
            // This is not protected data, so the console has to report it and leave the file
            // untouched on save.
            File.WriteAllText(file, "no protected data");
            try
            {
                Assert.Contains("could not be read", RunConsole<ConsoleSettings>("set-user alice\nsave\nexit\n"));
                Assert.Equal("no protected data", File.ReadAllText(file));
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void ConsoleRejectsWhatItCannotUse()
        {
            // Each bad line must be reported while the console goes on: a missing argument, a
            // non-number for an int, an unknown enum name, and a missing set.
            string output = RunConsole<ConsoleSettings>("bogus\nset-port\nset-port many\nset-day Someday\nchangeset 7\nexit\n");
            Assert.Contains("invalid command bogus", output);
            Assert.Contains("Invalid parameter count.", output);
            Assert.Contains("Input string was not in a correct format.", output);
            Assert.Contains("Someday", output);
            Assert.Contains("Set 7 does not exist.", output);
        }

        [Fact]
        public void ConsoleSetsAreNumberedClonedAndDeleted()
        {
            File.Delete(Tools.PathTools.getExecutionPath("SolraLix.Tests.pcfg"));
            // add makes 1 and 2; deleting 1 leaves 0 and 2, so the next is 3; clone of 3 keeps its user.
            string output = RunConsole<ConsoleSettings>(
                "add\nadd\nchangeset 1\ndel\nadd\nset-user bob\nclone\nreset\ndisplay\nchangeset 0\ndel\nlist\nexit\n");
            Assert.Contains("Set number 4", output);
            Assert.Matches(@"Set number 4\r?\nUser\s+reset", output);
            Assert.Matches(@"Set number 3\r?\nUser\s+bob", output);
            Assert.Contains("CredentialSet number 0 is not deletable", output);
            Assert.DoesNotContain("Set number 1", output);
        }

        [Fact]
        public void HistoryWalksBackAndForthAndNeverGivesNull()
        {
            // With no history, the value is "", not null.
            var history = new LastCMDs();
            Assert.Equal("", history.UpLastCMDValue);
            history.Add("first");
            history.Add("");
            history.Add("second");
            // The empty entry is skipped, Up stops at the oldest entry, and Down past the newest
            // gives "".
            Assert.Equal("second", history.UpLastCMDValue);
            Assert.Equal("first", history.UpLastCMDValue);
            Assert.Equal("first", history.UpLastCMDValue);
            Assert.Equal("second", history.DownLastCMDValue);
            Assert.Equal("", history.DownLastCMDValue);
            history.UpLastCMDValue.ToString();
            // RsetKeys moves the position back to the newest entry.
            history.RsetKeys();
            Assert.Equal("second", history.UpLastCMDValue);
        }

        [Fact]
        public void InventoryIsWrittenAsXmlAndReadsBack()
        {
            InventoryData inventory = new Collect().GetData();
            string file = Program.WriteInventory(inventory);

            Assert.EndsWith("TESTHOST.xml", file);
            InventoryData read;
            using (var stream = File.OpenRead(file))
            {
                read = (InventoryData)new XmlSerializer(typeof(InventoryData)).Deserialize(stream);
            }
            Assert.Equal("TESTHOST", read.host);
            Assert.Equal(@"TESTDOMAIN\tester", read.username);
            Assert.Equal("SolraLix", read.ExtensionList[0].Name);
            Assert.NotNull(read.Machines.Machine[0].General);
        }

        [Fact]
        public void ErrorsAddedFromManyThreadsAreAllKept()
        {
            var machine = new MachineFull();
            // 2000 parallel calls must leave 2000 distinct entries, so AddError may lose none
            // under contention.
            Parallel.For(0, 2000, i => machine.AddError("error " + i));
            Assert.Equal(2000, machine.Errors.Distinct().Count());
        }

        [Fact]
        public void WithoutLoginDatNothingIsSentAndTheExitCodeSaysSo()
        {
            File.Delete(Tools.PathTools.getExecutionPath("login.dat"));
            // configuration is static and outlives a Main call, so it is emptied before Main runs;
            // 2 is the exit code for a missing login.dat.
            Program.configuration.Clear();
            Assert.Equal(2, Program.Main(new string[0]));
        }
    }
}
