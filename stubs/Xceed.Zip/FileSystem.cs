/*
 * Stand-in for the Xceed.FileSystem classes of Xceed Zip for .NET, which no registry serves. It
 * holds only the members Talrelor.Deployment.InstallUtil calls: DiskFile and DiskFolder over the
 * local disk, and CopyTo into a destination folder (here only a Xceed.Zip.ZipArchive). As with
 * Xceed, copying a folder copies the folder itself, so a folder "data" arrives as "data/..." in
 * the destination; copying a file puts it at the destination's root. Progress is reported through
 * FileSystemEvents.ItemProgression before each item is copied.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Xceed.FileSystem
{
  /// <summary>A file or folder.</summary>
  public abstract class FileSystemItem
  {
    /// <summary>The full path of the item.</summary>
    public abstract string FullName { get; }

    /// <summary>The last part of the full path.</summary>
    public string Name
    {
      get { return Path.GetFileName(FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)); }
    }

    /// <summary>True when the item exists.</summary>
    public abstract bool Exists { get; }

    /// <summary>Creates the item, empty.</summary>
    public abstract void Create();
  }

  /// <summary>A file whose content can be read and written as a stream.</summary>
  public abstract class AbstractFile : FileSystemItem
  {
    /// <summary>Opens the file for reading.</summary>
    internal abstract Stream OpenRead();

    /// <summary>Opens the file for reading and writing, creating it when missing.</summary>
    internal abstract Stream OpenReadWrite();

    /// <summary>The file's last write time.</summary>
    internal abstract DateTime LastWriteTime { get; }

    /// <summary>Copies the file into destinationFolder, under its own name.</summary>
    public AbstractFile CopyTo(AbstractFolder destinationFolder, bool replaceExistingFiles)
    {
      if (!Exists)
        throw new FileNotFoundException("The file to copy does not exist", FullName);

      var items = new List<CopyItem> { new CopyItem(Name, this) };
      destinationFolder.Receive(items, null, null, replaceExistingFiles);
      return this;
    }
  }

  /// <summary>A folder that can receive copied items.</summary>
  public abstract class AbstractFolder : FileSystemItem
  {
    /// <summary>Lists the folder's files and sub-folders, folders before their contents.</summary>
    internal virtual IEnumerable<CopyItem> List(string prefix)
    {
      throw new NotSupportedException("This folder cannot be listed by the stand-in");
    }

    /// <summary>Writes the items (names relative to this folder) into this folder.</summary>
    internal virtual void Receive(IList<CopyItem> items, FileSystemEvents events, object userData, bool replaceExistingFiles)
    {
      throw new NotSupportedException("This folder cannot receive items in the stand-in");
    }

    /// <summary>
    /// Copies this folder, with all its files and sub-folders, into destinationFolder, raising
    /// events.ItemProgression (when events is given) before each item.
    /// </summary>
    public AbstractFolder CopyTo(FileSystemEvents events, object userData, AbstractFolder destinationFolder, bool replaceExistingFiles)
    {
      if (!Exists)
        throw new DirectoryNotFoundException("The folder to copy does not exist: " + FullName);

      var items = new List<CopyItem> { new CopyItem(Name + "/", this) };
      items.AddRange(List(Name + "/"));
      destinationFolder.Receive(items, events, userData, replaceExistingFiles);
      return this;
    }
  }

  /// <summary>One item to copy: its name relative to the destination ("/" separated, folders end in "/") and the source item.</summary>
  internal class CopyItem
  {
    internal CopyItem(string name, FileSystemItem source)
    {
      Name = name;
      Source = source;
    }

    internal string Name { get; private set; }
    internal FileSystemItem Source { get; private set; }
  }

  /// <summary>A file on the local disk.</summary>
  public class DiskFile : AbstractFile
  {
    private readonly string _fullName;

    public DiskFile(string fullName)
    {
      _fullName = Path.GetFullPath(fullName);
    }

    public override string FullName { get { return _fullName; } }

    public override bool Exists { get { return File.Exists(_fullName); } }

    /// <summary>Creates an empty file, replacing any content.</summary>
    public override void Create()
    {
      File.Create(_fullName).Dispose();
    }

    internal override Stream OpenRead()
    {
      return File.OpenRead(_fullName);
    }

    internal override Stream OpenReadWrite()
    {
      return new FileStream(_fullName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
    }

    internal override DateTime LastWriteTime { get { return File.GetLastWriteTime(_fullName); } }
  }

  /// <summary>A folder on the local disk.</summary>
  public class DiskFolder : AbstractFolder
  {
    private readonly string _fullName;

    public DiskFolder(string fullName)
    {
      _fullName = Path.GetFullPath(fullName);
    }

    public override string FullName { get { return _fullName; } }

    public override bool Exists { get { return Directory.Exists(_fullName); } }

    public override void Create()
    {
      Directory.CreateDirectory(_fullName);
    }

    internal override IEnumerable<CopyItem> List(string prefix)
    {
      foreach (var folder in Directory.GetDirectories(_fullName))
      {
        var sub = new DiskFolder(folder);
        yield return new CopyItem(prefix + sub.Name + "/", sub);
        foreach (var item in sub.List(prefix + sub.Name + "/"))
          yield return item;
      }
      foreach (var file in Directory.GetFiles(_fullName))
      {
        var diskFile = new DiskFile(file);
        yield return new CopyItem(prefix + diskFile.Name, diskFile);
      }
    }
  }

  /// <summary>Events raised while items are processed.</summary>
  public class FileSystemEvents
  {
    /// <summary>Raised before each item is processed.</summary>
    public event EventHandler<ItemProgressionEventArgs> ItemProgression;

    internal void OnItemProgression(object sender, ItemProgressionEventArgs e)
    {
      var handler = ItemProgression;
      if (handler != null)
        handler(sender, e);
    }
  }

  /// <summary>Progress over a set of items.</summary>
  public class ProgressionInfo
  {
    internal ProgressionInfo(int percent)
    {
      Percent = percent;
    }

    /// <summary>Whole percent of the items already processed.</summary>
    public int Percent { get; private set; }
  }

  /// <summary>Tells which item is about to be processed and how far the whole operation is.</summary>
  public class ItemProgressionEventArgs : EventArgs
  {
    internal ItemProgressionEventArgs(object userData, FileSystemItem currentItem, ProgressionInfo allItems)
    {
      UserData = userData;
      CurrentItem = currentItem;
      AllItems = allItems;
    }

    public object UserData { get; private set; }
    public FileSystemItem CurrentItem { get; private set; }
    public ProgressionInfo AllItems { get; private set; }
  }

  /// <summary>Tells which item failed and why.</summary>
  public class ItemExceptionEventArgs : EventArgs
  {
    internal ItemExceptionEventArgs(FileSystemItem currentItem, Exception exception)
    {
      CurrentItem = currentItem;
      Exception = exception;
    }

    public FileSystemItem CurrentItem { get; private set; }
    public Exception Exception { get; private set; }
  }
}
