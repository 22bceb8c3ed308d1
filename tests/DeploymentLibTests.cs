/*
 * Jobs of 007 Talrelor.Deployment.Lib: censored logging through Logger, the insulated step runner,
 * registry values through RegistryUtil (Mono's emulated registry under a temporary
 * MONO_REGISTRY_PATH) and parsing of pipe-separated sqlplus output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Lib;
using Xunit;

namespace Talrelor.Tests
{
    /// <summary>
    /// Checks the deployment library's static helpers one by one. These are censoring of secrets in
    /// log lines, failure reporting and rethrow in the insulated step runner, registry writes,
    /// reads and defaults, a process launch with a zero timeout, and parsing of sqlplus output into
    /// rows. The log test installs a CaptureLogger as the global logger. The registry tests each
    /// use a fresh GUID-named key and delete its whole tree in finally. The static constructor
    /// fixes the registry location before any test touches the registry.
    /// </summary>
    public class DeploymentLibTests
    {
        /// <summary>
        /// Keeps every line handed to it, so a test can see what reached "the log".
        /// </summary>
        private class CaptureLogger : IDeploymentLogger
        {
            /// <summary>
            /// Every add takes a lock on Lines, so log calls made at the same time cannot corrupt
            /// the list.
            /// </summary>
            public readonly List<string> Lines = new List<string>();
            public LogLevel Level { get; set; }
            public void Log(LogLevel level, string category, string message) { lock (Lines) Lines.Add(level + ": " + message); }
            public void WriteText(string message) { lock (Lines) Lines.Add(message); }
        }

        /// <summary>
        /// Sets MONO_REGISTRY_PATH only when the environment gives none, so a path already chosen
        /// for the run is kept.
        /// </summary>
        static DeploymentLibTests()
        {
            // Mono reads this on its first registry use in the process.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "DeploymentLibTests-registry"));
        }

        [Fact]
        public void RegisteredSecretIsMaskedInWrittenLine()
        {
            var capture = new CaptureLogger { Level = LogLevel.Debug };
            Logger.Initialize(capture);
            // The secret is registered before anything is logged. It must then be masked both in a
            // formatted Info line, where it arrives as a format argument, and in raw WriteText
            // output.
            LogCensor.AddCensorItem("Xy7-secret-pw");

            Logger.Info("sqlplus -L -S sys/{0}@UNIFI", "Xy7-secret-pw");
            Logger.WriteText("raw text Xy7-secret-pw");

            // Keeps only this test's two messages, so other lines reaching the global logger don't
            // change the count.
            var written = capture.Lines.Where(l => l.Contains("sqlplus") || l.Contains("raw text")).ToList();
            Assert.Equal(2, written.Count);
            Assert.All(written, l => Assert.DoesNotContain("Xy7-secret-pw", l));
            Assert.Contains("sys/" + LogCensor.Mask + "@UNIFI", written[0]);
        }

        [Fact]
        public void InsulatedActionReportsFailureAndContinues()
        {
            var reported = new List<string>();
            // Records message and exception text. The filter on "|boom" and "|never" below ignores
            // reports other code sends through the static event.
            Action<string, Exception> handler = (message, ex) => reported.Add(message + "|" + ex.Message);
            InsulatedAction.ContinueOnExceptionEvent += handler;
            try
            {
                bool ran = false;
                // A good step runs and a failing step is reported and swallowed. RunIf(false, ...)
                // must not run its body at all, so "never" must not appear among the reports.
                InsulatedAction.Run("good step", InsulatedWorkReportingOption.None, () => ran = true);
                InsulatedAction.Run("bad step", InsulatedWorkReportingOption.ShowPercentage, () => { throw new InvalidOperationException("boom"); });
                InsulatedAction.RunIf(false, "skipped step", InsulatedWorkReportingOption.None, () => { throw new InvalidOperationException("never"); });

                Assert.True(ran);
                Assert.Equal(new[] { "bad step|boom" }, reported.Where(r => r.EndsWith("|boom") || r.EndsWith("|never")).ToArray());
            }
            finally
            {
                // The event is static, so the handler is removed in finally or it would keep
                // collecting in later tests.
                InsulatedAction.ContinueOnExceptionEvent -= handler;
            }
        }

        [Fact]
        public void InsulatedActionRethrowsWhenAsked()
        {
            // With RethrowExceptions the original exception type and message reach the caller
            // unchanged.
            var ex = Assert.Throws<InvalidOperationException>(() =>
                InsulatedAction.Run("bad step", InsulatedWorkReportingOption.RethrowExceptions, () => { throw new InvalidOperationException("boom"); }));
            Assert.Equal("boom", ex.Message);
        }

        [Fact]
        public void RegistryUtilWritesReadsAndDeletesValue()
        {
            // A fresh GUID gives a key that no earlier run could have left behind.
            string key = @"SOFTWARE\TalrelorTests\" + Guid.NewGuid().ToString("N");
            try
            {
                RegistryUtil.WriteValue(RegistryHive.LocalMachine, key, "Text", "hello");
                RegistryUtil.WriteValue(RegistryHive.LocalMachine, key, "Count", 3);

                Assert.True(RegistryUtil.KeyExists(RegistryHive.LocalMachine, key));
                Assert.Equal("hello", RegistryUtil.ReadValue(RegistryHive.LocalMachine, key, "Text"));
                // The last argument is the default for an absent value; here the stored 3 comes
                // back instead.
                Assert.Equal(3, RegistryUtil.ReadValue(RegistryHive.LocalMachine, key, "Count", 0));

                RegistryUtil.DeleteValue(RegistryHive.LocalMachine, key, "Text");
                // After DeleteValue the read falls back to the given default, "gone".
                Assert.Equal("gone", RegistryUtil.ReadValue(RegistryHive.LocalMachine, key, "Text", "gone"));
            }
            finally
            {
                // With throwOnMissingSubKey false, DeleteSubKeyTree does not throw if the key was
                // never created.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void DepRegistryKeyGivesTheDefaultForAMissingValue()
        {
            string key = @"SOFTWARE\TalrelorTests\" + Guid.NewGuid().ToString("N");
            try
            {
                RegistryUtil.WriteValue(RegistryHive.LocalMachine, key, "Text", "hello");
                using (var regKey = DepRegistry.Open(RegistryHive.LocalMachine, key, true))
                    Assert.Equal("none", regKey.GetValue("Missing", "none"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void ForTimeoutWithZeroWaitsForExit()
        {
            // A zero timeout would kill the process at once under WaitTimeout; ForTimeout waits.
            string output;
            // sh sleeps 0.3 s before printing, so exit code 0 and "done" in the output show the
            // launcher waited for the process to end.
            int rc = ProcessUtils.LaunchApp("/bin/sh", Path.GetTempPath(), "-c \"sleep 0.3; echo done\"", null,
                                            ProcessUtils.WaitType.ForTimeout, 0, out output);

            Assert.Equal(0, rc);
            Assert.Contains("done", output);
        }

        [Fact]
        public void SqlPlusResultsParsesPipeSeparatedRows()
        {
            // Rows end in CRLF and columns are split by "|", with padding spaces around the
            // values.
            const string output = "         42|USERS    |/u01/users01.dbf\r\n          7|SYSTEM   |/u01/system01.dbf\r\n";

            var rows = new SqlPlusResults(output, new[] { "count", "tablespace_name", "file_name" }).ToList();

            Assert.Equal(2, rows.Count);
            // Values come back trimmed ("42" from "         42"). Column names match regardless of
            // case, columns can also be taken by index, and an unknown name throws
            // ArgumentOutOfRangeException.
            Assert.Equal("42", rows[0]["count"]);
            Assert.Equal("SYSTEM", rows[1]["TABLESPACE_NAME"]);
            Assert.Equal("/u01/system01.dbf", rows[1][2]);
            Assert.Throws<ArgumentOutOfRangeException>(() => rows[0]["bytes"]);
        }
    }
}
