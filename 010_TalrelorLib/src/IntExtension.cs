/*
 * Extension methods reserving Int32.MinValue as the "uninitialized" marker and Int32.MaxValue as
 * the NaI marker, with Null and Bad as aliases for the two tests.
 */
using System;

namespace Talrelor.Lib
{
    public static class IntExtension
    {
        static int UNITIALIZED = Int32.MinValue;
        static int NaI = Int32.MaxValue;

        public static bool isUninitialized(this int val)
        {
            // A genuine value of exactly Int32.MinValue cannot be told apart from the marker.
            return val == UNITIALIZED;
        }

        public static int GetUninitialized(this int val)
        {
            return UNITIALIZED;
        }

        public static bool isNaI(this int val)
        {
            return val == NaI;
        }

        public static int GetNaI(this int val)
        {
            return NaI; // Using Int32.MaxValue instead of UINT32.MaxValue because legacy Integer isn't UINT
        }

        public static bool Bad(this int val)
        {
            return val.isNaI();
        }

        public static bool Null(this int val)
        {
            return val.isUninitialized();
        }
    }
}
