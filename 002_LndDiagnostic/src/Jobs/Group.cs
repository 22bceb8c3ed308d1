/*
 * Names a group of sequenceable items that are listed by nullable Guid.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace LndDiagnostic.Jobs
{
    [System.Serializable]
    [DataContract(Namespace="urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name="group")]
    public sealed class Group
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Entries may themselves be null, and each is written as its own element, so order and
        /// duplicates survive a round trip.
        /// </summary>
        [DataMember(Name = "sequenceables")]
        public List<Nullable<Guid>> Sequenceables { get; set; }
    }
}
