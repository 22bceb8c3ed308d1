/*
 * Stand-in for the Xceed.Zip classes of Xceed Zip for .NET, which no registry serves. It holds
 * only the members Talrelor.Deployment.InstallUtil calls. A ZipArchive is a folder backed by a zip
 * file; items copied into it are written with System.IO.Compression (deflate), the archive file
 * being opened for update for each copy and closed after it, so an existing archive keeps its
 * other entries. Encryption is not available here: a non-empty DefaultEncryptionPassword makes the
 * copy fail. The archive is always one file, so DiskRequired is never raised. Licenser only keeps
 * the key its caller sets; the stand-in checks none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  /// <summary>Holds the licence key set by the application.</summary>
  public static class Licenser
  {
    /// <summary>The licence key, kept as given.</summary>
    public static string LicenseKey { get; set; }
  }

  /// <summary>Encryption method of new zip entries.</summary>
  public enum EncryptionMethod
  {
    WinZipAes = 1
  }

  /// <summary>Answer to a request for another disk of a spanned archive.</summary>
  public enum DiskRequiredAction
  {
    Fail = 0
  }

  /// <summary>A request for another disk of a spanned archive.</summary>
  public class DiskRequiredEventArgs : EventArgs
  {
    public DiskRequiredAction Action { get; set; }
  }

  /// <summary>Zip events: the file-system events plus DiskRequired.</summary>
  public class ZipEvents : FileSystemEvents
  {
    /// <summary>Raised when a spanned archive needs another disk.</summary>
    public event EventHandler<DiskRequiredEventArgs> DiskRequired;
  }

  /// <summary>A zip file seen as a folder.</summary>
  public class ZipArchive : AbstractFolder
  {
    private readonly AbstractFile _zipFile;

    public ZipArchive(AbstractFile zipFile)
    {
      _zipFile = zipFile;
    }

    public Xceed.Compression.CompressionMethod DefaultCompressionMethod { get; set; }
    public Xceed.Compression.CompressionLevel DefaultCompressionLevel { get; set; }
    public string DefaultEncryptionPassword { get; set; }
    public EncryptionMethod DefaultEncryptionMethod { get; set; }
    public bool AllowSpanning { get; set; }

    public override string FullName { get { return _zipFile.FullName; } }

    public override bool Exists { get { return _zipFile.Exists; } }

    public override void Create()
    {
      _zipFile.Create();
    }

    /// <summary>
    /// Writes folder entries ("name/") and file entries. An existing entry of the same name is
    /// replaced when replaceExistingFiles is set, otherwise the copy fails.
    /// </summary>
    internal override void Receive(IList<CopyItem> items, FileSystemEvents events, object userData, bool replaceExistingFiles)
    {
      if (!string.IsNullOrEmpty(DefaultEncryptionPassword))
        throw new NotSupportedException("Encrypted zip entries are not supported by this stand-in");

      using (var stream = _zipFile.OpenReadWrite())
      using (var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Update))
      {
        for (int i = 0; i < items.Count; i++)
        {
          var item = items[i];
          if (events != null)
            events.OnItemProgression(this, new ItemProgressionEventArgs(userData, item.Source, new ProgressionInfo(i * 100 / items.Count)));

          var existing = archive.Entries.FirstOrDefault(e => e.FullName == item.Name);
          if (existing != null)
          {
            if (item.Name.EndsWith("/"))
              continue;
            if (!replaceExistingFiles)
              throw new IOException("The archive already holds " + item.Name);
            existing.Delete();
          }

          var file = item.Source as AbstractFile;
          if (file == null)
          {
            archive.CreateEntry(item.Name);
            continue;
          }

          var entry = archive.CreateEntry(item.Name, System.IO.Compression.CompressionLevel.Optimal);
          entry.LastWriteTime = file.LastWriteTime;
          using (var input = file.OpenRead())
          using (var output = entry.Open())
          {
            input.CopyTo(output);
          }
        }
      }
    }
  }
}
