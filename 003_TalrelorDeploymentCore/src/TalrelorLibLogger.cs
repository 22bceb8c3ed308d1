/*
 * Connects the deployment library's logger interface to the shared logging library. One
 * process-wide instance registers itself with Dep.Logger, and every call is passed on to the
 * static Selralin.Logger, with levels translated by member name between the two LogLevel enums. AddSink
 * attaches sinks such as SummarySink to Selralin.Logger.
 */
using System;

using Selralin = Talrelor.Lib.Logging;
using Dep = Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.Core
{
    public class TalrelorLibLogger : Dep.IDeploymentLogger
    {
        private static readonly TalrelorLibLogger _talrelorLibLogger;

        /// <summary>
        /// Runs once, before the type is first used, so calling Instance() is enough to make
        /// Dep.Logger route to this adapter.
        /// </summary>
        static TalrelorLibLogger()
        {
            _talrelorLibLogger = new TalrelorLibLogger();
            Dep.Logger.Initialize(_talrelorLibLogger);
        }

        public static TalrelorLibLogger Instance()
        {
            return _talrelorLibLogger;
        }

        public void AddSink(Selralin.SinkBase sink)
        {
            Selralin.Logger.AddSink(sink);
        }

        private Dep.LogLevel FromSelralinLevel(Selralin.LogLevel selralinLevel)
        {
            // Levels are matched by name, not by number; a level whose name is absent from the
            // other enum makes Enum.Parse throw ArgumentException, and the same holds in
            // ToSelralinLevel.
            var levelString = selralinLevel.ToString("G");
            return (Dep.LogLevel)Enum.Parse(typeof(Dep.LogLevel), levelString);
        }

        private Selralin.LogLevel ToSelralinLevel(Dep.LogLevel depLevel)
        {
            var levelString = depLevel.ToString("G");
            return (Selralin.LogLevel)Enum.Parse(typeof(Selralin.LogLevel), levelString);
        }

        public Dep.LogLevel Level
        {
            get
            {
                return FromSelralinLevel(Selralin.Logger.Level);
            }
            set
            {
                Selralin.Logger.Level = this.ToSelralinLevel(value);
            }
        }

        public void Log(Dep.LogLevel level, string category, string message)
        {
            Selralin.Logger.Write(ToSelralinLevel(level), category, message);
        }

        public void WriteText(string message)
        {
            Selralin.Logger.WriteText(message);
        }
    }
}
