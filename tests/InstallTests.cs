/*
 * Runs the tool with -install and checks through the log that the installer command from
 * install.bat ran before the script was removed, leaving the work directory empty. A stub
 * installer that prints many lines checks that long output is logged in full and the run still
 * ends.
 */
using System.IO;
using Xunit;

namespace CVEdgeDriveAddinConfigBuilder.Tests
{
    public class InstallTests : ToolTest
    {
        [Fact]
        public void Install_RunsInstallerAndRemovesScript()
        {
            string log = Run("-install");
            int ran = log.IndexOf("install -- CVInstaller.exe /S");
            Assert.True(ran >= 0, log);
            // Searching from the command's position requires the removal to be logged after it.
            Assert.True(log.IndexOf("Install script is removed: install.bat", ran) > ran, log);
            Assert.Empty(Directory.GetFileSystemEntries(WorkDir));
            Assert.False(File.Exists(DefaultConfig));
        }

        [Fact]
        public void TalkativeInstaller_RunEndsWithItsOutputLogged()
        {
            Tool("CVInstaller.exe", "seq 20000");
            string log = Run("-install");
            Assert.Contains("\n19999\n20000\n", log);
            Assert.Contains("Install script is removed: install.bat", log);
        }
    }
}
