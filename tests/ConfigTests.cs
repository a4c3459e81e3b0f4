/*
 * Runs the tool through the base class with different argument sets and checks what it leaves
 * behind: the config XML, the add-in's LoadBehavior registry value and the lines added to the log.
 * Properties reads the written file into name and value pairs, and Expected builds the three pairs
 * a run should produce. Each test compares whole dictionaries, so any extra, missing or changed
 * property fails it. Every test starts with an empty work directory, no SOFTWARE registry tree and
 * no default config file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CVEdgeDriveAddinConfigBuilder.Tests
{
    public class ConfigTests : ToolTest
    {
        const string AddinKey = @"SOFTWARE\Microsoft\Office\Outlook\Addins\CVEdgeDriveAddin";

        static Dictionary<string, string> Properties(string configFile)
        {
            // ToDictionary throws on a repeated Name, so a config that lists one property twice
            // fails here rather than at the comparison.
            return XDocument.Load(configFile).Root.Elements("Property")
                .ToDictionary(p => (string)p.Element("Name"), p => (string)p.Element("Value"));
        }

        static Dictionary<string, string> Expected(string webConsoleName, string chunkSize, string fileSize)
        {
            return new Dictionary<string, string>
            {
                ["sWebConsoleName"] = webConsoleName,
                ["dUploadChunkSizeKB"] = chunkSize,
                ["dMinAttachFileSizeKB"] = fileSize,
            };
        }

        [Fact]
        public void Help_LogsUsageAndWritesNoConfig()
        {
            string log = Run("-h");
            Assert.Contains("Usage: CVEdgeDriveAddinConfigBuilder -webconsolename <name> -outputpath <path> -maxchunksize <size in KB> -minfilesize <size in KB>", log);
            Assert.False(File.Exists(DefaultConfig));
            // Help must not create anything in the work directory; the log is written under the
            // common application data folder instead.
            Assert.Empty(Directory.GetFileSystemEntries(WorkDir));
        }

        [Fact]
        public void Config_WritesValuesAndSetsLoadBehavior()
        {
            // Seeds an integer 2 so the run has a value to reset and its log line names 2 as the
            // old value.
            SetValue(AddinKey, "LoadBehavior", 2);
            string log = Run("-webconsolename", "console.example", "-outputpath", WorkDir, "-maxchunksize", "512", "-minfilesize", "64");
            Assert.Equal(Expected("console.example", "512", "64"), Properties(Path.Combine(WorkDir, "CVEdgeDriveAddin.Config.xml")));
            Assert.Equal(3, GetValue(AddinKey, "LoadBehavior"));
            Assert.Contains("LoadBehavior under key " + AddinKey + " is reset from 2 to 3.", log);
        }

        [Fact]
        public void WithoutAddinKey_ConfigIsWrittenAndOnlyTheMissingKeyLogged()
        {
            // Nothing is seeded, so the add-in key does not exist once the base constructor has
            // cleared SOFTWARE.
            string log = Run("-webconsolename", "console.example", "-outputpath", WorkDir);
            Assert.True(File.Exists(Path.Combine(WorkDir, "CVEdgeDriveAddin.Config.xml")));
            Assert.Contains("Failed to open registry key " + AddinKey + ".", log);
            // A key that cannot be opened ends the registry step without a second, update error.
            Assert.DoesNotContain("Failed to update LoadBehavior", log);
        }

        [Fact]
        public void WithoutOutputPath_ConfigGoesUnderCommonApplicationData()
        {
            Run("-webconsolename", "console.example");
            // Sizes not given on the command line are written as 0.
            Assert.Equal(Expected("console.example", "0", "0"), Properties(DefaultConfig));
        }

        [Fact]
        public void WithoutWebConsoleName_NoConfigIsWritten()
        {
            string log = Run("-outputpath", WorkDir, "-maxchunksize", "512");
            Assert.Contains("webconsole name is not provided as input.", log);
            // The output directory is given and exists, yet the run leaves it empty.
            Assert.Empty(Directory.GetFileSystemEntries(WorkDir));
        }

        [Fact]
        public void SecondRun_ReplacesConfigAndCarriesNothingOver()
        {
            Run("-webconsolename", "first.example", "-outputpath", WorkDir, "-maxchunksize", "512", "-minfilesize", "64");
            Run("-webconsolename", "second.example", "-outputpath", WorkDir);
            // The first run's 512 and 64 are not merged in: the file holds only the second run's
            // values.
            Assert.Equal(Expected("second.example", "0", "0"), Properties(Path.Combine(WorkDir, "CVEdgeDriveAddin.Config.xml")));
        }
    }
}
