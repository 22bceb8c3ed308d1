/*
 * Starts a built program as the README does (through mono when the tests run on Mono) in a working
 * folder, and gives its exit code and console output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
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
    }
}
