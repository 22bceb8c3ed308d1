/*
 * Extension methods that treat one fixed double bit pattern as an "uninitialized" marker and
 * format doubles as trimmed fixed-point strings.
 */
using System;
using System.Text;

namespace Talrelor.Lib
{
    public static class DoubleExtension
    {
        static byte[] b = { 0xfe, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
        static double UNITIALIZED = BitConverter.ToDouble(b, 0);

        public static bool isUninitialized(this double val)
        {
            // Compares the eight raw bytes against b, so a match needs the exact bit pattern
            // rather than numeric equality.
            Byte[] theBytes = BitConverter.GetBytes(val);
            for (int i = 0; i < 8; i++)
                if (theBytes[i] != b[i]) return false;
            return true;
        }

        public static double GetUninitialized(this double val)
        {
            return UNITIALIZED;
        }

        public static double GetNaN(this double val)
        {
            return Double.NaN;
        }
        
        public static bool isNaN(this double val)
        {
            // CompareTo treats NaN as equal to NaN, which == does not.
            return val.CompareTo(double.NaN) == 0;
        }

        public static string ToDecimalString(this double val)
        {
            if (isNaN(val))
                return string.Empty;

            // Example: 2 gives "2.0000000000000000", trimmed to "2.", so "2.0" is returned; 1.5
            // becomes "1.5".
            string r = val.ToString("F16").TrimEnd(new char[] { '0' });
            if (char.IsDigit(r[r.Length - 1]) || double.IsInfinity(val))
                return r;
            else
                return r + '0';
        }
    }
}
