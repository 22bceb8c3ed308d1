/*
 * The contract that Diagnostics discovers by reflection: every exported, concrete collector type
 * with a public parameterless constructor that implements IDiagnosticCollector is created, and
 * Invoke is called once for each closed IDiagnosticCollector<T> it implements.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LndDiagnostic
{
    /// <summary>
    /// A collector as Diagnostics sees it before it knows the result type: only its label.
    /// </summary>
    public interface IDiagnosticCollector
    {
        /// <summary>
        /// The label that names this collector's result.
        /// </summary>
        string Name { get; }
    }

    /// <summary>
    /// A collector that produces one result of type T. Invoke is declared here, on the generic
    /// interface, because Diagnostics looks it up on the closed interface type.
    /// </summary>
    public interface IDiagnosticCollector<T> : IDiagnosticCollector
    {
        /// <summary>
        /// Starts the collection; a faulted task is reported as an error result.
        /// </summary>
        Task<T> Invoke(CancellationToken cancellationToken);
    }
}
