/*
 * The installation summary log: a short, human-readable account of each install or uninstall
 * (start, the main steps, the end and its result), appended to
 * <CommonApplicationData>\Talrelor\Logs\Installation\InstallationSummary.log, beside the per-run
 * installation logs. Lines are censored; by default each line is also written to the main log.
 */
using System;
using System.Globalization;
using System.IO;
using JetBrains.Annotations;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Appends the installation summary to the shared summary log file.
    /// </summary>
    public static class InstallationSummaryLog
    {
        private const int DividerWidth = 80;
        private static readonly object _lock = new object();

        /// <summary>
        /// Full path of the summary log file.
        /// </summary>
        private static string LogFile
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                    "Talrelor", "Logs", "Installation", "InstallationSummary.log");
            }
        }

        /// <summary>
        /// Opens the summary of an installation: a large divider, the product and version, the
        /// action with the time, optional machine information, then a small divider.
        /// </summary>
        public static void StartInstallation(string productName, string version, string action, Func<string> printMachineInfo = null)
        {
            WriteLargeDivider();
            WriteLog(string.Format("{0} {1}", productName, version), true);
            WriteLog(string.Format("{0} - {1}", action, Now()), true);
            if (printMachineInfo != null)
                WriteLog(printMachineInfo(), true);
            WriteSmallDivider();
        }

        /// <summary>
        /// Closes the summary of an installation with the product, version and result message.
        /// </summary>
        public static void EndInstallation(string productName, string version, string message)
        {
            WriteSmallDivider();
            WriteLog(string.Format("{0} {1}", productName, version), true);
            WriteLog(string.Format("{0} - {1}", message, Now()), true);
            WriteLargeDivider();
        }

        /// <summary>
        /// Writes a formatted line to the summary and to the main log.
        /// </summary>
        [StringFormatMethod("format")]
        public static void WriteLog(string format, params object[] args)
        {
            WriteLog(args == null || args.Length == 0 ? format : string.Format(format, args), true);
        }

        /// <summary>
        /// Writes a line to the summary; <paramref name="writeToLog"/> false keeps it out of the
        /// main log (used by the log sink that feeds the summary, which would otherwise loop).
        /// </summary>
        public static void WriteLog(string text, bool writeToLog)
        {
            string line = LogCensor.ApplyCensor(text);
            if (writeToLog)
                Logger.Info("{0}", line);
            Append(line);
        }

        /// <summary>
        /// Writes a line of dashes, with the title in it when one is given.
        /// </summary>
        public static void WriteSmallDivider(string title = null)
        {
            string line = string.IsNullOrEmpty(title)
                ? new string('-', DividerWidth)
                : ("---- " + title + " ").PadRight(DividerWidth, '-');
            WriteLog(line, false);
        }

        /// <summary>
        /// Writes a line of equals signs, between installations.
        /// </summary>
        public static void WriteLargeDivider()
        {
            WriteLog(new string('=', DividerWidth), false);
        }

        private static string Now()
        {
            return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A summary line that cannot be written is noted in the main log; it never fails the install.
        /// </summary>
        private static void Append(string line)
        {
            try
            {
                lock (_lock)
                {
                    string file = LogFile;
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, line + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Could not write the installation summary log: {0}", ex.Message);
            }
        }
    }
}
