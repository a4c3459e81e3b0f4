/*
 * Builds an add-in's XML config file and sets its registry LoadBehavior, or instead installs or
 * uninstalls components, as chosen by command-line switches. Main sets up a log file first, and
 * every other method writes to it through logMsg using the shared static logFile path. With
 * -install or -uninstall it runs those steps and exits before any config work; otherwise it needs
 * a console name, writes the config to the output folder, then updates the registry. Install and
 * uninstall each write a one-line batch file to the working directory, run it hidden with its
 * output captured to the log, then delete it.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading.Tasks;

namespace CVEdgeDriveAddinConfigBuilder
{
    class Program
    {
        /// <summary>
        /// Shared log path read by both logMsg overloads; Main assigns it before the first logMsg
        /// call, so nothing may log before that point.
        /// </summary>
        public static string logFile = "";

        static void Main(string[] args)
        {
            const string func = "CVEdgeDriveAddinConfigBuilder:Main";
            // Each of these four flags marks that the next argument is the value for its switch;
            // the flag is cleared as soon as that value is consumed.
            bool webconsolename = false;
            bool chunksize = false;
            bool filesize = false;
            bool outputpath = false;
            bool uninstallOpt = false;
            bool installOpt = false;
            string webconsolenameVal = "";
            string outputpathVal = "";
            // The sizes stay 0 when their switch is absent, and 0 is then written into the config
            // as it stands.
            int chunksizeVal = 0;
            int filesizeVal = 0;
            // Holds only a bare file name until an output folder is known; it is combined with
            // that folder further down.
            string configFileName = "CVEdgeDriveAddin.Config.xml";


            // CommonApplicationData is the machine-wide program data folder, so the log and the
            // default config location are shared by all users rather than kept per user.
            string systemPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string logFolder = Path.Combine(systemPath, @"Pelvevel Systems\Galaxy\Logfiles");
            string edgedriveConfigFolder = Path.Combine(systemPath, @"Pelvevel Systems\CVEdgeDriveAddin");
 
            // Create logfile directory if it doesn't already exits
            if(!Directory.Exists(logFolder)){
                Directory.CreateDirectory(logFolder);
            }

            logFile = String.Format("{0}\\{1}.log", logFolder, "CvEdgeDriveAddInConfigBuilder");

            // Remove the log file if it is 1 hour old or older.
            if (File.Exists(logFile))
            {
                // A log file last written an hour or more ago is deleted, so the log only holds
                // recent runs.
                if ((DateTime.Now - File.GetLastWriteTime(logFile)).TotalHours >= 1)
                {
                    File.Delete(logFile);
                }
            }
            // Create log file if it doesn't exist.
            if (!File.Exists(logFile))
            {
                // File.Create returns an open stream; closing it at once releases the handle so
                // the later AppendText calls in logMsg can open the file.
                File.Create(logFile).Close();
            }
            // If the log file still cannot be found there is nowhere to report to, so the program
            // ends without any output.
            if (!File.Exists(logFile))
            {
                return;
            }
            logMsg("\n\n************************************************************************************  CVEdgeDriveAddinConfigBuilder.log -- BEGIN *********************************************************************\n");            
            // Worked example: "-webconsolename host1 -maxchunksize 512" gives webconsolenameVal
            // "host1", chunksizeVal 512 and filesizeVal 0. Because -h, -uninstall and -install are
            // tested before any pending value flag, they are never taken as a switch's value.
            foreach (string arg in args)
            {
                if (arg == "-h")
                {
                    // -h stops the run at once, whatever switches came before it; the usage text
                    // goes only to the log file, not to the console.
                    logMsg(func, "Usage: CVEdgeDriveAddinConfigBuilder -webconsolename <name> -outputpath <path> -maxchunksize <size in KB> -minfilesize <size in KB>");
                    return;
                }
                else if (arg == "-uninstall")
                {
                    uninstallOpt = true;
                }
                else if (arg == "-install")
                {
                    installOpt = true;
                }
                else if (arg == "-webconsolename")
                {
                    webconsolename = true;
                }
                else if (webconsolename == true)
                {
                    webconsolename = false;
                    webconsolenameVal = arg;
                }
                else if (arg == "-outputpath")
                {
                    outputpath = true;
                }
                else if (outputpath == true)
                {
                    outputpath = false;
                    outputpathVal = arg;
                }
                else if (arg == "-maxchunksize")
                {
                    chunksize = true;
                }
                else if (chunksize == true)
                {
                    chunksize = false;
                    // Convert.ToInt16 throws FormatException for non-numeric text and
                    // OverflowException above 32767; neither is caught here, so such a value ends
                    // the program before any config is written.
                    chunksizeVal = Convert.ToInt16(arg);
                }
                else if (arg == "-minfilesize")
                {
                    filesize = true;
                }
                else if (filesize == true)
                {
                    filesize = false;
                    filesizeVal = Convert.ToInt16(arg);
                }
            }

            // When both switches are given, uninstall runs before install. The result of each
            // uninstall call is ignored, so a failure for the first name does not stop the attempt
            // for the second.
            if (uninstallOpt)
            {
                logMsg(func, "Option -uninstall passed in.");
                uninstall("EdgeAttachmentStore");
                uninstall("OutlookAddinClient");
            }
            if (installOpt)
            {
                logMsg(func, "Option -install passed in.");
                install();
            }

            // Install and uninstall runs end here, so neither makes a config file or registry
            // change in the same run.
            if (uninstallOpt || installOpt)
            {
                logMsg(func, "Operation completed.");
                return;
            }


            // The console name is required only for the config path; install and uninstall runs
            // have already returned.
            if (webconsolenameVal.Length == 0)
            {
                logMsg(func, "webconsole name is not provided as input.");
                return;
            }
            if (outputpathVal.Length == 0)
            {
                // With no -outputpath, the config goes to the program-data folder computed at the
                // top of Main.
                outputpathVal = edgedriveConfigFolder;
            }
            if (!Directory.Exists(outputpathVal))
            {
                Directory.CreateDirectory(outputpathVal);
            }
            if (Directory.Exists(outputpathVal))
            {
                configFileName = Path.Combine(outputpathVal, configFileName);
            }
            // Deleting and then recreating the file means the config is written fresh instead of
            // being appended to an older copy.
            if (File.Exists(configFileName))
            {
                File.Delete(configFileName);
            }
            if (!File.Exists(configFileName))
            {
                File.Create(configFileName).Close();
            }
            if (!File.Exists(configFileName))
            {
                logMsg(func, String.Format("Config file does not exist: {0}", configFileName));
                return;
            }
            // Values are written into the XML verbatim; with the example arguments above the file
            // holds sWebConsoleName host1, dUploadChunkSizeKB 512 and dMinAttachFileSizeKB 0.
            using (StreamWriter outFile = File.AppendText(configFileName))
            {
                outFile.WriteLine(String.Format("<NamedProperties>"));
                outFile.WriteLine(String.Format("<Property><Name>sWebConsoleName</Name><Value>{0}</Value></Property>", webconsolenameVal));
                outFile.WriteLine(String.Format("<Property><Name>dUploadChunkSizeKB</Name><Value>{0}</Value></Property>", chunksizeVal));
                outFile.WriteLine(String.Format("<Property><Name>dMinAttachFileSizeKB</Name><Value>{0}</Value></Property>", filesizeVal));
                outFile.WriteLine(String.Format("</NamedProperties>"));
                outFile.Flush();
                outFile.Close();
            }
            logMsg(func, String.Format("Config file is created: {0}", configFileName));
            // Set the LoadBehavior value under the add-in registry key to 3, so outlook addin
            // can be autoloaded every attempts.
            try
            {
                string keypath = @"SOFTWARE\Microsoft\Office\Outlook\Addins\CVEdgeDriveAddin";
                string valueName = "LoadBehavior";
                int value = 3;
                // The key is opened writable, and Registry.LocalMachine follows this process's
                // registry view; writing under HKLM needs administrative rights, and an exception
                // from that is caught and logged below.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(keypath, true);
                if (key == null)
                {
                    logMsg(func, String.Format("Failed to open registry key {0}.", keypath));
                    return;
                }
                // A missing value defaults to 0 and the check compares strings, so a missing value
                // is written and logged as "reset from 0 to 3", while a value that is already 3 is
                // left as it is.
                string lbval = key.GetValue(valueName, 0).ToString();
                if (lbval != value.ToString())
                {
                    key.SetValue(valueName, value, RegistryValueKind.DWord);
                    logMsg(func, String.Format("{0} under key {1} is reset from {2} to {3}.", valueName, keypath, lbval, value));
                }
                key.Close();
            }
            catch(Exception ex)
            {
                logMsg(func, String.Format("Failed to update LoadBehavior for CVEdgeDriveAddin: {0}", ex.ToString()));
            }
        }

        /// <summary>
        /// Appends one line made of a timestamp in yyyy-MM-dd HH:mm:ss form, two spaces, the caller
        /// name, " -- " and the message. Only IOException is swallowed; any other exception from
        /// opening the file reaches the caller.
        /// </summary>
        private static void logMsg(string func, string msg)
        {
            try
            {                
                string logEntry = String.Format("{0}  {1} -- {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), func, msg);                
                // The file is opened and closed for each entry, so no handle is held between
                // calls.
                using (StreamWriter outFile = File.AppendText(logFile))
                {                    
                    outFile.WriteLine(logEntry);
                    outFile.Flush();
                }
            }
            catch(System.IO.IOException) {}
        }

        /// <summary>
        /// Variant without a timestamp, used for the banner line that opens each run's section of
        /// the log.
        /// </summary>
        private static void logMsg(string msg)
        {
            try
            {
                using (StreamWriter outFile = File.AppendText(logFile))
                {
                    outFile.WriteLine(msg);
                    outFile.Flush();
                }
            }
            catch (System.IO.IOException) { }
        }

        public static void install()
        {
            const string func = "install";
            // A relative name, so the script is written to and run from the current working
            // directory; cmd then resolves CVInstaller.exe from that directory or from PATH.
            string scriptFile = "install.bat";
            if (File.Exists(scriptFile))
            {
                File.Delete(scriptFile);
            }
            if (!File.Exists(scriptFile))
            {
                File.Create(scriptFile).Close();
            }
            if (!File.Exists(scriptFile))
            {
                logMsg(func, String.Format("Install script is not created: {0}", scriptFile));
                return;
            }
            using (StreamWriter outFile = File.AppendText(scriptFile))
            {
                outFile.WriteLine("CVInstaller.exe /S");
                outFile.Flush();
                outFile.Close();
            }
            logMsg(func, String.Format("Install script is written: {0}", scriptFile));
            // Run the script            
            Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = scriptFile;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.RedirectStandardOutput = true;
            // Redirecting standard output and error requires UseShellExecute to be false.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Start();
            // Both streams are read asynchronously before waiting, so the batch cannot stall on a
            // full pipe while this process waits for it to exit.
            Task<string> stderrRead = proc.StandardError.ReadToEndAsync();
            Task<string> stdoutRead = proc.StandardOutput.ReadToEndAsync();
            proc.WaitForExit();            
            // Both outputs are logged even when empty, unlike in uninstall, and the exit code is
            // not read, so the completion messages appear whatever the installer returned.
            logMsg(func, stderrRead.Result);
            proc.WaitForExit();            
            logMsg(func, stdoutRead.Result);
            proc.WaitForExit();            
            logMsg(func, String.Format("Install script is run: {0}", scriptFile));
            if (File.Exists(scriptFile))
            {
                File.Delete(scriptFile);
            }
            logMsg(func, String.Format("Install script is removed: {0}", scriptFile));            

        }

        /// <summary>
        /// Returns false for an empty name, for a name not found among the uninstall registry
        /// entries, or when the process-termination batch is missing; it returns true once the
        /// uninstall script has run, whatever that script's exit code was.
        /// </summary>
        public static Boolean uninstall(string displayName)
        {
            const string func = "uninstall";
            string uninstallString = "";

            if (displayName.Length == 0)
            {
                return false;
            }

            if(FindInstalled(displayName, Environment.Is64BitOperatingSystem, ref uninstallString) == false){
                logMsg(func, String.Format("uninstallstring is not found for displayName: {0}",displayName));
                return false;
            }

            // Running processes are stopped after the entry is found and before the script is
            // written; if the termination batch is missing, nothing is uninstalled.
            if (TerminateOutlookProcessTree() != true)
            {
                return false;
            }

            logMsg(func, String.Format("uninstallstring is found for displayName: {0}", displayName));            
            // Turns an install command into a silent removal, e.g. "MsiExec.exe /I{ABC}" becomes
            // "MsiExec.exe /X {ABC} /qn"; a string without "/I{" only gets " /qn" appended.
            uninstallString = uninstallString.Replace("/I{", "/X {") + " /qn";            
            logMsg(func, String.Format("uninstall command for displayName: {0}", uninstallString));            
            // The same working-directory name is used on each call, so when Main uninstalls two
            // names, each call overwrites and then deletes this file in turn.
            string scriptFile = "uninstall.bat";
            if (File.Exists(scriptFile))
            {
                File.Delete(scriptFile);
            }
            if (!File.Exists(scriptFile))
            {
                File.Create(scriptFile).Close();
            }
            if (!File.Exists(scriptFile))
            {
                logMsg(func, String.Format("Uninstall script is not created: {0}", scriptFile));
                return false;
            }
            using (StreamWriter outFile = File.AppendText(scriptFile))
            {
                outFile.WriteLine(uninstallString);
                outFile.Flush();
                outFile.Close();
            }
            logMsg(func, String.Format("Uninstall script is written: {0}", scriptFile));            
            // Run the script            
            Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = scriptFile;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            logMsg(func, String.Format("Uninstall script is about to run: {0}", scriptFile));
            proc.Start();
            Task<string> stderrRead = proc.StandardError.ReadToEndAsync();
            Task<string> stdoutRead = proc.StandardOutput.ReadToEndAsync();
            proc.WaitForExit();
            // Empty output is not logged here, which keeps the log free of blank entries.
            string stderr = stderrRead.Result;
            if(stderr.Length > 0){
                logMsg(func, stderr);
            }
            proc.WaitForExit();
            string stdout = stdoutRead.Result;
            if(stdout.Length > 0){
                logMsg(func, stdout);
            }
            proc.WaitForExit();
            logMsg(func, String.Format("Uninstall script is run and finished: {0}", scriptFile));
            if (File.Exists(scriptFile))
            {
                File.Delete(scriptFile);
            }
            logMsg(func, String.Format("Uninstall script is removed: {0}", scriptFile));
            return true;
        }

        /// <summary>
        /// Runs the termination batch named in scriptFile from the working directory and logs any
        /// non-empty output. It returns false only when that file is missing, and true otherwise,
        /// whatever the batch did.
        /// </summary>
        public static Boolean TerminateOutlookProcessTree()
        {
            const string func = "TerminateOutlookProcessTree";
            logMsg(func, "Stopping Outlook Process Tree if it is open");

            string scriptFile = "TerminateOutlookProcessTree.bat";
            if (!File.Exists(scriptFile))
            {
                logMsg(func, "Batch file missing");
                return false;
            }            
            // Run the script            
            Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = scriptFile;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.UseShellExecute = false;

            // Unlike the install and uninstall runs, this run does not ask for the console window
            // to be suppressed.
            proc.StartInfo.CreateNoWindow = false;

            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Start();
            Task<string> stderrRead = proc.StandardError.ReadToEndAsync();
            Task<string> stdoutRead = proc.StandardOutput.ReadToEndAsync();
            proc.WaitForExit();
            string stderr = stderrRead.Result;
            if(stderr.Length > 0){
                logMsg(func, stderr);
            }
            proc.WaitForExit();
            string stdout = stdoutRead.Result;
            if(stdout.Length > 0){
                logMsg(func, stdout);
            }
            proc.WaitForExit();
            
            return true;
        }

        /// <summary>
        /// Searches the HKLM uninstall entries for a DisplayName equal to AppName and passes back
        /// that entry's UninstallString through the ref parameter, which is left unchanged when
        /// nothing matches.
        /// </summary>
        public static Boolean FindInstalled(string AppName, Boolean win64, ref string uninstallString)
        {
            const string func = "FindInstalled ";            
            
            logMsg(func, "AppName is " + AppName + " and Is OS 64bit ? " + win64);
            RegistryKey localKeyHKLM = Registry.LocalMachine;

            // windows registry key for installed apps
            List<String> registryKeys = new List<string>();
            registryKeys.Add("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");

            // On a 64-bit OS the base key is opened in the 64-bit view, so the first path lists
            // native 64-bit entries and the Wow6432Node path lists 32-bit ones; on a 32-bit OS
            // only the first path is searched, in the process's default view.
            if (win64)
            {
                registryKeys.Add("SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
                localKeyHKLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                logMsg("FindInstalled", "RegistryView changed to 64bit");
            }

            // iterate through all the registry keys
            foreach (string key in registryKeys)
            {
                logMsg("FindInstalled", "Checking registry path.. " + key);
                // A missing path gives null; GetSubKeyNames then throws, the exception is logged
                // below and the search moves on to the next path.
                RegistryKey subKeys = localKeyHKLM.OpenSubKey(key);
                try
                {
                    String[] subKeyNames = subKeys.GetSubKeyNames();
                    // iterate through each sub key to find the displayName with value = AppName
                    foreach (String subKeyName in subKeyNames)
                    {
                        using (RegistryKey uninstallKey = localKeyHKLM.OpenSubKey(key + "\\" + subKeyName))
                        {
                            // A subkey that is gone by now is passed over.
                            object displayName = uninstallKey?.GetValue("DisplayName");
                            // The match is exact and case-sensitive, and the first matching entry
                            // that holds an UninstallString wins.
                            if (displayName != null && displayName.ToString() == AppName && uninstallKey.GetValue("UninstallString") != null)
                            {
                                uninstallString = uninstallKey.GetValue("UninstallString").ToString();
                                logMsg("FindInstalled", " uninstallString is " + uninstallString);
                                return true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logMsg("FindInstalled", "Following exception occured...." + e.ToString());
                }
                finally
                {
                    // Runs on every exit from the try block, including the early return on a
                    // match, so each opened path key is closed.
                    subKeys?.Close();
                }
            }
            // Reached only when no searched path held a matching entry with an UninstallString.
            return false;
        }

    }
}
