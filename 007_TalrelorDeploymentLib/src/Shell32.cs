/*
 * Resolves special shell folders, identified by CSIDL numbers, to file-system paths through the
 * native SHGetFolderPath call.
 */
using System;
using System.Text;
using System.Security.Permissions;
using System.Runtime.InteropServices;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Provides well-known file-system paths.
    /// </summary>
    /// <remarks>For windows messages, see: http://msdn.microsoft.com/en-us/library/windows/desktop/dd375807(v=vs.85).aspx</remarks>
    public class Shell32
    {
        // get the folder path so we can replace the file on the all user's desktop
        public const int CSIDL_COMMON_DESKTOPDIRECTORY = 25;
        public const int CSIDL_COMMON_STARTMENU = 22;
        public const int CSIDL_WINDOWS = 36;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, [Out] StringBuilder pszPath);

        public static string GetFolderPath(int pathId)
        {
            try
            {
                // 260 characters is the Win32 MAX_PATH limit the call writes into; the returned
                // code is not examined. If the call or the path-discovery permission demand throws
                // (no shell32, as under Mono), the Windows folder is the WINDIR setting and any
                // other folder an empty string.
                StringBuilder sb = new StringBuilder(260);
                int result = SHGetFolderPath(IntPtr.Zero, pathId, IntPtr.Zero, 0, sb);
                string folder = sb.ToString();

                new FileIOPermission(FileIOPermissionAccess.PathDiscovery, folder).Demand();
                return folder;
            }
            catch (Exception)
            {
                return pathId == CSIDL_WINDOWS ? Environment.GetEnvironmentVariable("WINDIR") ?? String.Empty : String.Empty;
            }
        }
    }
}
