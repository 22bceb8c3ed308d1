/*
 * Path helpers for the deployment code: drive of a path, its disk size, a temp folder on the same
 * drive (so a move stays on one volume), trailing-separator trimming and a well-formedness test.
 */
using System;
using System.IO;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// File-system path helpers.
    /// </summary>
    public static class PathUtils
    {
        /// <summary>
        /// The folder part of a file path.
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// The drive of a path without the trailing separator, e.g. "D:" for D:\Server\bin.
        /// </summary>
        public static string GetDrive(string path)
        {
            string root = Path.GetPathRoot(Path.GetFullPath(path));
            string drive = RemoveTrailingSeparator(root);
            return drive.Length > 0 ? drive : root;
        }

        /// <summary>
        /// Total size in bytes of the disk that holds <paramref name="path"/>.
        /// </summary>
        public static ulong GetDiskTotalBytes(string path)
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            return (ulong)drive.TotalSize;
        }

        /// <summary>
        /// A temp folder on the same drive as <paramref name="path"/>: the user's temp folder when
        /// it is on that drive, otherwise a Temp folder at the drive's root.
        /// </summary>
        public static string GetTempFolderOnSameDrive(string path)
        {
            string root = Path.GetPathRoot(Path.GetFullPath(path));
            string temp = Path.GetTempPath();
            if (string.Equals(Path.GetPathRoot(temp), root, StringComparison.OrdinalIgnoreCase))
                return temp;
            return Path.Combine(root, "Temp");
        }

        /// <summary>
        /// The path without trailing directory separators.
        /// </summary>
        public static string RemoveTrailingSeparator(string path)
        {
            return path.TrimEnd('\\', '/');
        }

        /// <summary>
        /// True for a rooted path without invalid characters that resolves to a full path.
        /// </summary>
        public static bool IsValidPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return false;
            try
            {
                return Path.IsPathRooted(path) && Path.GetFullPath(path) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
