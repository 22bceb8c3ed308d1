/*
 * Wraps one finished collector task as a serializable result: a faulted or canceled task becomes an
 * ErrorDiagnosticResult carrying its exception, and any other becomes a SuccessDiagnosticResult
 * carrying its Result.
 */
using System;
using System.Runtime;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace LndDiagnostic
{
    /// <summary>
    /// KnownType lets a serializer built for this abstract base write both subclasses.
    /// </summary>
    [KnownType(typeof(SuccessDiagnosticResult))]
    [KnownType(typeof(ErrorDiagnosticResult))]
    [DataContract(Name = "result", Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic")]
    public abstract class DiagnosticResult
    {
        [DataMember(Name = "diagnostic")]
        public string DiagnosticName { get; private set; }

        protected DiagnosticResult(string name)
        {
            DiagnosticName = name;
        }

        /// <summary>
        /// resultType must match the task's T, or GetValue throws; an unfinished task blocks on
        /// Result.
        /// </summary>
        public static DiagnosticResult FromTask(Task task, Type resultType, string name)
        {
            return task.IsFaulted || task.IsCanceled ? 
                (DiagnosticResult)new ErrorDiagnosticResult(name, task.Exception ?? new AggregateException(new TaskCanceledException(task))) :
                new SuccessDiagnosticResult(name, typeof (Task<>).MakeGenericType(resultType).GetProperty("Result").GetValue(task, null));
        }
    }
}
