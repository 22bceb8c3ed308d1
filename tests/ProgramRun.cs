/*
 * Starts a built program as the README does (through mono when the tests run on Mono) in a working
 * folder, and gives its exit code and console output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace Talrelor.Tests
{
    static class ProgramRun
    {
        /// <summary>
        /// Runs <paramref name="exe"/> with its arguments quoted, MONO_IOMAP=all and the given
        /// environment; gives the exit code as a signed byte (-1 on Linux and Windows alike).
        /// </summary>
        public static int Start(string exe, string workDir, IDictionary<string, string> environment, out string output, params string[] args)
        {
            return Start(exe, workDir, environment, null, out output, args);
        }

        /// <summary>
        /// As above, with <paramref name="input"/> (when not null) typed on the program's standard input.
        /// </summary>
        public static int Start(string exe, string workDir, IDictionary<string, string> environment, string input, out string output, params string[] args)
        {
            string argLine = string.Join(" ", args.Select(a => "\"" + a + "\""));
            bool onMono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(onMono ? "mono" : exe, onMono ? "\"" + exe + "\" " + argLine : argLine)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = input != null
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var pair in environment ?? new Dictionary<string, string>())
                start.EnvironmentVariables[pair.Key] = pair.Value;
            using (var process = Process.Start(start))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                    process.StandardInput.Close();
                }
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(180000), "the program did not end");
                output += error.Result;
                return (sbyte)process.ExitCode;
            }
        }

        /// <summary>
        /// Runs examples/CustomActionHost from its build folder (beside this test build's own, and on PATH
        /// for the stand-ins it holds) in <paramref name="workDir"/>; gives its exit code and output.
        /// </summary>
        public static int StartExample(string workDir, IDictionary<string, string> environment, out string output, [CallerFilePath] string here = "")
        {
            string bin = Path.GetDirectoryName(new Uri(typeof(ProgramRun).Assembly.CodeBase).LocalPath);
            string example = Path.Combine(Path.GetDirectoryName(here), "..", "examples", "CustomActionHost", "bin", Path.GetFileName(Path.GetDirectoryName(bin)), Path.GetFileName(bin));
            var withPath = new Dictionary<string, string>(environment) { ["PATH"] = example + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH") };
            return Start(Path.Combine(example, "CustomActionHost.exe"), workDir, withPath, out output);
        }

        /// <summary>The example's output from a sequence's heading to the next heading.</summary>
        public static string Section(string output, string heading)
        {
            int start = output.IndexOf(heading, StringComparison.Ordinal), end = output.IndexOf("#####", start + heading.Length, StringComparison.Ordinal);
            Assert.True(start >= 0, heading);
            return end < 0 ? output.Substring(start) : output.Substring(start, end - start);
        }
    }
}
