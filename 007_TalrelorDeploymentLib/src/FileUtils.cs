/*
 * Removes files and folders as thoroughly as it can. It first tries a plain delete after clearing
 * attributes, then moves a locked item into a hidden folder on the same drive, and last uses
 * MoveFileEx to delete at once or schedule removal at the next reboot. DeleteLockedFile chains
 * these steps: it calls DeleteFile with the pending-rename fallback, then DeleteFolderNative for
 * its temporary folder. It also builds file names stamped with the current UTC time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Talrelor.Deployment.Lib
{
    public class FileUtils
    {

        /// <summary>
        /// Chooses what DeleteFile does when deleting fails: rethrow, ignore, hand the path to
        /// DeleteFileNative, or retry a few times before rethrowing.
        /// </summary>
        public enum FileDeleteOptions
        {
            ThrowOnError,
            NeverThrow,
            FailOverToPendingFileRename,
            DeleteRetryOnError
        }

        private const int DeleteRetryCount = 3;
        private const int DeleteRetryDelayMs = 1000;

        [Flags]
        private enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 0x01,
            MOVEFILE_COPY_ALLOWED = 0x02,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x04,
            MOVEFILE_WRITE_THROUGH = 0x08
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

/// <summary>
/// Deletes a file in all cases (attributes are reset to normal)
/// </summary>
    public static void DeleteFile(string pathToFile, FileDeleteOptions options = FileDeleteOptions.ThrowOnError)
    {
      try
      {
        // A null or empty path is only logged and returned from, whatever the options; a path that
        // does not exist is skipped without error.
        if (String.IsNullOrEmpty(pathToFile)) 
        {
          Logger.Warn("Invalid argument.  PathToFile is null.");
          return;
        }

        if (File.Exists(pathToFile))
        {
          // Resetting the attributes to Normal clears ReadOnly, which would otherwise make
          // File.Delete fail.
          File.SetAttributes(pathToFile, FileAttributes.Normal);

          File.Delete(pathToFile);
        }
      }
      catch (Exception)
      {
        // NeverThrow matches neither check, so with it the error is swallowed without logging.
        if (options == FileDeleteOptions.ThrowOnError)
          throw;

        if (options == FileDeleteOptions.FailOverToPendingFileRename)
          DeleteFileNative(pathToFile);

        if (options == FileDeleteOptions.DeleteRetryOnError)
          DeleteFileWithRetry(pathToFile);
      }
    }

    /// <summary>
    /// Retries a failed delete (e.g. of a file still held briefly by a process that just ended);
    /// the last failure is thrown.
    /// </summary>
    private static void DeleteFileWithRetry(string pathToFile)
    {
      for (int attempt = 1; ; attempt++)
      {
        try
        {
          System.Threading.Thread.Sleep(DeleteRetryDelayMs);
          if (File.Exists(pathToFile))
          {
            File.SetAttributes(pathToFile, FileAttributes.Normal);
            File.Delete(pathToFile);
          }
          return;
        }
        catch (Exception ex)
        {
          Logger.Debug("Attempt {0} to delete {1} failed: {2}", attempt, pathToFile, ex.Message);
          if (attempt >= DeleteRetryCount)
            throw;
        }
      }
    }

    public static void DeleteFileNative(string path)
    {
           // Note that this option requires administrative privileges
        if (File.Exists(path))
        {
            // The first MoveFileEx call uses no flags and a null target. If it returns false, the
            // second call with MOVEFILE_DELAY_UNTIL_REBOOT asks Windows to delete the file at the
            // next restart.
            bool successful = MoveFileEx(path, null, 0);
            if (successful) return; // we use the system API if we are admin 
            successful = MoveFileEx(path, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
            if (successful) Logger.Debug("Marked file for deletion after reboot: " + path);
            else Logger.Debug("Failed to delete file: " + path);
        }
    }

/// <summary>
/// Delete locked file
/// </summary>
    public static void DeleteLockedFile(string file)
    {
        string filename = new FileInfo(file).Name;
        try
        {
          // The temporary folder is taken on the same drive as the file, so the move below stays
          // within one volume.
          string tempFilePath = PathUtils.GetTempFolderOnSameDrive(file);

          bool isDir = false;
          try
          {
            // Create a guid directory 
            string tempDirName = Path.Combine( tempFilePath, Guid.NewGuid().ToString() );

            Directory.CreateDirectory(tempDirName);

            // tempFilePath switches to the GUID folder only after that folder exists. If creation
            // fails, the file is moved straight into the temp folder and isDir stays false, so
            // that folder is not removed later.
            tempFilePath = tempDirName;

            var dirInfo = new DirectoryInfo(tempFilePath);
            dirInfo.Attributes = FileAttributes.Hidden;

            isDir = true;
          }
          catch (Exception ex)
          {
            Logger.ReportException("Create directory:" + tempFilePath, ex);
          }

          string dest = Path.Combine(tempFilePath, filename);
          try
          {
            File.Move(file, dest);
          }
          catch (Exception ex)
          {
            Logger.Warn("Attempt to move {0} failed: {1}", filename, ex.Message);
            // When the move fails, the delete is tried on the original path instead.
            dest = file;
          }
        
          // Failures fall over to MoveFileEx, so a file that is still locked is at worst scheduled
          // for deletion at reboot.
          DeleteFile(dest, FileDeleteOptions.FailOverToPendingFileRename);

          // The GUID folder is removed after the file: at once if possible, otherwise at reboot.
          if (isDir)
          {
            DeleteFolderNative(tempFilePath);
          }
        }
        catch ( Exception e)
        {
            Logger.Warn("Attempt to delete {0} failed: {1}", filename, e.Message);
        }
    }
/// <summary>
/// Deletes Files / Foldesr  from disk if possible.
/// Otherwise, if the folder is held somewhere else it schedules them for deletion after reboot
/// </summary>
        public static void DeleteFiles(List<string> dir)
        {
          // A null list throws ArgumentNullException; each entry is treated as a directory and
          // handed to RemoveDirectoryWithRetry.
          if (dir == null)
            throw new ArgumentNullException("dir");

          foreach (var d in dir)
          {
            var currentDirectory = new System.IO.DirectoryInfo(d);
            currentDirectory.RemoveDirectoryWithRetry();
          }
        }
  

/// <summary>
/// Deletes a folder using native MoveFileEx API call.
/// Otherwise, if the folder is held somewhere else it schedules them for deletion after reboot
/// </summary>
    public static void DeleteFolderNative(string path)
    {
           // Note that this option requires administrative privileges
        if (Directory.Exists(path))
        {
            // Same two-step MoveFileEx pattern as DeleteFileNative, applied to a directory.
            bool successful = MoveFileEx(path, null, 0);
            if (successful) return; // we use the system API if we are admin 
            successful = MoveFileEx(path, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
            if (successful) Logger.Write(LogLevel.Debug, "Marked folder for deletion after reboot: " + path);
            else Logger.Write(LogLevel.Debug, "Failed to delete folder: " + path);
            
        }
    }




    /// <summary>
    /// Returns baseName-timestamp.ext, or just the timestamp when baseName is null or empty, in
    /// which case ext is ignored; otherwise ext must be non-null. A dot is added only when ext
    /// lacks one, so "log" and ".log" give the same name.
    /// </summary>
    public static string GetTimestampedFileName(string baseName, string ext)
    {
        // build the timestamp
        string timestamp = System.DateTime.UtcNow.ToString("yyyy-MM-dd-HHmmssK");

        if (String.IsNullOrEmpty(baseName))
            return timestamp;
        else
        {
            string fileName = baseName + "-" + timestamp;

            if (!ext.StartsWith("."))
                fileName += ".";
            fileName += ext;

            return fileName;
        }
    }
}
}
