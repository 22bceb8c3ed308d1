/*
 * Formats a Guid as 32 upper-case hexadecimal digits, without hyphens or braces.
 */
using System;

namespace Talrelor.Lib
{
    public static class SelralinGuid
    {
        public static string ToString(Guid guid)
        {
            return guid.ToString("N").ToUpper();
        }
    }
}
