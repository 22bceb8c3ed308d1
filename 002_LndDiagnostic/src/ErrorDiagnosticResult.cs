/*
 * Reports a collector that failed. The whole AggregateException text, including inner exceptions
 * and stack traces, is kept as one string and serialized as the data element.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic
{
    [DataContract (Name = "error", Namespace = "urn:www.talrelor.com/acquisition/lnd-diagnostic")]
    public class ErrorDiagnosticResult : DiagnosticResult
    {
        [DataMember (Name = "data")]
        public string Error { get; private set; }

        public ErrorDiagnosticResult(string name, AggregateException error) : base (name)
        {
            Error = error.ToString();
        }
    }
}
