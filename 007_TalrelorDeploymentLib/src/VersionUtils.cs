/*
 * Turns loose version text into System.Version and compares versions level by level.
 * GetVersionFromString strips letters and spaces, collapses repeated dots and keeps at most four
 * levels before Version.Parse, and the other methods build on it. StringExtensions.NthIndexOf
 * finds the dot at which the text is cut.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talrelor.Deployment.Lib
{
    public static class VersionUtils
    {
        public enum VersionCompareDepth
        {
            Major,
            Minor,
            Build,
            Revision
        }
        
        /// <summary>
        /// Parses the input string and returns a version with only major and minor levels, plus the build level
        /// when it is greater than zero.
        /// </summary>
        public static Version GetShortVersionFromString(string versionString)
        {
            var fullVersion = GetVersionFromString(versionString);
            return fullVersion.Build < 1
                ? new Version(fullVersion.Major, fullVersion.Minor)
                : new Version(fullVersion.Major, fullVersion.Minor, fullVersion.Build);
        }

        /// <summary>
        /// Parses the input string (up to 4 levels) and returns a .NET System.Version.
        /// Letters and spaces are removed, and anything from the fourth decimal point on is cut off.
        /// </summary>
        /// <param name="versionString">Any arbitrary string</param>
        /// <returns></returns>
        public static Version GetVersionFromString(string versionString)
        {
            // strip alpha chars and spaces from version string
            string cleanString = Regex.Replace(versionString, "[a-zA-Z ]", "");
            // remove doubled dots
            while (cleanString.Contains(".."))
            {
                cleanString = cleanString.Replace("..", ".");
            }

            // truncate string to maximum 4 levels
            var secondDecPt = cleanString.NthIndexOf(".", 4);
            if (secondDecPt > 0)
            {
                cleanString = cleanString.Substring(0, secondDecPt);
            }

            // parse string
            var version = Version.Parse(cleanString);
            return version;
        }

        /// <summary>
        /// Determines if one version string is equal to another at the specified depth of comparison
        /// </summary>
        /// <param name="ver1">A version string (arbitrary format, but placed into System.Version)</param>
        /// <param name="ver2">A version string (arbitrary format, but placed into System.Version)</param>
        /// <param name="depth">The levels to compare- Major, Minor, etc.</param>
        /// <returns>True if all checked versions are equal</returns>
        public static bool VersionEquals(string ver1, string ver2, VersionCompareDepth depth)
        {
            // Both strings go through GetVersionFromString, so either one can throw on text that
            // does not parse.
            var v1 = GetVersionFromString(ver1);
            var v2 = GetVersionFromString(ver2);

            return VersionEquals(v1, v2, depth);
        }

        /// <summary>
        /// Determines if one version is equal to another at the specified depth of comparison
        /// </summary>
        /// <param name="v1">Any System.Version</param>
        /// <param name="v2">Any System.Version</param>
        /// <param name="depth">The levels to compare- Major, Minor, etc.</param>
        /// <returns>True if all checked versions are equal</returns>
        public static bool VersionEquals(Version v1, Version v2, VersionCompareDepth depth)
        {
            // Levels are compared from Major downward and stop at depth; unset levels are -1, so
            // at Build depth 1.2 and 1.2.0 differ. Revision depth compares all four levels.
            if (v1.Major != v2.Major)
                return false;
            if (depth == VersionCompareDepth.Major)
                return true;

            if (v1.Minor != v2.Minor)
                return false;
            if (depth == VersionCompareDepth.Minor)
                return true;

            if (v1.Build != v2.Build)
                return false;
            if (depth == VersionCompareDepth.Build)
                return true;

            if (v1.Revision != v2.Revision)
                return false;

            return true;
        }


    }


    static class StringExtensions
    {
        /// <summary>
        /// Finds the nth index of a value in a string.
        /// </summary>
        /// <param name="target">String to search</param>
        /// <param name="value">Value to search for</param>
        /// <param name="n">1-based index</param>
        /// <returns>Index of nth occurrence, or -1 if not found</returns>
        public static int NthIndexOf(this string target, string value, int n)
        {
            // Counts matches from the left with n starting at 1 and resumes one character after
            // each hit, so overlapping matches count; e.g. NthIndexOf("1.2.3", ".", 2) is 3. Fewer
            // than n matches, or n below 1, gives -1.
            int start = 0;
            int count = 0;
            while (true)
            {
                start = target.IndexOf(value, start);
                if (start < 0)
                    return start;

                count++;
                if (count == n)
                    return start;

                start += 1;
            }
        }
    }

}
