/*
 * Describes a whole acquisition job: the Guids it ties to, the user and routing names, the event
 * and notification flags, submitter and sample set data, methods keyed by Guid, solvent usage, and
 * three task lists for start, operations and end tasks. The tasks in each list are full task
 * contracts, which may nest further tasks. The contract itself holds no link or order between the
 * three lists.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace LndDiagnostic.Jobs
{
    [System.Serializable]
    [DataContract(Namespace="urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name="job")]
    public sealed class Job
    {
        [DataMember(Name="command-list")]
        public Nullable<Guid> IcasCommandListId { get; set; }

        [DataMember(Name="acquisition-set")]
        public Nullable<Guid> AcquisitionSetId { get; set; }

        [DataMember(Name="data-node")]
        public Nullable<Guid> DataNodeId { get; set; }

        [DataMember(Name="user")]
        public string UserName { get; set; }

        [DataMember(Name="acquisition")]
        public string AcquisitionName { get; set; }

        [DataMember(Name="event-router")]
        public string EventRouterName { get; set; }

        [DataMember(Name = "submitter")]
        public XmlData SubmitterInformation { get; set; }

        /// <summary>
        /// Written with the bool? syntax, which is the same type as the Nullable&lt;bool&gt; used
        /// by the next member.
        /// </summary>
        [DataMember(Name = "send-events")]
        public bool? SendPublishSubscribeEvents { get; set; }

        [DataMember(Name="send-notifications")]
        public Nullable<bool> SendNotifications { get; set; }

        [DataMember(Name = "source-task-sample-set")]
        public Nullable<Guid> SourceTaskSampleSetId { get; set; }

        [DataMember(Name = "sequenceables")]
        public List<Nullable<Guid>> SequenceablesInTasklist { get; set; }

        /// <summary>
        /// Each Guid key maps to its own XML data, and the dictionary cannot hold two entries for
        /// one Guid.
        /// </summary>
        [DataMember(Name = "methods")]
        public Dictionary<Guid, XmlData> Methods { get; set; }

        [DataMember(Name = "solvents")]
        public List<SolventUsage> SolventsUsage { get; set; }

        /// <summary>
        /// Although internal, this member is still written and read, because the data contract
        /// serializer honours DataMember on non-public members; code outside the assembly cannot
        /// set it.
        /// </summary>
        [DataMember(Name = "analysis")]
        internal AnalysisMethod AnalysisMethodTransfer { get; set; }

        [DataMember(Name = "sample-set-common")]
        public Common SampleSetCommon { get; set; }

        [DataMember(Name = "samples")]
        public SampleList SampleList { get; set; }
        
        [DataMember(Name = "OperationsTasks")]
        public List<AcquisitionTask> OperationsTasks { get; set; }
        
        [DataMember(Name = "StartTasks")]
        public List<AcquisitionTask> StartTasks { get; set; }
        
        [DataMember(Name = "EndTasks")]
        public List<AcquisitionTask> EndTasks { get; set; }
    }
}
