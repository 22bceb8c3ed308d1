/*
 * Builds one digest that sums up a folder's file results, and merges two manifests into a new
 * manifest.
 */
using System;
using Talrelor.Deployment.Models;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Talrelor.Deployment.IQ
{
    public static class ManifestUtil
    {
        /// <summary>
        /// Sorting by name before the GetFileResultInfo strings are joined makes the digest
        /// independent of list order, and the joined text is hashed with MD5 through
        /// Crc.GenerateFromString. Returns null when the folder, or the install-name filter, leaves
        /// no file.
        /// </summary>
        public static Crc GetFolderCheckSum(VFFolderResult folder, string filterByInstallName = null)
        {
            string checkSumString = string.Empty;
            List<VFFileResult> files = folder.Files.OrderBy(file=>file.Name).ToList();
            if (!string.IsNullOrEmpty(filterByInstallName)) files = files.Where(x => x.InstallNames.Contains(filterByInstallName)).ToList();
            if (!files.Any()) return null;

            checkSumString = files.Aggregate(checkSumString, (current, file) => current + file.GetFileResultInfo());
          
            return Crc.GenerateFromString(checkSumString);
       
        }

        public static VFManifest MergeManifests(VFManifest manifest1, VFManifest manifest2)
        {
            var result = new VFManifest();
            // The result starts from manifest1's XML form rather than from manifest1 itself, and
            // only the result is changed below.
            result.FromXml(manifest1.ToXml());

            foreach (var folder in manifest2.Folders)
            {
                // Folder names match ignoring case; a folder from manifest2 with no match is added
                // whole, with all its files.
                var resFolder = result.Folders.FirstOrDefault(f => f.Name.Equals(folder.Name, StringComparison.InvariantCultureIgnoreCase));
                if (resFolder == null)
                {
                    Console.WriteLine("Adding Folder: " + folder.Name);
                    result.Folders.Add(folder);
                    continue;
                }

                Console.WriteLine("Folder Already Exists: " + folder.Name);
                Console.WriteLine("Merging Files in " + resFolder.Name);
                  
                foreach (var file in folder.Files)
                {
                    // A file counts as present only when both its name and its SourceDir match
                    // ignoring case, so the same name under another source directory becomes a
                    // second entry. Existing entries are never replaced, so manifest1's entries
                    // win.
                    var resFile = resFolder.Files.FirstOrDefault(f => (f.Name.Equals(file.Name, StringComparison.InvariantCultureIgnoreCase) 
                                                                       && String.Compare(f.SourceDir, file.SourceDir, StringComparison.InvariantCultureIgnoreCase) == 0));
                    if (resFile != null) continue;
                    Console.WriteLine("Adding File: " + file.Name + " to Folder: " + resFolder.Name);
                    resFolder.Files.Add(file);
                }
            }


            return result;
        }
    }
}
