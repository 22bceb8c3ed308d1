namespace Talrelor.Deployment.Lib
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;

    /// <summary>
    /// Utility class that performs actions on a .net assembly
    /// </summary>
    public class DotNetUtils
    {

        #region External Functions

        /// <summary>
        /// Registers an assembly for COM Interop.
        /// </summary>
        /// <param name="assembly">The path to the managed assembly.</param>
        /// <param name="force32Bit">indicates if .net registered assembly should come out in 32 bit mode</param>
        public static void RegisterAssembly(string assembly, bool force32Bit = false)
        {
            assembly = assembly.TrimEnd('\0');

            using (new LogFun(assembly, force32Bit))
            {
                try
                {
                    RunMicrosoftRegasm(assembly, force32Bit, false);
                }
                catch (Exception ex)
                {
                    Logger.ReportException("Failed to register assembly: " + assembly, ex);
                }
            }
        }

        /// <summary>
        /// Registers an assembly as a service under a specified host
        /// </summary>
        /// <param name="assembly">The assembly to register</param>
        public static void RegisterService(string assembly, bool force32Bit)
        {
            assembly = assembly.TrimEnd('\0');

            using (new LogFun(assembly, force32Bit))
            {
                try
                {
                    RunMicrosoftInstallUtil(assembly, force32Bit, false);
                }
                catch (Exception ex)
                {
                    Logger.ReportException("Failed to register service: " + assembly, ex);
                }
            }
        }

        /// <summary>
        /// Calls the microsoft installutil.exe utility for the supplied assembly, using the
        /// .Net framework folder that matches the assembly's target platform.
        /// </summary>
        /// <param name="assembly">The path to the assembly to install or uninstall.</param>
        /// <param name="force32Bit">True to always use the 32bit version of the .Net framework.</param>
        /// <param name="uninstall">True to uninstall; false to install.</param>
        public static void RunMicrosoftInstallUtil(string assembly, bool force32Bit, bool uninstall)
        {
            // The tool runs in its own folder: a relative path is taken from the current folder.
            assembly = Path.GetFullPath(assembly);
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

        /// <summary>
        /// Unregisters an assembly from com interop.
        /// </summary>
        /// <param name="assembly">The path to the managed assembly.</param>
        public static void UnregisterAssembly(string assembly, bool force32Bit)
        {
            assembly = assembly.TrimEnd('\0');

            using (new LogFun(assembly, force32Bit))
            {
                try
                {
                    RunMicrosoftRegasm(assembly, force32Bit, true);
                }
                catch (Exception ex)
                {
                    Logger.ReportException("Failed to unregister assembly: " + assembly, ex);
                }
            }
        }

        /// <summary>
        /// Unregisters an assembly as a service
        /// </summary>
        /// <param name="assembly">The assembly to register</param>
        public static void UnregisterService(string assembly, bool force32Bit)
        {
            assembly = assembly.TrimEnd('\0');
            try
            {
                using (new LogFun(assembly, force32Bit))
                {
                    RunMicrosoftInstallUtil(assembly, force32Bit, true);
                }
            }
            catch (Exception ex)
            {
                Logger.ReportException("Failed to unregister service: " + assembly, ex);
            }
        }


        #endregion

        #region Internal Functions

        /// <summary>
        /// Gets the name (path) of the .net folder, adding version information and '64' if required
        /// </summary>
        /// <param name="force32Bit">if True, the return value will always point to the 32bit version of the .Net framework reg code</param>
        private static string GetDotNetFolder(bool force32Bit)
        {
            string folder = Shell32.GetFolderPath(Shell32.CSIDL_WINDOWS);

            if (force32Bit || !DepEnvironment.Is64BitMachine)
            {
                string path = Path.Combine(folder, @"Microsoft.NET\Framework\v" + Constants.DotNetVer);
                Logger.Write(LogLevel.Debug, Constants.LogArea, String.Format("Using 32bit version of .Net framework: {0}", path));
                return path;
            }
            else
            {
                string path = Path.Combine(folder, @"Microsoft.NET\Framework64\v" + Constants.DotNetVer);
                Logger.Write(LogLevel.Debug, Constants.LogArea, String.Format("Using 64bit version of .Net framework: {0}", path));
                return path;
            }
        }

        /// <summary>
        /// Calls the microsoft regasm.exe utility for the supplied assembly, using the
        /// .Net framework folder that matches the assembly's target platform.
        /// </summary>
        /// <param name="assembly">The path to the assembly to register or unregister.</param>
        /// <param name="force32Bit">True to always use the 32bit version of the .Net framework.</param>
        /// <param name="unregister">True to unregister; false to register.</param>
        private static void RunMicrosoftRegasm(string assembly, bool force32Bit, bool unregister)
        {
            // The tool runs in its own folder: a relative path is taken from the current folder.
            assembly = Path.GetFullPath(assembly);
            string invokeArgs = string.Format("\"{0}\"", assembly);

            if (unregister)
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

            string invokePath = Path.Combine(GetDotNetFolder(force32Bit), "regasm.exe");

            if (!File.Exists(invokePath))
            {
                throw new FileNotFoundException("Could not find regasm.exe", invokePath);
            }

            int exitCode = ProcessUtils.LaunchAppAndWait(invokePath, invokeArgs);
            if (exitCode != 0)
            {
                string msg = "Failed to " + (unregister == true ? "unregister" : "register") + " assembly: " + assembly;
                throw new Exception(msg);
            }
        }

        #endregion
    }
}
