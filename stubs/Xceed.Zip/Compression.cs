/*
 * Stand-in for the Xceed.Compression enums of Xceed Zip for .NET, which no registry serves. Only
 * the members Talrelor.Deployment.InstallUtil names are here; ZipArchive deflates at
 * System.IO.Compression's optimal level for them.
 */
namespace Xceed.Compression
{
  /// <summary>Compression method of new zip entries (the zip format's method number).</summary>
  public enum CompressionMethod
  {
    Deflated = 8
  }

  /// <summary>Compression level of new zip entries.</summary>
  public enum CompressionLevel
  {
    Normal = 6
  }
}
