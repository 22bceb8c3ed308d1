/*
 * Path string helpers that treat a trailing backslash as optional, and a byte-count display helper.
 */
using System;

namespace Talrelor.Deployment.Core
{
    public static class DepExtensions
    {
        /// <summary>
        /// Adds one backslash only when it is missing. A null string throws.
        /// </summary>
        public static string AppendSlash(this String s)
        {
            if (!s.EndsWith("\\"))
                s += @"\";

            return s;
        }

        /// <summary>
        /// Similar to the String.Equals, but returns true if strings are equal regardless of
        /// whether one string ends in a "\" and the other doesn't.  NOTE: both strings are 'null'
        /// or 'empty', return true.
        /// </summary>
        public static bool PathEquals(this String path1, String path2)
        {
            if (String.IsNullOrEmpty(path1) && String.IsNullOrEmpty(path2))
            {
                return true;
            }
            else if (String.IsNullOrEmpty(path1) || String.IsNullOrEmpty(path2))
            {
                return false;
            }
            // Example: C:\Data and c:\data\ both end in a backslash after AppendSlash and compare
            // equal ignoring case. Forward slashes are not treated as separators.
            return AppendSlash(path1).Equals(AppendSlash(path2), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Byte count as a display string in binary units; see StringFormatter.FormatSizeString.
        /// </summary>
        public static string FormatSizeString(this ulong bytes)
        {
            return StringFormatter.FormatSizeString(bytes);
        }
    }
}
