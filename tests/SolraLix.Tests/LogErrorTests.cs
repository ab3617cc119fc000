using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SolraLix.Tests
{
    public class LogErrorTests
    {
        private static readonly string log = Tools.PathTools.getExecutionPath("SolraLix.log");
        private static readonly string rolled = Tools.PathTools.getExecutionPath("SolraLix.log.1");

        /// <summary>
        /// Writes a log dated daysOld days back, plus a rolled log, then runs Collect. Returns the
        /// error entries, or an empty array when Errors is null. The rolled log must be gone
        /// exactly when it is older than 14 days.
        /// </summary>
        private static string[] WriteLogAndCollect(int daysOld, out string text)
        {
            string day = DateTime.Now.AddDays(-daysOld).ToString("yyyy-MM-dd HH:mm:ss,fff");
            string longEntry = day + " [1] ERROR SolraLix.Collect - " + new string('x', 250);
            text = string.Join("\n", new[]
            {
                longEntry,
                day + " [1] WARN  SolraLix.Collect - a warning",
                day + " [1] INFO  SolraLix.Collect - some info",
                day + " [1] DEBUG SolraLix.Collect - some debug",
                day + " [1] ERROR SolraLix.Collect - Wait for finish failed",
                "   at SolraLix.Collect.GetData ()",
            }) + "\n";
            File.WriteAllText(log, text);
            File.WriteAllText(rolled, day + " [1] INFO  SolraLix.Program - rolled\n");
            try
            {
                var errors = new Collect().GetData().Machines.Machine[0].Errors;
                Assert.Equal(daysOld > 14, !File.Exists(rolled));
                return errors == null ? new string[0] : errors.Errors;
            }
            finally
            {
                File.Delete(rolled);
            }
        }

        [Fact]
        public void OldLogGivesItsErrorEntriesAndIsEmptied()
        {
            string text;
            string[] errors = WriteLogAndCollect(20, out text);

            Assert.Equal(2, errors.Length);
            // The long entry has 23 date characters, 30 of prefix and 250 x's, 303 in all. It
            // comes back cut to 199.
            Assert.Equal(199, errors[0].Length);
            // The stack line stays in its entry, joined with \r\n although the file used \n.
            Assert.EndsWith("ERROR SolraLix.Collect - Wait for finish failed\r\n   at SolraLix.Collect.GetData ()", errors[1]);
            Assert.DoesNotContain(errors, e => e.Contains("WARN") || e.Contains("INFO") || e.Contains("DEBUG"));
            Assert.Equal("", File.ReadAllText(log));
        }

        [Fact]
        public void FreshLogIsLeftAlone()
        {
            string text;
            string[] errors = WriteLogAndCollect(1, out text);

            Assert.Empty(errors);
            Assert.Equal(text, File.ReadAllText(log));
            File.Delete(log);
        }
    }
}
