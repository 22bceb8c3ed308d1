/*
 * Compares the top-level files of two folders by name and CRC-32 checksum and reports differences
 * as text. Each current file that is absent from the saved folder or has a different checksum adds
 * "name; " to the result. A non-empty result is also written to the output file. Different file
 * counts return "missing file" at once and write nothing.
 */
using System;
using System.IO;
using Talrelor.Deployment.IQ;

namespace Talrelor.Deployment.InstallUtil
{
    class VerifyKitToolsAdmin
    {
        public string VerifyKitTools(string currentFileFolder, string savedFileFolder, string writeout)
        {
            var result= string.Empty;
            if (!Directory.Exists(currentFileFolder) || !Directory.Exists(savedFileFolder))
                throw new ArgumentException("Invalid folder");

            DirectoryInfo dir1 = new DirectoryInfo(currentFileFolder);
            DirectoryInfo dir2 = new DirectoryInfo(savedFileFolder);

            var curFolderfiles = dir1.GetFiles();
            var savedFolderFiles=dir2.GetFiles();

            if (curFolderfiles.Length != savedFolderFiles.Length)
            {
                return result = "missing file";
            }

            foreach (FileInfo cur in curFolderfiles)
            {
                var found = false;
                foreach (FileInfo saved in savedFolderFiles)
                {
                    // The name comparison is ordinal and case-sensitive. For example, current
                    // a.dll and b.dll against saved a.dll and B.dll gives "b.dll; ".
                    if (cur.Name.Equals(saved.Name))
                    {
                        found = true;
                        var curFileCrc = Crc.Generate(cur.FullName, Crc.CrcAlgorithm.CRC32);
                        var savedFileCrc = Crc.Generate(saved.FullName, Crc.CrcAlgorithm.CRC32);
                        if (!curFileCrc.Equals(savedFileCrc))
                            result = result + cur.Name + "; ";
                    }
                }
                if (!found)
                    result = result + cur.Name + "; ";
            }

            if (!result.Equals(string.Empty))
            {
                // A failed delete is ignored, since the StreamWriter below opens with append false
                // and overwrites the file anyway.
                if (File.Exists(writeout))
                {
                    try
                    {
                        File.Delete(writeout);
                    }
                    catch
                    {
                    }
                }

                using (var sw = new StreamWriter(writeout, false))
                {
                    sw.WriteLine(result);
                }
            }
            return result;
        }
    }
}
