using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SolraLix.Tests
{
    public class LogTests
    {
        /// <summary>
        /// A lowercase name leaves every level on, just as the DEBUG restored after each case does.
        /// </summary>
        [Theory]
        [InlineData("DEBUG", "DEBUG INFO WARN ERROR FATAL")]
        [InlineData("WARN", "WARN ERROR FATAL")]
        [InlineData("FATAL", "FATAL")]
        [InlineData("warn", "DEBUG INFO WARN ERROR FATAL")]
        public void Log_SetLevelDecidesWhatIsWritten(string level, string enabled)
        {
            var log = new Log.Log(typeof(LogTests));
            // A fresh id tells this run's lines apart from earlier ones in the shared log file.
            var id = Guid.NewGuid().ToString("N");
            // Both arrays follow Level's order 0 to 4, so index i and (Log.Level)i name the same
            // level.
            Action<string, object[]>[] plain = { log.Debug, log.Info, log.Warn, log.Error, log.Fatal };
            Action<string, Exception>[] withException = { log.Debug, log.Info, log.Warn, log.Error, log.Fatal };
            var on = new bool[5];
            // The level is put back to DEBUG afterwards, because other tests in the process use
            // the same logger.
            try
            {
                log.SetLevel(level);
                for (int i = 0; i < 5; i++)
                {
                    on[i] = log.isLevel((Log.Level)i);
                    plain[i]("{0} {1}", new object[] { id, (Log.Level)i });
                    withException[i](id + " ex " + (Log.Level)i, new Exception("boom"));
                }
            }
            finally { log.SetLevel("DEBUG"); }

            // The test process logs through LogConfig's default: a rolling file under %WINDIR%\TEMP\SI.
            var file = log4net.LogManager.GetRepository().GetAppenders().OfType<log4net.Appender.RollingFileAppender>().Single().File;
            Assert.StartsWith(Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), "TEMP", "SI", "SolraLix.log"), file);
            string text;
            // ReadWrite sharing lets the file be read while the appender still holds it open.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                text = reader.ReadToEnd();
            for (int i = 0; i < 5; i++)
            {
                var expected = enabled.Split(' ').Contains(((Log.Level)i).ToString());
                Assert.Equal(expected, on[i]);
                Assert.Equal(expected, text.Contains(id + " " + (Log.Level)i));
                Assert.Equal(expected, text.Contains(id + " ex " + (Log.Level)i));
            }
        }

        [Fact]
        public void Log_AppliesTheGivenConfiguration()
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("WINDIR"), "TEMP", "own.log"), id = Guid.NewGuid().ToString("N");
            var config = new System.Xml.XmlDocument();
            config.LoadXml("<log4net><appender name='Own' type='log4net.Appender.FileAppender'><file value='" + file + "' /><layout type='log4net.Layout.PatternLayout' /></appender>" +
                "<logger name='" + typeof(LogTests).FullName + "'><appender-ref ref='Own' /></logger></log4net>");
            // The given XML adds a plain FileAppender for this logger only, so the entry must
            // reach own.log.
            new Log.Log(typeof(LogTests), config.DocumentElement).Error(id);
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains(id, reader.ReadToEnd());
        }

        [Fact]
        public void LogConfig_DefaultIsRollingFileUnderWindirTempSI()
        {
            // The level argument ends up as the root logger's level.
            var config = Log.LogConfig.getDefaultConfig("Tool.exe", level: Log.Level.WARN);
            var appender = config.SelectSingleNode("appender[@name='LogFileAppender']");
            Assert.Equal("log4net.Appender.RollingFileAppender", appender.Attributes["type"].Value);
            Assert.Equal(Environment.GetEnvironmentVariable("WINDIR") + "\\TEMP\\SI\\Tool.log", appender.SelectSingleNode("param[@name='File']/@value").Value);
            Assert.Equal("WARN", config.SelectSingleNode("root/level/@value").Value);
        }
    }
}
