/*
 * Rotates the Oracle listener's alert log (log.xml) and trace log (listener.log) by running
 * lsnrctl.exe from the Oracle home. Each reset reads the log folder from the listener, turns
 * log_status off, renames the active file with a timestamp, zips it beside itself, deletes the
 * unzipped copy and then prunes zip archives older than a given lifespan. log_status is switched
 * back on in a finally block, so a failure while moving or zipping does not leave listener logging
 * off. Parameter reads parse the " set to " line of lsnrctl's output, while parameter sets check
 * only the exit code. Every lsnrctl call looks up the executable again from
 * DatabaseUtils.GetOracleHome.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Lib;
using Xceed.FileSystem;
using Xceed.Zip;

namespace Talrelor.Deployment.InstallUtil
{
    public class LsnrctlUtils
    {
        /// <summary>
        /// The alert log lives in the folder named by the listener's log_directory parameter.
        /// Archives whose last write time is further back than logLifspan are deleted afterwards,
        /// even when there was no active log to rotate.
        /// </summary>
        public static void ResetAlertLog(TimeSpan logLifspan)
        {
            var directory = GetListenerParameter("log_directory");

            // Logging is turned off before the file is moved, so the listener is not writing to it
            // during the rename and zip.
            SetListenerParameter("log_status", "OFF");
            try
            {
                //  Backup the active log file
                var inputFilename = Path.Combine(directory, "log.xml");
                if (File.Exists(inputFilename))
                {
                    // The archive name keeps the stem and the extension and adds a timestamp, so
                    // log.xml becomes log-yyyy-MM-dd_HHmmssZ.xml. It is later zipped as
                    // log-yyyy-MM-dd_HHmmssZ.zip, which matches the "log-*.zip" cleanup pattern.
                    var archiveLogFile = GenerateFilenameWithDateTime(inputFilename);
                    
                    // move the active log file to the dated archive file
                    File.Move(inputFilename, archiveLogFile);

                    // zip the archived log file
                    PackSingleFile(archiveLogFile);

                    //  Wipe out the archived file
                    File.Delete(archiveLogFile);

                    Logger.Write(LogLevel.Info, Constants.LogArea,
                        "Listener alert log renamed and zipped to: " + Path.GetFileNameWithoutExtension(archiveLogFile));
                }

                // wipe out older files as required
                CleanupOldFiles(directory, "log-*.zip", logLifspan);
            }
            finally
            {
                // This runs even when the move, zip or cleanup throws; if this set fails as well,
                // its exception replaces the earlier one.
                SetListenerParameter("log_status", "ON");
            }
        }

        /// <summary>
        /// This works like ResetAlertLog, but on listener.log in the folder named by trc_directory,
        /// with "listener-*.zip" as the cleanup pattern. It toggles log_status, the same parameter
        /// the alert-log reset uses.
        /// </summary>
        public static void ResetTraceLog(TimeSpan logLifspan)
        {
            var directory = GetListenerParameter("trc_directory");

            SetListenerParameter("log_status", "OFF");
            try
            {
                //  Backup the active log file
                var inputFilename = Path.Combine(directory, "listener.log");
                if (File.Exists(inputFilename))
                {
                    var archiveLogFile = GenerateFilenameWithDateTime(inputFilename);

                    // move the active log file to the dated archive file
                    File.Move(inputFilename, archiveLogFile);

                    // zip the archived log file
                    PackSingleFile(archiveLogFile);

                    //  Wipe out the archived file
                    File.Delete(archiveLogFile);

                    Logger.Write(LogLevel.Info, Constants.LogArea,
                        "Listener trace log renamed and zipped to: " + Path.GetFileNameWithoutExtension(archiveLogFile));
                }

                // wipe out older files as required
                CleanupOldFiles(directory, "listener-*.zip", logLifspan);
            }
            finally
            {
                SetListenerParameter("log_status", "ON");
            }
        }

        /// <summary>
        /// Only the top folder is searched. A file is removed when its age by last write time is
        /// greater than the lifespan; with a 30-day lifespan, a zip last written 31 days ago goes
        /// and one written 29 days ago stays.
        /// </summary>
        private static void CleanupOldFiles(string directory, string search, TimeSpan lifespan)
        {
            var cleanupList = Directory.GetFiles(directory, search);
            foreach (var file in cleanupList)
            {
                var fileInfo = new FileInfo(file);
                if (DateTime.Now - fileInfo.LastWriteTime > lifespan)
                {
                    try
                    {
                        // A failed delete is logged and the loop moves on, so one locked file does
                        // not stop the cleanup of the rest.
                        File.Delete(file);
                        Logger.Info("Deleted file: " + file);
                    }
                    catch (Exception ex)
                    {
                        // what can we do?  just ignore it...
                        Logger.Write(LogLevel.Error, Constants.LogArea,
                            $"Failed to delete file: {file} ({ex.Message})");
                    }
                }
            }
        }

        /// <summary>
        /// The "u" format gives "yyyy-MM-dd HH:mm:ssZ" from local time. Colons are removed and the
        /// space becomes an underscore, giving "yyyy-MM-dd_HHmmssZ", which is placed between the
        /// stem and the extension.
        /// </summary>
        private static string GenerateFilenameWithDateTime(string inputFilename)
        {
            var directory = Path.GetDirectoryName(inputFilename);
            var extension = Path.GetExtension(inputFilename);
            var fileRoot = Path.GetFileNameWithoutExtension(inputFilename);
            var now = DateTime.Now.ToString("u");
            // Colons are not allowed in Windows file names.
            now = now.Replace(":", string.Empty);       // remove some common invalid chars
            now = now.Replace(" ", "_");

            var outputFilename = Path.Combine(directory, fileRoot + "-" + now + extension);
            return outputFilename;
        }

        /// <summary>
        /// This runs "lsnrctl show &lt;name&gt;" and returns everything after the first " set to "
        /// on any output line, up to the end of that line. A nonzero exit code, or output with no
        /// such line, throws.
        /// </summary>
        private static string GetListenerParameter(string parameterName)
        {
            var lsnrctl = GetLsnrctl();

            // need to use lsnrctl.exe to query the listener parameter
            var args = $"show {parameterName}";
            string result;
            var exitCode = ProcessUtils.LaunchAppAndWait(lsnrctl, args, out result);
            if (exitCode == 0)
            {
                // Outputs are similar to:
                //     LISTENER parameter "log_directory" set to C:\ORACLE_WCM\product\11.2.0\dbhome_1\NETWORK\trace
                //     LISTENER parameter "log_status" set to ON
                //     LISTENER parameter "log_file" set to listener.log
                var strings = Regex.Split(result, "\r\n|\r|\n");
                foreach (var str in strings)
                {
                    var index = str.IndexOf(" set to ");
                    if (index >= 0)
                    {
                        // For the output line ending in "set to listener.log", this returns
                        // "listener.log"; any trailing spaces are kept.
                        return str.Substring(index + " set to ".Length);
                    }
                }
            }
            throw new Exception("Failed to GET Oracle listener parameter value: " + parameterName);
        }

        /// <summary>
        /// When no Oracle home is found, the path stays empty, File.Exists returns false, and the
        /// same FileNotFoundException is thrown as for a missing executable.
        /// </summary>
        private static string GetLsnrctl()
        {
            var lsnrctl = string.Empty;
            var oracleHome = DatabaseUtils.GetOracleHome();
            if (!string.IsNullOrEmpty(oracleHome))
            {
                lsnrctl = Path.Combine(oracleHome, @"bin\lsnrctl.exe");
            }
            if (!File.Exists(lsnrctl))
            {
                throw new FileNotFoundException("Could not find lsnrctl.exe");
            }
            return lsnrctl;
        }

        /// <summary>
        /// The zip is named by replacing the input's extension with .zip in the same folder. If
        /// that zip already exists, the file is added to it rather than a new archive being
        /// started.
        /// </summary>
        private static void PackSingleFile(string inputFilename)
        {
            using (new LogFun(inputFilename))
            {
                if (string.IsNullOrEmpty(inputFilename))
                {
                    throw new Exception("Invalid parameter running Pack command");
                }
                if (!File.Exists(inputFilename))
                {
                    throw new FileNotFoundException("Could not find input file", inputFilename);
                }

                // the archive file will take the name of the target file with the extension (after the 
                //   last period) removed updated with zip as an extension.
                var archiveFile = Path.ChangeExtension(inputFilename, ".zip");
                try
                {
                    var archiveDiskFile = new DiskFile(archiveFile);
                    if (!archiveDiskFile.Exists)
                    {
                        archiveDiskFile.Create();
                    }
                    else
                    {
                        Logger.Write(LogLevel.Debug, Constants.LogArea, $"Updating archive file {archiveFile}");
                    }

                    var archive = new ZipArchive(archiveDiskFile);
                    archive.DefaultCompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                    archive.DefaultCompressionLevel = Xceed.Compression.CompressionLevel.Normal;
                    archive.DefaultEncryptionPassword = string.Empty;
                    archive.DefaultEncryptionMethod = EncryptionMethod.WinZipAes;
                    archive.AllowSpanning = true;

                    var diskFileToAdd = new DiskFile(inputFilename);
                    // The true argument lets an entry of the same name already in the archive be
                    // replaced.
                    diskFileToAdd.CopyTo(archive, true);
                }
                catch (Exception ex)
                {
                    // Any failure while creating or writing the archive is wrapped, so the caller
                    // sees one exception type with the cause inside.
                    throw new Exception("Failure running Pack command", ex);
                }
            }
        }

        /// <summary>
        /// This runs "lsnrctl set &lt;name&gt; &lt;value&gt;" and judges success only by a zero
        /// exit code; the command's output is not examined.
        /// </summary>
        private static void SetListenerParameter(string parameterName, string value)
        {
            var lsnrctl = GetLsnrctl();

            // need to use lsnrctl.exe to set the listener parameter
            var args = $"set {parameterName} {value}";
            string result;
            var exitCode = ProcessUtils.LaunchAppAndWait(lsnrctl, args, out result);
            if (exitCode != 0)
            {
                throw new Exception("Failed to SET Oracle listener parameter value: " + parameterName);
            }
        }
    }
}
