/*
 * Bundles jobs keyed by Guid with a two-level status map whose outer and inner keys are both
 * Guids.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs
{
    
    [DataContract(Namespace = "urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name = "info")]
    public sealed class JobInfo
    {
         
        /// <summary>
        /// Both levels are dictionaries, so each inner Guid holds exactly one status within its
        /// outer entry.
        /// </summary>
        [DataMember(Name = "status")]
        public Dictionary<Guid, Dictionary<Guid, Status>> Status { get; set; }

        [DataMember(Name = "jobs")]
        public Dictionary<Guid, Job> Jobs { get; set; }
    }
}
