/*
 * Runs help twice around a line appended to the log. A log last written three hours back is
 * started again, with a BEGIN header as its first non-empty line, while a recent log keeps its
 * earlier lines.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CVEdgeDriveAddinConfigBuilder.Tests
{
    public class LogTests : ToolTest
    {
        [Fact]
        public void HourOldLog_IsStartedAfresh()
        {
            Run("-h");
            File.AppendAllText(LogFile, "line of an earlier run\n");
            // Backdates the file so that the second run sees it as old.
            File.SetLastWriteTime(LogFile, DateTime.Now.AddHours(-3));
            Run("-h");
            string log = File.ReadAllText(LogFile);
            Assert.DoesNotContain("line of an earlier run", log);
            Assert.Contains("CVEdgeDriveAddinConfigBuilder.log -- BEGIN", log.Split('\n').First(line => line.Length > 0));
        }

        [Fact]
        public void RecentLog_KeepsItsLines()
        {
            Run("-h");
            File.AppendAllText(LogFile, "line of an earlier run\n");
            Run("-h");
            Assert.Contains("line of an earlier run", File.ReadAllText(LogFile));
        }
    }
}
