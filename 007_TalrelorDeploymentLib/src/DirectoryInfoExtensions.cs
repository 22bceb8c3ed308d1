/*
 * Folder deletion helpers used across deployment: delete a folder tree item by item (clearing
 * read-only attributes that make a plain delete fail), delete only its contents, and retry a
 * removal before scheduling it for the next reboot.
 */
using System;
using System.IO;
using System.Threading;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Extension methods on <see cref="DirectoryInfo"/> for removing folders.
    /// </summary>
    public static class DirectoryInfoExtensions
    {
        /// <summary>
        /// What DeleteFolderRecursive removes. DeleteFolderContents keeps the folder itself;
        /// FolderOnly removes the folder tree with a single framework call; DeleteRootFolder and
        /// DeleteEvenNotEmpty remove every item, read-only ones included, and then the folder.
        /// </summary>
        public enum FolderDeleteOptions
        {
            FolderOnly,
            DeleteFolderContents,
            DeleteRootFolder,
            DeleteEvenNotEmpty
        }

        private const int RetryCount = 3;
        private const int RetryDelayMs = 500;

        /// <summary>
        /// Deletes the folder's contents and, unless the option is DeleteFolderContents, the folder.
        /// A missing folder is left alone.
        /// </summary>
        public static void DeleteFolderRecursive(this DirectoryInfo folder, FolderDeleteOptions options = FolderDeleteOptions.DeleteRootFolder)
        {
            folder.Refresh();
            if (!folder.Exists)
                return;

            if (options == FolderDeleteOptions.FolderOnly)
            {
                folder.Delete(true);
                return;
            }

            foreach (var file in folder.GetFiles())
            {
                file.Attributes = FileAttributes.Normal;
                file.Delete();
            }
            foreach (var dir in folder.GetDirectories())
            {
                dir.DeleteFolderRecursive(FolderDeleteOptions.DeleteRootFolder);
            }

            if (options != FolderDeleteOptions.DeleteFolderContents)
            {
                folder.Attributes = FileAttributes.Normal;
                folder.Delete(false);
            }
        }

        /// <summary>
        /// Deletes the folder; with <paramref name="recursive"/> its whole tree.
        /// </summary>
        public static void RemoveDirectory(this DirectoryInfo folder, bool recursive)
        {
            if (recursive)
                folder.DeleteFolderRecursive(FolderDeleteOptions.DeleteRootFolder);
            else
                folder.Delete(false);
        }

        /// <summary>
        /// Tries a few times to delete the folder tree; if it is still held, it is scheduled for
        /// deletion at the next reboot.
        /// </summary>
        public static void RemoveDirectoryWithRetry(this DirectoryInfo folder)
        {
            for (int attempt = 1; attempt <= RetryCount; attempt++)
            {
                try
                {
                    folder.DeleteFolderRecursive(FolderDeleteOptions.DeleteRootFolder);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Debug("Attempt {0} to delete {1} failed: {2}", attempt, folder.FullName, ex.Message);
                    Thread.Sleep(RetryDelayMs);
                }
            }
            FileUtils.DeleteFolderNative(folder.FullName);
        }
    }
}
