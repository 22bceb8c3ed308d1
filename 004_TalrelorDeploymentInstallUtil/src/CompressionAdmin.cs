/*
 * Packs and unpacks zip archives. Unpack extracts with System.IO.Compression into a folder,
 * rejecting entries that resolve outside it, and raises ItemProgress whenever the whole-number
 * percent of entries done changes. Pack adds a folder to a new or existing archive through Xceed
 * Zip and forwards Xceed progress to the same event or to the console. Both log their arguments
 * through LogFun, and failures during the archive work are rethrown wrapped, with the cause as
 * inner exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

using Talrelor.Deployment.Lib;

using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Zip;

namespace Talrelor.Deployment.InstallUtil
{
  public class CompressionAdmin
  {
    public delegate void CompressionProgressEventHandler(string filename, int percentComplete);

    /// <summary>
    /// Every instance sets the Xceed license key, before Pack creates any Xceed object.
    /// </summary>
    public CompressionAdmin()
    {
      Licenser.LicenseKey = "<XCEED-ZIP-LICENSE-KEY>";
    }

    public event CompressionProgressEventHandler ItemProgress;

    public void Unpack(string reason, string archiveFile, string folder)
    {
      using (LogFun logger = new LogFun(reason, archiveFile, folder))
      {
        if (string.IsNullOrEmpty(archiveFile) ||
            string.IsNullOrEmpty(folder))
        {
          throw new Exception("Invalid parameter running Unpack command");
        }

        if (!File.Exists(archiveFile))
        {
          throw new Exception(string.Format("Failure running Unpack command - {0} not found", archiveFile));
        }

        Directory.CreateDirectory(folder);

        // A trailing separator makes the prefix check match whole folder names: with base C:\Out\,
        // the path C:\Output\a.txt fails, whereas C:\Out would have let it pass.
        string baseDir = Path.GetFullPath(folder);
        if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
            !baseDir.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
        {
          baseDir += Path.DirectorySeparatorChar;
        }
 
        try
        {
          using (var archive = ZipFile.OpenRead(archiveFile))
          {
            var noOfEntry = archive.Entries.Count;
            int previousPercent = 0;
            int count = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
              // An entry such as ..\a.txt resolves outside baseDir and throws, which the catch
              // below wraps; the comparison ignores case.
              var path = Path.GetFullPath(Path.Combine(baseDir, entry.FullName));
              if (!path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
              {
                throw new IOException(string.Format("Archive entry {0} is outside the target folder", entry.FullName));
              }
              // A path with no file name, as for an entry ending in a separator, is a directory
              // entry and is created; file entries overwrite existing files.
              if (String.IsNullOrEmpty(Path.GetFileName(path)))
              {
                Directory.CreateDirectory(path);
              }
              else
              {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                entry.ExtractToFile(path, true);
              }

              // Percent is truncated and an event fires only when it changes: with 8 entries the
              // first gives 12, while with 300 the first two give 0 and send nothing.
              int currentPer = (int)(((float)(++count) / (float)noOfEntry) * 100d);
              if (currentPer != previousPercent)
              {
                CompressionProgressEventHandler handler = ItemProgress;
                if (handler != null)
                  handler(entry.FullName, currentPer);
                previousPercent = currentPer;
              }
            }
          }
        }
        catch (Exception ex)
        {
          throw new Exception("Failure running Unpack command", ex);
        }
      }
    }

    internal void Pack(string reason, string archiveFile, string folder)
    {
      using (LogFun logger = new LogFun(reason, archiveFile, folder))
      {
        if (string.IsNullOrEmpty(archiveFile) ||
            string.IsNullOrEmpty(folder))
        {
          throw new Exception("Invalid parameter running Pack command");
        }

        try
        {
          var archive = new DiskFile(archiveFile);

          // A missing archive file is created; an existing one is updated in place.
          if (!archive.Exists)
            archive.Create();
          else
            Logger.Debug("Updating archive file {0}", archiveFile);

          // New items are deflated at normal level with an empty encryption password.
          var zipArchive = new Xceed.Zip.ZipArchive(archive)
          {
            DefaultCompressionMethod = CompressionMethod.Deflated,
            DefaultCompressionLevel = Xceed.Compression.CompressionLevel.Normal,
            DefaultEncryptionPassword = string.Empty,
            DefaultEncryptionMethod = EncryptionMethod.WinZipAes,
            AllowSpanning = true
          };

          DiskFolder diskFolder = new DiskFolder(folder);

          var events = new ZipEvents();
          events.ItemProgression += OnItemProgression;
          // Spanning is allowed, but OnDiskRequired answers every request for another disk with
          // Fail, so the copy fails instead of waiting.
          events.DiskRequired += OnDiskRequired;

          diskFolder.CopyTo(events, null, zipArchive, true);
        }
        catch (Exception ex)
        {
          throw new Exception("Failure running Pack command", ex);
        }
      }
    }

    static void OnDiskRequired(object sender, DiskRequiredEventArgs e)
    {
      e.Action = DiskRequiredAction.Fail;
    }

    static void OnItemException(object sender, ItemExceptionEventArgs e)
    {
      Console.WriteLine("Exception processing {0} - {1}", e.CurrentItem.FullName, e.Exception.Message);
    }

    /// <summary>
    /// Items reported at 100 percent overall are skipped; otherwise progress goes to ItemProgress
    /// if subscribed, else to the console.
    /// </summary>
    void OnItemProgression(object sender, ItemProgressionEventArgs e)
    {
      if (e.CurrentItem != null)
      {
        if (e.AllItems.Percent >= 100)
          return;

        if (ItemProgress != null)
          ItemProgress(e.CurrentItem.FullName, e.AllItems.Percent);
        else
          Console.WriteLine("Processing {0} - {1} completed", e.CurrentItem.FullName, e.AllItems.Percent);
      }
    }
  }
}
