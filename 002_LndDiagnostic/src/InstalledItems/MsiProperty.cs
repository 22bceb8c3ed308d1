/*
 * Names the Windows Installer product properties that can be queried. NativeMethods sends a
 * member's name, not its number, as the property string. Renaming a member therefore changes which
 * property is requested, and each name must match the Installer's spelling, including case, as in
 * URLInfoAbout.
 */
using System;

namespace LndDiagnostic.InstalledItems
{
    /// <summary>
    /// Describes a MSI Product Info propery.
    /// </summary>
    [Serializable]
    public enum MsiProperty
    {
        /// <summary>
        /// The ProductName of the product.
        /// </summary>
        InstalledProductName,

        /// <summary>
        /// The Version of the product.
        /// </summary>
        VersionString,

        /// <summary>
        /// The help link of the product.
        /// </summary>
        HelpLink,

        /// <summary>
        /// The publisher of the product.
        /// </summary>
        Publisher,

        /// <summary>
        /// The location of the product.
        /// </summary>
        InstallLocation,

        /// <summary>
        /// The source path of the product.
        /// </summary>
        InstallSource,

        SourceType,

        /// <summary>
        /// The local cache package.
        /// </summary>
        LocalPackage,

        /// <summary>
        /// Queried by GatherInstalled, which keeps the returned text as it is.
        /// </summary>
        VersionMinor,

        VersionMajor,

        /// <summary>
        /// The URL for the update information of the product.
        /// </summary>
        URLUpdateInfo,

        /// <summary>
        /// The installed language of the product.
        /// </summary>
        InstalledLanguage,

        InstalledFeatures,

        EstimatedSize,

        /// <summary>
        /// A REG_SZ (string) value containing the date that Windows Installer installed the product. The date is in the form yyyymmdd. If Windows Installer did not install the product or if the install date is unknown, this string is empty.
        /// </summary>
        InstallDate,

        /// <summary>
        /// Fills InstallationInfo.UrlInfoAbout.
        /// </summary>
        URLInfoAbout,

        Readme,

        /// <summary>
        /// A REG_SZ value containing the telephone number for technical support for this product.
        /// </summary>
        HelpTelephone,

        /// <summary>
        /// A REG_SZ value containing the language ID for the product.
        /// </summary>
        ProductLanguage,

        ProductCode,

        InstallerError,

        /// <summary>
        /// Queried first by GatherInstalled. Its text is parsed as an integer, and only the value 5
        /// lets the other queries go ahead.
        /// </summary>
        State
    }
}
