/*
 * Stand-in for the .NET Framework's installutil.exe (<Windows>\Microsoft.NET\Framework[64]\v4.0.30319), as
 * DotNetUtils (007) starts it:  installutil "<assembly>" /LogToConsole=true /ShowCallStack /LogFile= [/u]
 * It loads the assembly and runs the installers of its public [RunInstaller(true)] classes, as Windows does, in
 * the managed registry where Windows keeps what they install (Mono's own installers do nothing, so their work
 * is done here):
 *   ServiceInstaller: the service's key HKLM\SYSTEM\CurrentControlSet\Services\<ServiceName> (Type, Start,
 *     ErrorControl, ImagePath, DisplayName, Description, ObjectName from the ServiceProcessInstaller beside it,
 *     DependOnService; StandInName keeps the name's case, which stubs/System.ServiceProcess reads), and its
 *     event log source ...\Services\EventLog\Application\<ServiceName>;
 *   PerformanceCounterInstaller: the category's ...\Services\<CategoryName>\Performance key (counter names and
 *     types) and its Linkage key.
 * Install is transacted: a failure rolls back what was done and exits 1. /u removes them; a failure there is
 * reported, the uninstall goes on and the exit code is 1. The texts are installutil's (e.g. "The specified
 * service already exists", "The source '<name>' is not registered on the local machine.", "Cannot delete
 * Performance Category because this category is not registered or is a system category.").
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;

namespace InstallUtil
{
    /// <summary>
    /// installutil's install and uninstall of an assembly's service and performance counter installers.
    /// </summary>
    public static class Program
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";
        private const string EventLogKey = ServicesKey + @"EventLog\Application\";

        public static int Main(string[] args)
        {
            // An option is /name[=value] or -name[=value]; under Mono a full path starts with / too, but its name holds another /.
            var options = args.Where(IsOption).Select(a => a.Substring(1).Split(new[] { '=' }, 2)).ToList();
            var assemblies = args.Where(a => !IsOption(a)).ToList();
            // All options are applied to every assembly here, wherever they stand on the command
            // line, whereas installutil applies an option only to the assemblies that follow it.
            bool uninstall = options.Any(o => o[0].Equals("u", StringComparison.OrdinalIgnoreCase) || o[0].Equals("uninstall", StringComparison.OrdinalIgnoreCase));
            if (assemblies.Count == 0)
            {
                Console.WriteLine("Usage: InstallUtil [/u | /uninstall] [option [...]] assembly [[option [...]] assembly] [...]]");
                return 1;
            }
            int exitCode = 0;
            foreach (string assembly in assemblies.Select(Path.GetFullPath))
            {
                List<Tuple<Installer, Installer>> installers;
                try
                {
                    installers = FindInstallers(Assembly.LoadFrom(assembly));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception occurred while initializing the installation:");
                    Console.WriteLine("{0}: {1}", ex.GetType().FullName, ex.Message);
                    return 1;
                }
                if (installers.Count == 0)
                {
                    Console.WriteLine("No public installers with the RunInstallerAttribute.Yes attribute could be found in the {0} assembly.", assembly);
                    continue;
                }
                if (uninstall ? !Uninstall(assembly, installers, options) : !Install(assembly, installers, options))
                    exitCode = 1;
            }
            return exitCode;
        }

        private static bool IsOption(string arg)
        {
            return arg.StartsWith("-") || (arg.StartsWith("/") && !arg.Split('=')[0].Substring(1).Contains("/"));
        }

        /// <summary>The installers of the public [RunInstaller(true)] classes and all they hold, each with its parent.</summary>
        private static List<Tuple<Installer, Installer>> FindInstallers(Assembly assembly)
        {
            var found = new List<Tuple<Installer, Installer>>();
            foreach (Type type in assembly.GetExportedTypes().Where(t => typeof(Installer).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var attribute = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (attribute != null && attribute.RunInstaller)
                    AddTree((Installer)Activator.CreateInstance(type), null, found);
            }
            return found;
        }

        private static void AddTree(Installer installer, Installer parent, List<Tuple<Installer, Installer>> found)
        {
            found.Add(Tuple.Create(installer, parent));
            foreach (Installer child in installer.Installers)
                AddTree(child, installer, found);
        }

        private static void PrintParameters(string assembly, List<string[]> options)
        {
            Console.WriteLine("Affected parameters are:");
            foreach (string[] option in options)
                Console.WriteLine("   {0} = {1}", option[0].ToLowerInvariant(), option.Length > 1 ? option[1] : "");
            Console.WriteLine("   assemblypath = {0}", assembly);
        }

        /// <summary>Install phase, then commit; on a failure, rolls back what was installed.</summary>
        private static bool Install(string assembly, List<Tuple<Installer, Installer>> installers, List<string[]> options)
        {
            Console.WriteLine();
            Console.WriteLine("Running a transacted installation.");
            Console.WriteLine();
            Console.WriteLine("Beginning the Install phase of the installation.");
            Console.WriteLine("Installing assembly '{0}'.", assembly);
            PrintParameters(assembly, options);
            var undo = new List<Action>();
            try
            {
                // Only ServiceInstaller and PerformanceCounterInstaller entries do any work in
                // this stub; installutil itself calls every installer's Install, so custom
                // installers in the tree are skipped here.
                foreach (var pair in installers)
                {
                    var service = pair.Item1 as ServiceInstaller;
                    var counters = pair.Item1 as PerformanceCounterInstaller;
                    if (service != null)
                        InstallService(service, pair.Item2, assembly, options, undo);
                    else if (counters != null)
                        InstallCategory(counters, undo);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("An exception occurred during the Install phase.");
                Console.WriteLine("{0}: {1}", ex.GetType().FullName, ex.Message);
                Console.WriteLine();
                Console.WriteLine("The Rollback phase of the installation is beginning.");
                Console.WriteLine("Rolling back assembly '{0}'.", assembly);
                PrintParameters(assembly, options);
                undo.Reverse();
                undo.ForEach(action => action());
                Console.WriteLine();
                Console.WriteLine("The Rollback phase completed successfully.");
                Console.WriteLine();
                Console.WriteLine("The transacted install has completed.");
                Console.WriteLine("The installation failed, and the rollback has been performed.");
                return false;
            }
            // No installer's Commit is called and no InstallState file is written beside the
            // assembly, unlike installutil; an uninstall later works only from the installers
            // found again in the assembly.
            Console.WriteLine();
            Console.WriteLine("The Install phase completed successfully, and the Commit phase is beginning.");
            Console.WriteLine("Committing assembly '{0}'.", assembly);
            PrintParameters(assembly, options);
            Console.WriteLine();
            Console.WriteLine("The Commit phase completed successfully.");
            Console.WriteLine();
            Console.WriteLine("The transacted install has completed.");
            return true;
        }

        /// <summary>Uninstalls in reverse order; a failure is reported and the next installer goes on.</summary>
        private static bool Uninstall(string assembly, List<Tuple<Installer, Installer>> installers, List<string[]> options)
        {
            Console.WriteLine();
            Console.WriteLine("The uninstall is beginning.");
            Console.WriteLine("Uninstalling assembly '{0}'.", assembly);
            PrintParameters(assembly, options);
            bool ok = true;
            foreach (var pair in Enumerable.Reverse(installers))
            {
                var service = pair.Item1 as ServiceInstaller;
                var counters = pair.Item1 as PerformanceCounterInstaller;
                if (service != null)
                {
                    ok &= Step(typeof(EventLogInstaller), () => RemoveSource(service.ServiceName));
                    ok &= Step(service.GetType(), () => RemoveService(service.ServiceName));
                }
                else if (counters != null && counters.UninstallAction == UninstallAction.Remove)
                {
                    ok &= Step(counters.GetType(), () =>
                    {
                        Console.WriteLine("Removing performance counter category {0}.", counters.CategoryName);
                        RemoveCategory(counters.CategoryName);
                    });
                }
            }
            Console.WriteLine();
            Console.WriteLine("The uninstall has completed.");
            return ok;
        }

        private static bool Step(Type installerType, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An exception occurred during the uninstallation of the {0} installer.", installerType.FullName);
                Console.WriteLine("{0}: {1}", ex.GetType().FullName, ex.Message);
                Console.WriteLine("An exception occurred while uninstalling. This exception will be ignored and the uninstall will continue. However, the application might not be fully uninstalled after the uninstall is complete.");
                return false;
            }
        }

        /// <summary>Creates the service's key and its event log source, as the service control manager and EventLogInstaller do.</summary>
        private static void InstallService(ServiceInstaller service, Installer parent, string assembly, List<string[]> options, List<Action> undo)
        {
            string name = service.ServiceName;
            Console.WriteLine("Installing service {0}...", name);
            if (KeyExists(ServicesKey + name))
                throw new Win32Exception(1073, "The specified service already exists");
            string account = Account(parent == null ? null : parent.Installers.OfType<ServiceProcessInstaller>().FirstOrDefault(), options);
            undo.Add(() =>
            {
                Console.WriteLine("Restoring service {0} to previous state...", name);
                DeleteKey(ServicesKey + name);
            });
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + name))
            {
                // Windows' service control manager writes no StandInName value; it is an extra
                // value of the service key here.
                key.SetValue("StandInName", name);
                key.SetValue("Type", 0x10, RegistryValueKind.DWord);
                key.SetValue("Start", (int)service.StartType, RegistryValueKind.DWord);
                key.SetValue("ErrorControl", 1, RegistryValueKind.DWord);
                key.SetValue("ImagePath", "\"" + assembly + "\"", RegistryValueKind.ExpandString);
                key.SetValue("DisplayName", string.IsNullOrEmpty(service.DisplayName) ? name : service.DisplayName);
                if (!string.IsNullOrEmpty(service.Description))
                    key.SetValue("Description", service.Description);
                key.SetValue("ObjectName", account);
                if (service.ServicesDependedOn != null && service.ServicesDependedOn.Length > 0)
                    key.SetValue("DependOnService", service.ServicesDependedOn, RegistryValueKind.MultiString);
                key.Flush();
            }
            Console.WriteLine("Service {0} has been successfully installed.", name);

            Console.WriteLine("Creating EventLog source {0} in log Application...", name);
            if (KeyExists(EventLogKey + name))
                return;
            undo.Add(() =>
            {
                Console.WriteLine("Restoring event log to previous state for source {0}.", name);
                DeleteKey(EventLogKey + name);
            });
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(EventLogKey + name))
            {
                key.SetValue("EventMessageFile", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EventLogMessages.dll"));
                key.Flush();
            }
        }

        /// <summary>The ObjectName of the account the ServiceProcessInstaller asks for (LocalSystem when there is none).</summary>
        private static string Account(ServiceProcessInstaller process, List<string[]> options)
        {
            if (process == null || process.Account == ServiceAccount.LocalSystem)
                return "LocalSystem";
            if (process.Account == ServiceAccount.LocalService)
                return @"NT AUTHORITY\LocalService";
            if (process.Account == ServiceAccount.NetworkService)
                return @"NT AUTHORITY\NetworkService";
            // A user account: its name, or the /username= option (installutil asks in a dialog otherwise).
            string user = process.Username ?? options.Where(o => o[0].Equals("username", StringComparison.OrdinalIgnoreCase) && o.Length > 1).Select(o => o[1]).FirstOrDefault();
            // Neither process.Password nor a /password= option is read in this stub, so no
            // password goes with a user account, whereas installutil passes one on when the
            // service is created.
            if (string.IsNullOrEmpty(user))
                throw new InvalidOperationException("No user name is given for the service account.");
            return user;
        }

        private static void RemoveSource(string name)
        {
            Console.WriteLine("Removing EventLog source {0}.", name);
            if (!KeyExists(EventLogKey + name))
                throw new ArgumentException(string.Format("The source '{0}' is not registered on the local machine.", name));
            DeleteKey(EventLogKey + name);
        }

        private static void RemoveService(string name)
        {
            Console.WriteLine("Service {0} is being removed from the system...", name);
            if (!KeyExists(ServicesKey + name))
                throw new Win32Exception(1060, "The specified service does not exist as an installed service");
            DeleteKey(ServicesKey + name);
            Console.WriteLine("Service {0} was successfully removed from the system.", name);
        }

        /// <summary>Registers the category as PerformanceCounterCategory.Create does: its Performance and Linkage keys.</summary>
        private static void InstallCategory(PerformanceCounterInstaller counters, List<Action> undo)
        {
            string name = counters.CategoryName;
            Console.WriteLine("Creating performance counter category {0}.", name);
            if (KeyExists(ServicesKey + name + @"\Performance"))
                RemoveCategory(name);
            undo.Add(() =>
            {
                Console.WriteLine("Restoring performance counter category {0} to previous state.", name);
                if (KeyExists(ServicesKey + name + @"\Performance"))
                    RemoveCategory(name);
            });
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + name + @"\Performance"))
            {
                key.SetValue("Library", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "netfxperf.dll"));
                key.SetValue("Open", "OpenPerformanceData");
                key.SetValue("Collect", "CollectPerformanceData");
                key.SetValue("Close", "ClosePerformanceData");
                key.SetValue("IsMultiInstance", counters.CategoryType == PerformanceCounterCategoryType.MultiInstance ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("CategoryOptions", 3, RegistryValueKind.DWord);
                key.SetValue("Counter Names", counters.Counters.Cast<CounterCreationData>().Select(c => c.CounterName).ToArray(), RegistryValueKind.MultiString);
                key.SetValue("Counter Types", counters.Counters.Cast<CounterCreationData>().Select(c => ((int)c.CounterType).ToString()).ToArray(), RegistryValueKind.MultiString);
                key.Flush();
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + name + @"\Linkage"))
            {
                key.SetValue("Export", new[] { name }, RegistryValueKind.MultiString);
                key.Flush();
            }
        }

        /// <summary>Deletes the category's keys, and its Services key when nothing else (a service) is kept there.</summary>
        private static void RemoveCategory(string name)
        {
            if (!KeyExists(ServicesKey + name + @"\Performance"))
                throw new InvalidOperationException("Cannot delete Performance Category because this category is not registered or is a system category.");
            DeleteKey(ServicesKey + name + @"\Performance");
            DeleteKey(ServicesKey + name + @"\Linkage");
            bool empty;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + name))
                empty = key.SubKeyCount == 0 && key.ValueCount == 0;
            if (empty)
                DeleteKey(ServicesKey + name);
        }

        private static bool KeyExists(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                return key != null;
        }

        private static void DeleteKey(string path)
        {
            Registry.LocalMachine.DeleteSubKeyTree(path, false);
        }
    }
}
