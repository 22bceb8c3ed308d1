/*
 * The XML namespaces of the result contracts, as constants so that attributes can name them.
 * They follow the namespaces written out in the contracts beside them: the job contracts of the
 * sample lists share AcqComponent's namespace, the job status and XML data share Job's, and the
 * queue contracts get a namespace of their own beside it.
 */
namespace LndDiagnostic
{
    /// <summary>
    /// Namespace of the sample-list, pre/post and property contracts of a job.
    /// </summary>
    static class DiagNS
    {
        public const string Job = "urn:www.talrelor.com/acquisition/lnd-diagnostic/jobs";
    }

    /// <summary>
    /// Namespaces of the job status and queue contracts.
    /// </summary>
    static class Xml
    {
        public const string JobsNamespace = "urn:www.instruments.example/acquisition/lnd-diagnostic/jobs";

        public const string MsmqNamespace = "urn:www.instruments.example/acquisition/lnd-diagnostic/msmq";
    }
}
