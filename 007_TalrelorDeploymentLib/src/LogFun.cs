/*
 * Function scope tracer used in `using` blocks: logs entry (with the calling method and its
 * arguments) at Debug level on construction and the exit with the elapsed time on Dispose.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// Logs the entry to and exit from the calling method at Debug level.
    /// </summary>
    public class LogFun : IDisposable
    {
        private readonly string _name;
        private readonly Stopwatch _watch;

        /// <summary>
        /// Logs "Enter Type.Method(args)"; the arguments are the values the caller wants shown.
        /// </summary>
        public LogFun(params object[] args)
        {
            var method = new StackFrame(1, false).GetMethod();
            _name = method == null ? "?" : (method.DeclaringType == null ? "" : method.DeclaringType.Name + ".") + method.Name;
            string argText = args == null ? "" : string.Join(", ", args.Select(a => a == null ? "null" : a.ToString()));
            Logger.Write(LogLevel.Debug, string.Format("Enter {0}({1})", _name, argText));
            _watch = Stopwatch.StartNew();
        }

        /// <summary>
        /// Logs "Exit Type.Method" with the elapsed milliseconds.
        /// </summary>
        public void Dispose()
        {
            _watch.Stop();
            Logger.Write(LogLevel.Debug, string.Format("Exit {0} ({1} ms)", _name, _watch.ElapsedMilliseconds));
        }
    }
}
