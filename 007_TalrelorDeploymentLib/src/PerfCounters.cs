namespace Talrelor.Deployment.Lib
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    
    public class PerfCounters
    {
        /// <summary>
        /// Checks the supplied xml export contains specifications for performance counters and
        /// processes any required registration actions.
        /// </summary>
        /// <param name="consolidatedExports">Absolute path to a sanitised consolidated manifest (ie. relative paths replaced with absolute).</param>
        /// <param name="assemblyFolder">Absolute path to a folder that contains the referenced assemblies.</param>
        public static void RegisterPerformanceCounters(string consolidatedExports, string assemblyFolder)
        {
            using (new LogFun(consolidatedExports, assemblyFolder))
            {
                // Deployment engine interested?
                DoPerformanceCounterRegistration(consolidatedExports,
                    assemblyFolder,
                    false);
            }
        }

        /// <summary>
        /// Checks the supplied xml export contains specifications for performance counters and
        /// processes any required un-registration actions.
        /// </summary>
        /// <param name="consolidatedExports">Absolute path to a sanitised consolidated manifest (ie. relative paths replaced with absolute).</param>
        /// <param name="assemblyFolder">Absolute path to a folder that contains the referenced assemblies.</param>
        public static void UnregisterPerformanceCounters(string consolidatedExports, string assemblyFolder)
        {
            using (new LogFun(consolidatedExports, assemblyFolder))
            {
                // Deployment engine interested?
                DoPerformanceCounterRegistration(consolidatedExports,
                    assemblyFolder,
                    true);
            }
        }

        /// <summary>
        /// Performs performance counter registration/unregistration
        /// </summary>
        /// <param name="consolidatedExports">Relative or absolute path to the merged ObmeDex.exe.cfg file</param>
        /// <param name="assemblyFolder">Path to be used when resolving relative paths within the ObmeDex.exe.cfg file.</param>
        /// <param name="uninstall">True to perform the performance counter uninstall; false to perform installation actions.</param>
        internal static void DoPerformanceCounterRegistration(string consolidatedExports, string assemblyFolder, bool uninstall)
        {
            try
            {
                if (!File.Exists(consolidatedExports))
                    throw new FileNotFoundException("Could not find specified xml file: " + consolidatedExports);

                if (!Directory.Exists(assemblyFolder))
                    throw new FileNotFoundException("Could not find specified path: " + assemblyFolder);

                List<string> perfFiles = GetPerfCounterFiles(consolidatedExports);
                if (perfFiles.Count == 0)
                {
                    Logger.Warn("No assemblies specified require performance counter registration.");
                }

                foreach (string file in perfFiles)
                {
                    string perfFile = Path.Combine(assemblyFolder, file);
                    if (!File.Exists(perfFile))
                    {
                         // We dont need to bomb out just because a referenced component is not found, particularly for the export side of things
                        continue;
                    }
                    RunMicrosoftInstallUtil(perfFile, false, uninstall);
                    Logger.Info((uninstall == true ? "Unregistered" : "Registered") + " performance counter: " + file);
                }
            }
            catch (Exception ex)
            {
                Logger.ReportException("ERROR: Failed to perform performance counter registration: " + ex.Message, ex);
                throw;
            }

        }

        /// <summary>
        /// Gets the name of the .net folder, adding version information and '64' if required.
        /// </summary>
        internal static string GetDotNetFolder(bool force32Bit)
        {
            string folder = Shell32.GetFolderPath(Shell32.CSIDL_WINDOWS);

            if (force32Bit || !DepEnvironment.Is64BitMachine)
            {
                var path = Path.Combine(folder, @"Microsoft.NET\Framework\v" + Constants.DotNetVer);
                Logger.Debug("Using 32bit version of .Net framework: {0}", path);
                return path;
            }
            else
            {
                var path = Path.Combine(folder, @"Microsoft.NET\Framework64\v" + Constants.DotNetVer);
                Logger.Debug("Using 64bit version of .Net framework: {0}", path);
                return path;
            }
        }

        /// <summary>
        /// Returns a list of file names that need to be processed for performance counters
        /// </summary>
        /// <param name="consolidatedExports">Path to the ObmeDex.exe.cfg file</param>
        /// <returns>List of file names that reference assemblies that contain performance counters</returns>
        private static List<string> GetPerfCounterFiles(string consolidatedExports)
        {
            var project = XDocument.Parse(File.ReadAllText(consolidatedExports));
            var root = project.Element("ProjectGroups") ?? project.Root;

            var result = new List<string>();

            foreach (var projectGroup in root.Elements("ProjectGroup"))
            {
                var exports = projectGroup.Element("Exports");
                if (exports != null)
                {
                    foreach (var file in from project1 in exports.Elements("Project") let attrib = project1.Attribute("PerfCounter") where attrib != null && attrib.Value.Equals("true", StringComparison.InvariantCultureIgnoreCase) from file in project1.Elements("File") where !file.Value.StartsWith(@"\") where file.Value.EndsWith(".dll", StringComparison.InvariantCultureIgnoreCase) || file.Value.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase) select file)
                    {
                        result.Add(file.Value);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Calls the microsoft installutil.exe utility for the supplied assembly, using the
        /// .Net framework folder that matches the assembly's target platform.
        /// </summary>
        /// <param name="assembly">The path to the assembly to install or uninstall.</param>
        /// <param name="force32Bit">True to always use the 32bit version of the .Net framework.</param>
        /// <param name="uninstall">True to uninstall; false to install.</param>
        private static void RunMicrosoftInstallUtil(string assembly, bool force32Bit, bool uninstall)
        {
            string invokeArgs = string.Format("\"{0}\" /LogToConsole=true /ShowCallStack /LogFile= ", assembly);

            if (uninstall)
            {
                invokeArgs += " /u";
            }

            // Ascertain if we are dealing with a safe CPU arch asssembly. If that is the case,
            // there is no need to use the .Net 32bit architecture (for .Net 2.x).
            if (!force32Bit)
            {
                AssemblyMetaData metaData = AssemblyMetaData.ReadFile(assembly);
                if (metaData != null)
                {
                    if (metaData.Platform == AssemblyMetaData.TargetPlatform.X86)
                    {
                        force32Bit = true;
                    }
                }
            }

            string invokePath = Path.Combine(GetDotNetFolder(force32Bit), "installutil.exe");

            if (!File.Exists(invokePath))
            {
                throw new FileNotFoundException("Could not find installutil.exe", invokePath);
            }

            string output;

            int exitCode = ProcessUtils.LaunchAppAndWait(invokePath, invokeArgs, out output);
            if (exitCode != 0)
            {
                // Handle special cases.. 
                if (!uninstall && output.Contains("The specified service already exists"))
                {
                    // This just means its already been registered, so we can ignore
                    return;
                }

                // Handle special cases..

                if (uninstall && output.Contains("is not registered on the local machine"))
                {
                    // This just means its already been unregistered, so we can ignore
                    return;
                }

                if (uninstall && output.Contains("Cannot delete Performance Category because this category is not registered"))
                {
                    // This just means its already been unregistered, so we can ignore
                    return;
                }

                string msg = "Failed to " + (uninstall == true ? "unregister" : "register") + " assembly: " + assembly;
                throw new Exception(msg);
            }

            string logFile = Path.ChangeExtension(assembly, ".logfile");
            if (File.Exists(logFile))
            {
                File.Delete(logFile);
            }

        }
    }
}
