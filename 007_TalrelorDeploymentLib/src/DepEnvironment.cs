/*
 * Facts about the machine that the deployment code branches on: whether the registry has 32-bit
 * and 64-bit views (a 64-bit Windows), whether this process runs under WOW64, and whether Windows
 * has a reboot pending. Everything is read with framework calls and the managed registry, so it
 * answers on Mono as well (no registry views there, no pending reboot recorded).
 */
using System;
using Microsoft.Win32;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Machine and process environment checks.
    /// </summary>
    public static class DepEnvironment
    {
        /// <summary>
        /// True on a 64-bit Windows, where the registry has separate 32-bit and 64-bit views.
        /// </summary>
        public static bool Is64BitMachine
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.Is64BitOperatingSystem; }
        }

        /// <summary>
        /// True for a 32-bit process on a 64-bit Windows (WOW64).
        /// </summary>
        public static bool IsWowProcess
        {
            get { return Is64BitMachine && !Environment.Is64BitProcess; }
        }

        /// <summary>
        /// True when Windows records a pending reboot: component servicing or Windows Update ask
        /// for one, or file renames (deletes) are queued for the next start.
        /// </summary>
        public static bool RebootRequired
        {
            get
            {
                if (DepRegistry.Exists(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending") ||
                    DepRegistry.Exists(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                    return true;

                using (var key = DepRegistry.Open(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager", true))
                {
                    return key != null && key.GetValue("PendingFileRenameOperations") != null;
                }
            }
        }
    }
}
