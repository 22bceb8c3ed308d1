/*
 * Tells a Windows server edition from a client edition for EnhancedOSVersion. It reads the product
 * type Windows keeps in HKLM\SYSTEM\CurrentControlSet\Control\ProductOptions: WinNT on client
 * editions, ServerNT on servers and LanmanNT on domain controllers.
 */
using Microsoft.Win32;

namespace Talrelor.Deployment.IQ.Prereq
{
    /// <summary>
    /// Windows edition queries.
    /// </summary>
    internal static class WindowsVersion
    {
        private const string ProductOptionsKey = @"SYSTEM\CurrentControlSet\Control\ProductOptions";

        /// <summary>
        /// True when the ProductType value names a server edition (ServerNT or LanmanNT); a
        /// missing key or value counts as a client edition.
        /// </summary>
        public static bool IsWindowsServer()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ProductOptionsKey, false))
            {
                string productType = key == null ? null : key.GetValue("ProductType") as string;
                return productType != null && !productType.Equals("WinNT", System.StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
