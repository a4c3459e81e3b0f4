using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

// All runs share one log file and one registry folder, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CVEdgeDriveAddinConfigBuilder.Tests
{
    /// <summary>
    /// Base of every test: starts the built tool under Mono as its own process, in a fresh working
    /// directory, with stubs/ first on PATH and Mono's registry in a folder that this process
    /// shares, so that a test seeds and reads the keys the run uses.
    /// </summary>
    public abstract class ToolTest : IDisposable
    {
        protected static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Output, "../../../../stubs"));
        static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        protected static readonly string LogFile = Path.Combine(AppData, "Pelvevel Systems/Galaxy/Logfiles/CvEdgeDriveAddInConfigBuilder.log");
        protected static readonly string DefaultConfig = Path.Combine(AppData, "Pelvevel Systems/CVEdgeDriveAddin/CVEdgeDriveAddin.Config.xml");

        static ToolTest()
        {
            // Mono reads it at this process's first registry call; the runs inherit it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Output, "registry"));
        }

        protected readonly string WorkDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string ToolDir => Path.Combine(WorkDir, "tools");

        protected ToolTest()
        {
            Directory.CreateDirectory(WorkDir);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
            File.Delete(DefaultConfig);
        }

        public void Dispose()
        {
            Directory.Delete(WorkDir, true);
        }

        /// <summary>Runs the tool and returns the text that the run added to the log.</summary>
        protected string Run(params string[] args)
        {
            string before = File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
            var start = new ProcessStartInfo("mono", Path.Combine(Output, "CVEdgeDriveAddinConfigBuilder.exe") + " " + String.Join(" ", args));
            start.UseShellExecute = false;
            start.WorkingDirectory = WorkDir;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["PATH"] = ToolDir + ":" + Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process proc = Process.Start(start))
            {
                if (!proc.WaitForExit(60000))
                {
                    proc.Kill();
                    Assert.Fail("the run did not end");
                }
            }
            string after = File.ReadAllText(LogFile);
            return after.StartsWith(before) ? after.Substring(before.Length) : after;
        }

        /// <summary>Puts an sh script under that name before the stand-ins on the run's PATH.</summary>
        protected void Tool(string name, string script)
        {
            string path = Path.Combine(Directory.CreateDirectory(ToolDir).FullName, name);
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        protected static void SetValue(string keyPath, string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        protected static object GetValue(string keyPath, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key.GetValue(name);
            }
        }
    }
}
