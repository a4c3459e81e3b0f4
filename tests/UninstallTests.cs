/*
 * Seeds uninstall entries in the registry under both the native and the Wow6432Node paths, each a
 * subkey named by a GUID and holding a DisplayName and an MsiExec UninstallString. Each test then
 * runs -uninstall and reads the log. For each product found, the tests expect the terminate script
 * to be logged and an MsiExec /X command for that GUID. They also cover an entry stripped of its
 * UninstallString, a product that is not installed, scripts with long output and a missing
 * terminate script. Count tallies how often a text occurs in the log.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace CVEdgeDriveAddinConfigBuilder.Tests
{
    public class UninstallTests : ToolTest
    {
        /// <summary>
        /// The trailing backslash lets Installed append a GUID to form the entry's subkey path.
        /// </summary>
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string Uninstall32 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        const string StoreGuid = "{6B1F2E4C-0D9A-4E8B-9C3F-1A2B3C4D5E6F}";
        const string ClientGuid = "{0F9E8D7C-6B5A-4C3D-8E2F-7A6B5C4D3E2F}";

        static void Installed(string uninstallKey, string displayName, string guid)
        {
            SetValue(uninstallKey + guid, "DisplayName", displayName);
            SetValue(uninstallKey + guid, "UninstallString", "MsiExec.exe /I" + guid);
        }

        void BesideTerminateScript()
        {
            // The run looks for the script only in its working directory, WorkDir, so a copy in
            // the build output alone is not enough.
            File.Copy(Path.Combine(Output, "TerminateOutlookProcessTree.bat"), Path.Combine(WorkDir, "TerminateOutlookProcessTree.bat"));
        }

        static int Count(string log, string text)
        {
            // Escape makes braces and dots in the text match literally; the matches counted do not
            // overlap.
            return Regex.Matches(log, Regex.Escape(text)).Count;
        }

        [Fact]
        public void Uninstall_StopsOutlookAndRemovesBothProducts()
        {
            Installed(Uninstall, "EdgeAttachmentStore", StoreGuid);
            Installed(Uninstall32, "OutlookAddinClient", ClientGuid);
            BesideTerminateScript();
            string log = Run("-uninstall");
            // One termination is logged for each of the two products.
            Assert.Equal(2, Count(log, "TerminateOutlookProcessTree -- taskkill /F /T /IM OUTLOOK.EXE"));
            // The seeded strings carry /I, so the run does not log the stored string as it is.
            Assert.Contains("uninstall -- MsiExec.exe /X " + StoreGuid + " /qn", log);
            Assert.Contains("uninstall -- MsiExec.exe /X " + ClientGuid + " /qn", log);
            // Only the copied terminate script is left; uninstall.bat is removed.
            Assert.Equal(new[] { "TerminateOutlookProcessTree.bat" }, Directory.GetFiles(WorkDir).Select(Path.GetFileName));
        }

        [Fact]
        public void TalkativeScripts_RunEndsWithTheirOutputLogged()
        {
            Installed(Uninstall, "EdgeAttachmentStore", StoreGuid);
            File.WriteAllText(Path.Combine(WorkDir, "TerminateOutlookProcessTree.bat"), "seq 20000\n");
            // With 20000 and 30000 lines of output, the run must still end within the 60 seconds
            // that Run allows and log the tail of both outputs.
            Tool("MsiExec.exe", "seq 30000");
            string log = Run("-uninstall");
            Assert.Contains("\n19999\n20000\n", log);
            Assert.Contains("\n29999\n30000\n", log);
            Assert.Contains("Uninstall script is removed: uninstall.bat", log);
        }

        [Fact]
        public void EntryWithoutUninstallString_SearchGoesOnToTheNextEntry()
        {
            Installed(Uninstall, "EdgeAttachmentStore", StoreGuid);
            Installed(Uninstall, "EdgeAttachmentStore", ClientGuid);
            // The entry that the search meets first loses its UninstallString.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Uninstall))
            using (RegistryKey first = key.OpenSubKey(key.GetSubKeyNames()[0], true))
            {
                first.DeleteValue("UninstallString");
            }
            BesideTerminateScript();
            string log = Run("-uninstall");
            // The stripped entry is skipped, and the other entry with the same name is uninstalled
            // exactly once.
            Assert.Equal(1, Count(log, "uninstall -- MsiExec.exe /X "));
        }

        [Fact]
        public void ProductNotInRegistry_NothingRunsForIt()
        {
            Installed(Uninstall, "EdgeAttachmentStore", StoreGuid);
            BesideTerminateScript();
            string log = Run("-uninstall");
            Assert.Contains("uninstallstring is not found for displayName: OutlookAddinClient", log);
            // A product that is not found gets neither a termination nor an MsiExec command.
            Assert.Equal(1, Count(log, "-- taskkill"));
            Assert.Equal(1, Count(log, "-- MsiExec.exe"));
            Assert.Contains("uninstall -- MsiExec.exe /X " + StoreGuid + " /qn", log);
        }

        [Fact]
        public void WithoutTerminateScript_UninstallIsAbandoned()
        {
            Installed(Uninstall, "EdgeAttachmentStore", StoreGuid);
            Installed(Uninstall32, "OutlookAddinClient", ClientGuid);
            string log = Run("-uninstall");
            Assert.Contains("TerminateOutlookProcessTree -- Batch file missing", log);
            // Without the script nothing is uninstalled, not even the products that are present.
            Assert.DoesNotContain("MsiExec.exe /X", log);
        }
    }
}
