/*
 * Turns a byte count into a short display string in binary units (1 kB = 1024 bytes), using the
 * largest unit the value reaches.
 */
namespace Talrelor.Deployment.Core
{
    public class StringFormatter
    {
        public static string FormatSizeString(ulong bytes)
        {
            double s = (double)bytes;
            if (s >= 1073741824)
            {
                s /= 1073741824.00;
                // Only GB values below 10 keep one decimal: 5368709120 bytes gives 5.0GB, while
                // 16106127360 gives 15GB. The kB and MB branches always round, so 1536 bytes shows
                // as 2kB.
                if (s < 10)
                    return string.Format("{0:0.0}GB", s);
                else
                    return string.Format("{0:N0}GB", s);
            }
            else if (s >= 1048576)
            {
                s /= 1048576.00;
                return string.Format("{0:N0}MB", s);
            }
            else if (s >= 1024)
            {
                s /= 1024.00;
                return string.Format("{0:N0}kB", s);
            }
            else
                return string.Format("{0:N0}B", s);
        }
    }
}
