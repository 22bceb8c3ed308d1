/*
 * Stand-in for Windows' regsvr32.exe, as the custom actions (003 InstrumentActions, 008
 * FoundationInstrumentActions) start it:  regsvr32 "<dll>" /s [/u]
 * Windows loads the DLL and calls its DllRegisterServer (DllUnregisterServer with /u), which writes the DLL's
 * own COM registration; a Windows DLL cannot be loaded here, so the stand-in records the registration itself
 * in the managed registry: one string value a DLL under HKLM\SOFTWARE\StandIns\regsvr32, named by the DLL's
 * full path, with the entry point called. /u removes the value. A missing file fails as on Windows ("The
 * module ... failed to load.", exit code 3); /s leaves out the messages (Windows' message boxes).
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace RegSvr32
{
    /// <summary>
    /// regsvr32's register and unregister of one DLL, recorded in the registry.
    /// </summary>
    public static class Program
    {
        /// <summary>Where the registrations are recorded (HKLM).</summary>
        public const string RecordKey = @"SOFTWARE\StandIns\regsvr32";

        public static int Main(string[] args)
        {
            // An option is /x[:value] or -x; under Mono a full path starts with / too, but its name holds another /.
            Func<string, bool> isOption = a => a.StartsWith("-") || (a.StartsWith("/") && !a.Split(':')[0].Substring(1).Contains("/"));
            var options = args.Where(isOption).Select(a => a.Substring(1).Split(':')[0].ToLowerInvariant()).ToList();
            bool silent = options.Contains("s"), unregister = options.Contains("u");
            string file = args.FirstOrDefault(a => !isOption(a));
            if (file == null)
            {
                if (!silent)
                    Console.WriteLine("To register a module, you must provide a binary name.");
                return 1;
            }
            string path = Path.GetFullPath(file);
            if (!File.Exists(path))
            {
                if (!silent)
                    Console.WriteLine("The module \"{0}\" failed to load.\n\nMake sure the binary is stored at the specified path or debug it to check for problems with the binary or dependent .DLL files.\n\nThe specified module could not be found.", file);
                return 3;
            }
            string entryPoint = unregister ? "DllUnregisterServer" : "DllRegisterServer";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RecordKey))
            {
                if (unregister)
                    key.DeleteValue(path, false);
                else
                    key.SetValue(path, entryPoint);
                key.Flush();
            }
            if (!silent)
                Console.WriteLine("{0} in {1} succeeded.", entryPoint, file);
            return 0;
        }
    }
}
