/*
 * Reports a collector that finished: its result object is kept as it is and serialized as the
 * data element. The result types of all collectors in this assembly are declared as known types,
 * so that a serializer built for DiagnosticResult can write whatever Data holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace LndDiagnostic
{
    [KnownType ("GetKnownTypes")]
    [DataContract (Name = "success", Namespace = "urn:www.contoso.example/acquisition/lnd-diagnostic")]
    public class SuccessDiagnosticResult : DiagnosticResult
    {
        [DataMember (Name = "data")]
        public object Data { get; private set; }

        public SuccessDiagnosticResult(string name, object data) : base (name)
        {
            Data = data;
        }

        /// <summary>
        /// The T of every IDiagnosticCollector&lt;T&gt; implemented by an exported type of this
        /// assembly, found the same way Diagnostics finds the collectors.
        /// </summary>
        static IEnumerable<Type> GetKnownTypes()
        {
            return typeof (SuccessDiagnosticResult).Assembly.GetExportedTypes()
                .SelectMany (t => t.GetInterfaces())
                .Where (i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof (IDiagnosticCollector<>))
                .Select (i => i.GetGenericArguments()[0])
                .Distinct();
        }
    }
}
