/*
 * Names the log file of one installer run: the base name with a UTC timestamp and the .log
 * extension (FileUtils.GetTimestampedFileName), inside the given folder, which is created when
 * missing so that the installer can write there.
 */
using System.IO;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    internal static class LogNameGenerator
    {
        /// <summary>
        /// Full path of a new log file for baseName in folder, for example
        /// folder\Driver-2024-05-01-101500Z.log.
        /// </summary>
        public static string GenerateName(string baseName, string folder)
        {
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, FileUtils.GetTimestampedFileName(baseName, "log"));
        }
    }
}
