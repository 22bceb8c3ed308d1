/*
 * Reads one Windows Installer product property for a machine-wide installation and returns null on
 * any failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace LndDiagnostic.InstalledItems
{
    public static class NativeMethods
    {
        const int MSIINSTALLCONTEXT_MACHINE = 4;

        const uint ERROR_SUCCESS = 0;

        const uint ERROR_MORE_DATA = 234;

        [DllImport ("Msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiGetProductInfoEx
        (
            string szProductCode,
            string szUserSid,
            int dwContext,
            string szProperty,
            StringBuilder lpValue,
            ref int pcchValue
        );

        /// <summary>
        /// Makes two calls. The first, with no buffer, returns the value's length in characters
        /// without the terminator; one is added for the terminator, and the second call fills a
        /// buffer of that size. For a value of 1.2.3, the first call reports 5 and the buffer holds
        /// 6. The product code is sent braced and upper-case, and any status other than success or
        /// more-data gives null.
        /// </summary>
        public static string TryGetProductInfo(Guid productCode, MsiProperty property)
        {
            string productCodeStr = productCode.ToString ("B").ToUpperInvariant();
            string propertyStr = property.ToString();
            int length = 0;

            uint uiReturn = MsiGetProductInfoEx
            (productCodeStr,
             null,
             MSIINSTALLCONTEXT_MACHINE,
             propertyStr,
             null,
             ref length);

            switch (uiReturn)
            {
                case ERROR_SUCCESS:
                case ERROR_MORE_DATA:

                    length = length + 1;

                    StringBuilder sb = new StringBuilder (length);

                    uiReturn = MsiGetProductInfoEx
                    (productCodeStr,
                     null,
                     MSIINSTALLCONTEXT_MACHINE,
                     propertyStr,
                     sb,
                     ref length);

                    return uiReturn != ERROR_SUCCESS ? null : sb.ToString();
                default:
                    return null;
            }
        }
    }
}
