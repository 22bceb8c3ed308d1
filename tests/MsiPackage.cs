/*
 * Test helper: builds a real Windows Installer package of a made-up product with Debian's wixl from
 * MsiData/Product.wxs, for the msiexec and msi.dll stand-ins.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace Talrelor.Tests
{
    internal static class MsiPackage
    {
        /// <summary>Writes <paramref name="package"/>: the product with the given codes, name and version.</summary>
        public static void Build(string package, string productCode, string name, string version, string upgradeCode, [CallerFilePath] string here = "")
        {
            var wixl = Process.Start(new ProcessStartInfo("wixl", string.Format("-D ProductCode={0} -D \"Name={1}\" -D Version={2} -D UpgradeCode={3} -o \"{4}\" \"{5}\"",
                productCode, name, version, upgradeCode, package, Path.Combine(Path.GetDirectoryName(here), "MsiData", "Product.wxs"))) { UseShellExecute = false });
            wixl.WaitForExit();
            Assert.Equal(0, wixl.ExitCode);
        }
    }
}
