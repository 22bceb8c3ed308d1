/*
 * Test helper: the tests share one process-wide emulated registry (Mono reads MONO_REGISTRY_PATH once,
 * at the first registry use), so every test that uses HKLM\SOFTWARE\Talrelor starts from a clean one.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Talrelor.Tests
{
    /// <summary>
    /// Gives a test a clean HKLM\SOFTWARE\Talrelor, written to disk for the programs the test starts.
    /// </summary>
    internal static class TestRegistry
    {
        /// <summary>
        /// Deletes HKLM\SOFTWARE\Talrelor and, when given, writes INSTALLDIR under its UNIFI key and
        /// flushes it (Mono otherwise writes the emulated registry on a timer).
        /// </summary>
        public static void Reset(string installDir = null)
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "Talrelor.Tests-registry"));
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Talrelor", false);
            if (installDir == null)
                return;
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Talrelor\UNIFI"))
            {
                key.SetValue("INSTALLDIR", installDir);
                key.Flush();
            }
        }
    }
}
