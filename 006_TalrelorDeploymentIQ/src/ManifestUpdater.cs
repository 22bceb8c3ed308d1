/*
 * Refreshes the per-file facts in a verification manifest: for every file in every folder it
 * resolves the source path through VarExpander, then records the file's version string, UTC
 * last-write time and hash, or counts the file as failed when it is missing. UpdateManifest resets
 * three counters and then drives UpdateManifestFile for each file, so progress events carry a
 * running position out of the total. The counters are instance state shared by both methods, so
 * calling UpdateManifestFile on its own continues counting from the last run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Talrelor.Deployment.Core;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.IQ.Internal;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;
using Talrelor.Lib;

namespace Talrelor.Deployment.IQ
{
    public class ManifestUpdater : IManifestUpdater
    {
        public event ProgressEventHandler Progress;
        private int _currentFile;
        private int _failedFiles;
        private int _totalFiles;

        /// <summary>
        /// Returns the first attribute of type T on the assembly, inherited ones included; it
        /// throws instead of returning null when none is set, so callers can use the result
        /// directly.
        /// </summary>
        private static T GetAssemblyAttribute<T>(Assembly asm) where T : class
        {
            var attributes = (T[])asm.GetCustomAttributes(typeof(T), true);
            if (attributes.Length == 0)
            {
                throw new Exception(String.Format("Attribute not set for assembly.  Assembly={0}, AttributeType={1}", asm.FullName, typeof(T)));
            }

            return attributes[0];
        }

        #region Implementation of IManifestUpdater

        public int UpdateManifest(IVFManifest manifest)
        {
            // GetEntryAssembly can return null, and GeneratorVersion then keeps whatever value it
            // already had.
            var asm = Assembly.GetEntryAssembly();
            if (asm != null)
                manifest.GeneratorVersion = GetAssemblyAttribute<AssemblyFileVersionAttribute>(asm).Version;
            _failedFiles = 0;
            _currentFile = 0;
            _totalFiles = 0;
            // The total is the sum of file counts across folders, e.g. folders with 3 and 2 files
            // give 5, and it is the denominator in every progress event.
            _totalFiles = manifest.Folders.Sum(folder => folder.Files.Count);

            foreach (var folder in manifest.Folders)
            {
                foreach (var file in folder.Files)
                {
                    UpdateManifestFile(file);
                    // ResetItem raises a ListChanged event for this position so bound views show
                    // the new values; IndexOf finds the first equal entry.
                    folder.Files.ResetItem(folder.Files.IndexOf(file));
                }
            }

            if (Progress != null)
            {
                var status = "Update Complete (SUCCESS)";
                if (_failedFiles != 0)
                    status = string.Format("Update Complete - {0} file(s) FAILED to update", _failedFiles);
                // The final event reports how many files were processed and a status that depends
                // on whether any file failed.
                Progress(this, new ProgressEventArgs(_currentFile, status, _totalFiles));
            }

            // The return value is the number of missing files; zero means every file was updated.
            return _failedFiles;
        }

        public void UpdateManifestFile(VFFileTestDefinition file)
        {
            if (Progress != null)
                Progress(this, new ProgressEventArgs(++_currentFile, "   " + file.Name, _totalFiles));


            var localSourceDir = VarExpander.ExpandVars(file.SourceDir);
            var filePath = Path.Combine(localSourceDir, file.Name);

            // A missing file keeps its previous Version, ModDttm and HashValue, because these
            // fields are cleared only after this check.
            if (!File.Exists(filePath))
            {
                _failedFiles++;
                if (Progress != null)
                    Progress(this,
                             new ProgressEventArgs(_currentFile, string.Format("ERROR: File not found: {0}", file.Name),
                                                   _totalFiles));
                return;
            }

            // Clearing first means an exception from any later step leaves the remaining fields
            // null rather than holding older values.
            file.Version = null;
            file.ModDttm = null;
            file.HashValue = null;

            var fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
            var version = fileVersionInfo.FileVersion;
            if (version != null)
            {
                // Version resources may hold text after a carriage return; only the part before
                // the first one is kept, e.g. "1.2.3\r\nBeta" becomes "1.2.3".
                if (version.Contains("\r"))
                    version = version.Substring(0, version.IndexOf('\r'));
            }
            file.Version = version;
            var fi = new FileInfo(filePath);
            file.ModDttm = SelralinDateTime.FromFileTimeUtc(fi.LastWriteTimeUtc.ToFileTimeUtc());
            file.HashValue = InstallationQualification.GetHashValue(file.Name, filePath);
        }

        #endregion
    }
}
