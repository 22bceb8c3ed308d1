/*
 * Writes a plain-text catalog of a manifest's expected files and overwrites any existing output
 * file. The catalog has a banner with the install name, then each folder in name order with its
 * files in name order, indented four spaces.
 */
using System.IO;

using System.Linq;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.IQ
{
    public class ManifestConverter
    {
        public static void ConvertManifestToCatalog(string inputManifest, string outputCatalog)
        {
            var manifest = new VFManifest(inputManifest, true);
            using (var sw = new StreamWriter(outputCatalog, false))
            {
            	sw.WriteLine("=============================================================");
                sw.WriteLine("  Installation Catalog: " + manifest.InstallName);
				sw.WriteLine("=============================================================");
				sw.WriteLine("  Files marked with an asterisk denote the files hash value is not checked.");
                sw.WriteLine();     
                var folders = manifest.Folders.OrderBy(folder => folder.Name);
                
                foreach (var folder in folders)
                {
                    // Folders without files are left out entirely, including their separator line
                    // and name.
                    if (folder.Files.Count == 0) continue;
                    sw.WriteLine("-------------------------------------------------------------");
                    sw.WriteLine(folder.Name);

                    var files = folder.Files.OrderBy(file => file.Name);
                    foreach (var file in files)
                    {
                        var line = "    " + file.Name;
                        // The asterisk marks a file whose presence is checked but whose hash is
                        // not; a file with neither check gets no mark.
                        if (file.TestExistance && !file.TestHashValue) line += "*";
                        sw.WriteLine(line);
                    } 
                    sw.WriteLine();
                }
            }

        }
    }
}
