/*
 * One step of progress while Diagnostics runs: a collector has finished, and so many of all the
 * collectors are done.
 */
namespace LndDiagnostic
{
    public class ProgressRecord
    {
        public ProgressRecord(string diagnosticName, int completed, int total)
        {
            DiagnosticName = diagnosticName;
            Completed = completed;
            Total = total;
        }

        /// <summary>
        /// The name of the collector whose result has just come in.
        /// </summary>
        public string DiagnosticName { get; private set; }

        /// <summary>
        /// How many collectors have finished, this one included.
        /// </summary>
        public int Completed { get; private set; }

        /// <summary>
        /// How many collectors run in all.
        /// </summary>
        public int Total { get; private set; }
    }
}
