/*
 * Facts about the machine and process that the registry wrappers and the logger need: the
 * operating system's bitness, whether the process runs under WOW64, and the folder shared by all
 * users where Talrelor keeps its data. Everything is answered from System.Environment, so it works
 * on Windows and on Mono alike.
 */
namespace Talrelor.Lib
{
    using System;
    using System.IO;

    /// <summary>
    /// Machine and process environment queries.
    /// </summary>
    public static class SelralinEnvironment
    {
        /// <summary>
        /// True when the operating system is 64-bit, whatever the bitness of this process.
        /// </summary>
        public static bool Is64BitMachine
        {
            get { return Environment.Is64BitOperatingSystem; }
        }

        /// <summary>
        /// True when a 32-bit process runs on a 64-bit operating system (WOW64).
        /// </summary>
        public static bool IsWowProcess
        {
            get { return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess; }
        }

        /// <summary>
        /// The Talrelor folder under the all-users application data folder
        /// (for example C:\ProgramData\Talrelor).
        /// </summary>
        public static string CommonDataPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talrelor"); }
        }
    }
}
