/*
 * Where the collectors find the installation: the UNIFI install folder that the installer records
 * in the registry, and the machine-wide program data folder that holds the acquisition data.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace LndDiagnostic
{
    static class Util
    {
        /// <summary>
        /// The collectors ask at the same time; Mono's emulated registry loses a key's values for a
        /// thread while another thread closes its own handle to that key, so they ask one at a time.
        /// </summary>
        static readonly object RegistryLock = new object();

        /// <summary>
        /// The INSTALLDIR value under HKLM SOFTWARE\Talrelor\UNIFI, which the installation
        /// registrar writes; throws when it is not set, so the asking collector reports an error.
        /// </summary>
        public static string GetUnifiPath()
        {
            lock (RegistryLock)
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Talrelor\UNIFI"))
            {
                string path = key == null ? null : key.GetValue("INSTALLDIR") as string;
                if (string.IsNullOrEmpty(path))
                    throw new InvalidOperationException(@"INSTALLDIR is not set under HKLM\SOFTWARE\Talrelor\UNIFI");
                return path;
            }
        }

        /// <summary>
        /// The Talrelor folder under the common application data folder, for example
        /// C:\ProgramData\Talrelor, which holds the Acquisition folder.
        /// </summary>
        public static string GetProgramDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talrelor");
        }
    }
}
