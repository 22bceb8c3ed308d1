/*
 * P/Invoke declarations for the two Windows Installer (msi.dll) functions InstallationRegistrar
 * uses to walk the installed products and read their properties. Both return 0 (ERROR_SUCCESS) on
 * success; MsiEnumProducts returns ERROR_NO_MORE_ITEMS once the index passes the last product.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Talrelor.Deployment.Core
{
    /// <summary>
    /// msi.dll functions for enumerating installed products.
    /// </summary>
    internal static class MsiInstaller
    {
        /// <summary>
        /// Writes the product code (a braced GUID, 38 characters plus null) of the product at
        /// iProductIndex into lpProductBuf.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern int MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);

        /// <summary>
        /// Reads the named product property (ProductName, VersionString, ...) into lpValueBuf;
        /// pcchValueBuf holds the buffer size in and the value length out.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        internal static extern int MsiGetProductInfo(string product, string property, StringBuilder lpValueBuf, ref int pcchValueBuf);
    }
}
