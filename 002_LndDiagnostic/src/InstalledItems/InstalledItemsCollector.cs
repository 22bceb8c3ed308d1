/*
 * Reads the device's installation-info file, which is stored either as plain XML or as text
 * encrypted with Talrelor.Lib.Crypto, and turns it into a DeviceInfo. Each item that has an MSI id
 * is filled in with details queried from Windows Installer. Invoke first tries the file as text;
 * if the first character is not '<', it rewinds the same FileStream and decrypts its text the way
 * the installation registrar encrypted it.
 * Both paths end in ReadXml, which builds the object graph and calls GatherInstalled for each
 * item, so all Installer queries run on the collector's task and honour its cancellation token.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Talrelor.Lib;

namespace LndDiagnostic.InstalledItems
{
    public class InstalledItemsCollector : IDiagnosticCollector<DeviceInfo>
    {
        /// <summary>
        /// The file's child elements are read in this namespace, while the root's attributes have
        /// no namespace.
        /// </summary>
        static readonly XNamespace DeploymentNamespace = "urn:www.talrelor.com/deployment";

        /// <summary>
        /// A read-only pass-through wrapper. Disposing it leaves the wrapped stream open, because
        /// base Stream disposal never touches source. So when the StreamReader is disposed, the
        /// FileStream stays open and can be rewound for the encrypted path.
        /// </summary>
        class SafeStream : Stream
        {
            readonly Stream source;

            public SafeStream(Stream source)
            {
                this.source = source;
            }

            public override bool CanRead
            {
                get { return source.CanRead; }
            }

            public override bool CanSeek
            {
                get { return source.CanSeek; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override void Flush()
            {
                throw new NotSupportedException();
            }

            public override long Length
            {
                get { return source.Length; }
            }

            public override long Position
            {
                get { return source.Position; }
                set { source.Position = value; }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return source.Read (buffer, offset, count);
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                return source.Seek (offset, origin);
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
        }

        public Task<DeviceInfo> Invoke(CancellationToken cancellationToken)
        {
            return Task.Factory.StartNew
            (() =>
            {
                // If the file is missing or can't be read, File.OpenRead throws and the returned
                // task faults.
                using (
                    FileStream fs =
                        File.OpenRead (Path.Combine (Util.GetUnifiPath(), @"IQ\Talrelor.InstallationInfo.xml")))
                {
                    // The reader detects a byte order mark, so Peek sees the first character of
                    // the text. An empty file gives -1 and falls through to the encrypted path.
                    using (StreamReader sr = new StreamReader (new SafeStream (fs), true))
                    {
                        if (sr.Peek() == '<')
                        {
                            using (XmlReader reader = XmlReader.Create (sr))
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                return ReadXml (reader, cancellationToken);
                            }
                        }
                    }

                    // The StreamReader has already buffered past the start, so the stream must be
                    // rewound to the first byte before decoding.
                    fs.Seek (0, SeekOrigin.Begin);

                    // The installation registrar writes the whole XML text through Crypto.Encrypt, so
                    // the whole file text goes back through Crypto.Decrypt to the XmlReader.
                    using (StreamReader encrypted = new StreamReader (fs))
                    {
                        using (XmlReader reader = XmlReader.Create (new StringReader (Crypto.Decrypt (encrypted.ReadToEnd()))))
                        {
                            // Cancellation is checked once here before parsing; later checks
                            // happen between Installer queries in GatherInstalled.
                            cancellationToken.ThrowIfCancellationRequested();
                            return ReadXml (reader, cancellationToken);
                        }
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// MoveToContent skips the declaration, comments and whitespace to reach the root element,
        /// which ReadFrom then loads whole. Missing attributes or elements cast to null, while a
        /// malformed deviceId or item GUID throws FormatException. The expected shape is a root
        /// holding installedItems containers of InstalledItem elements, whose children carry the
        /// item fields.
        /// </summary>
        static DeviceInfo ReadXml(XmlReader reader, CancellationToken ct)
        {
            reader.MoveToContent();

            XElement element = (XElement) XElement.ReadFrom (reader);

            return new DeviceInfo
                   {
                       Version = (string) element.Attribute ("version"),
                       VersionComment = (string) element.Attribute ("versionComment"),
                       DeviceId = (Guid?) element.Element (DeploymentNamespace + "deviceId"),
                       InstalledItems =
                           element.Elements (DeploymentNamespace + "installedItems")
                           .Elements (DeploymentNamespace + "InstalledItem")
                           .Select
                           (e =>
                           {
                               // The MsiId is read once and used both for the item and to decide
                               // whether Windows Installer is queried.
                               Guid? identifier = (Guid?) e.Element (DeploymentNamespace + "MsiId");
                               // Installer details come back only for a product in state 5,
                               // installed, so having them is what marks the item installed.
                               InstallationInfo installation =
                                   identifier != null ? GatherInstalled (identifier.Value, ct) : null;
                               // Each child of an InstallPaths element becomes one dictionary
                               // entry keyed by its local name; for example, <Bin>C:\x</Bin> gives
                               // Bin mapped to C:\x. A repeated name makes ToDictionary throw
                               // ArgumentException. ToList below runs the whole query, Installer
                               // calls included, before ReadXml returns.
                               return new InstalledItem
                                      {
                                          DeviceTypeId =
                                              (Guid?) e.Element (DeploymentNamespace + "DeviceTypeId"),
                                          DisplayName =
                                              (string) e.Element (DeploymentNamespace + "DisplayName"),
                                          InstallType =
                                              (string) e.Element (DeploymentNamespace + "InstallType"),
                                          InstallName =
                                              (string) e.Element (DeploymentNamespace + "InstallName"),
                                          InstallWeight =
                                              (string) e.Element (DeploymentNamespace + "InstallWeight"),
                                          MsiId = identifier,
                                          InstallPaths =
                                              e.Elements (DeploymentNamespace + "InstallPaths")
                                              .Elements()
                                              .ToDictionary (p => p.Name.LocalName, p => (string) p),
                                          Installed = installation != null,
                                          InstallationInfo = installation
                                      };
                           })
                           .ToList()
                   };
        }

        /// <summary>
        /// Returns null unless the product's State reads as the integer 5. Otherwise it fills each
        /// field with its own Installer query, each one preceded by a cancellation check. A
        /// property that can't be read stays null, so the result may be only partly filled. An
        /// OperationCanceledException thrown here carries the collector's own token, so the task
        /// ends as canceled.
        /// </summary>
        static InstallationInfo GatherInstalled(Guid msiId, CancellationToken ct)
        {
            string installed = NativeMethods.TryGetProductInfo (msiId, MsiProperty.State);

            if (string.IsNullOrEmpty (installed)) return null;

            int state;
            // The invariant culture keeps parsing independent of the machine's locale.
            if (!int.TryParse (installed, NumberStyles.Integer, CultureInfo.InvariantCulture, out state))
                return null;
            if (state != 5) return null;

            InstallationInfo info = new InstallationInfo();

            ct.ThrowIfCancellationRequested();
            info.HelpLink = NativeMethods.TryGetProductInfo (msiId, MsiProperty.HelpLink);

            ct.ThrowIfCancellationRequested();
            info.HelpTelephone = NativeMethods.TryGetProductInfo (msiId, MsiProperty.HelpTelephone);

            ct.ThrowIfCancellationRequested();
            info.InstallDate = NativeMethods.TryGetProductInfo (msiId, MsiProperty.InstallDate);

            ct.ThrowIfCancellationRequested();
            info.InstalledLanguage = NativeMethods.TryGetProductInfo (msiId, MsiProperty.InstalledLanguage);

            ct.ThrowIfCancellationRequested();
            info.ProductName = NativeMethods.TryGetProductInfo (msiId, MsiProperty.InstalledProductName);

            ct.ThrowIfCancellationRequested();
            info.InstallLocation = NativeMethods.TryGetProductInfo (msiId, MsiProperty.InstallLocation);

            ct.ThrowIfCancellationRequested();
            info.InstallSource = NativeMethods.TryGetProductInfo (msiId, MsiProperty.InstallSource);

            ct.ThrowIfCancellationRequested();
            info.LocalPackage = NativeMethods.TryGetProductInfo (msiId, MsiProperty.LocalPackage);

            ct.ThrowIfCancellationRequested();
            info.Publisher = NativeMethods.TryGetProductInfo (msiId, MsiProperty.Publisher);

            ct.ThrowIfCancellationRequested();
            info.UrlInfoAbout = NativeMethods.TryGetProductInfo (msiId, MsiProperty.URLInfoAbout);

            ct.ThrowIfCancellationRequested();
            info.UrlUpdateInfo = NativeMethods.TryGetProductInfo (msiId, MsiProperty.URLUpdateInfo);

            ct.ThrowIfCancellationRequested();
            info.VersionMinor = NativeMethods.TryGetProductInfo (msiId, MsiProperty.VersionMinor);

            ct.ThrowIfCancellationRequested();
            info.VersionMajor = NativeMethods.TryGetProductInfo (msiId, MsiProperty.VersionMajor);

            ct.ThrowIfCancellationRequested();
            info.Version = NativeMethods.TryGetProductInfo (msiId, MsiProperty.VersionString);
            
            return info;
        }

        /// <summary>
        /// The name that Diagnostics uses to label this collector's result.
        /// </summary>
        public string Name
        {
            get { return "InstalledItems"; }
        }
    }
}
