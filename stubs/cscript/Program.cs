/*
 * Stand-in for Windows' cscript.exe (Windows Script Host), only the switch the Registrar's SetScriptHost (004)
 * gives it:  cscript.exe //h:cscript | //h:wscript
 * It sets the default script host where Windows keeps it: the default verb of each script file class under
 * HKLM\SOFTWARE\Classes (HKEY_CLASSES_ROOT: VBSFile, VBEFile, JSFile, JSEFile, WSFFile), the default value of
 * its Shell key: Open2 (the CScript.exe command) for cscript, Open (the WScript.exe command) for wscript. It
 * prints "The default script host is now set to "cscript.exe"." and exits 0. Anything else (another host, a
 * script to run, no switch) is refused with exit code 1.
 */
using System;
using Microsoft.Win32;

namespace CScript
{
    /// <summary>
    /// cscript's //H switch over the script file classes' default verbs.
    /// </summary>
    public static class Program
    {
        private static readonly string[] ScriptClasses = { "VBSFile", "VBEFile", "JSFile", "JSEFile", "WSFFile" };

        public static int Main(string[] args)
        {
            string host = null;
            foreach (string arg in args)
            {
                if (!arg.StartsWith("//h:", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("Input Error: Unknown option \"{0}\" specified.", arg);
                    return 1;
                }
                host = arg.Substring(4).ToLowerInvariant();
                if (host != "cscript" && host != "wscript")
                {
                    Console.WriteLine("Input Error: Invalid host name \"{0}\" specified.", arg.Substring(4));
                    return 1;
                }
            }
            if (host == null)
            {
                Console.WriteLine("Usage: CScript scriptname.extension [option...] [arguments...]");
                Console.WriteLine(" //H:CScript    Changes the default script host to CScript.exe");
                Console.WriteLine(" //H:WScript    Changes the default script host to WScript.exe (default)");
                return 1;
            }
            foreach (string scriptClass in ScriptClasses)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Classes\" + scriptClass + @"\Shell"))
                {
                    key.SetValue("", host == "cscript" ? "Open2" : "Open");
                    key.Flush();
                }
            }
            Console.WriteLine("The default script host is now set to \"{0}.exe\".", host);
            return 0;
        }
    }
}
