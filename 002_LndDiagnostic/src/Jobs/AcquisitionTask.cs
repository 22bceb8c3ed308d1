/*
 * Holds one acquisition task as a data contract: its ids, sample data, sequences, groups, method
 * references, delay and pause settings and injection details. Each member is written to XML under
 * the element name given in its DataMember attribute. Every member is optional, since value types
 * are nullable and reference types may stay null, so a reader must cope with any field being
 * absent. A task can carry another whole task as its load-ahead task, so tasks nest in the XML.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace LndDiagnostic.Jobs
{
    [System.Serializable]
    [DataContract(Namespace="urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name="task")]
    public sealed class AcquisitionTask
    {
        [DataMember(Name="id")]
        public Nullable<Guid> Id { get; set; }

        [DataMember(Name="type")]
        public string TaskType { get; set; }

        [DataMember(Name="name")]
        public string Name { get; set; }

        [DataMember(Name="sample-meta")]
        public XmlData SampleMetaData { get; set; }

        [DataMember(Name="sample-common")]
        public Common SampleCommon { get; set; }

        [DataMember(Name="sample-id")]
        public Nullable<Guid> SampleId { get; set; }

        [DataMember(Name = "sequences")]
        public List<Sequence> Sequences { get; set; }

        [DataMember(Name="time")]
        public Nullable<int> Time { get; set; }

        [DataMember(Name = "injection-data")]
        public Nullable<Guid> InjectionDataId { get; set; }

        [DataMember(Name = "groups")]
        public List<Group> SequenceableGroups { get; set; }

        [DataMember(Name = "methods")]
        public List<SequenceableMethodRef> SequenceableMethods { get; set; }

        [DataMember(Name = "globals")]
        public XmlData Globals { get; set; }

        /// <summary>
        /// TimeSpan values are written as XML durations, for example 90 seconds as PT1M30S; the
        /// same holds for the post-task delay and the runtime.
        /// </summary>
        [DataMember(Name="pre-task")]
        public Nullable<TimeSpan> PreTaskDelayTime { get; set; }

        [DataMember(Name="post-task")]
        public Nullable<TimeSpan> PostTaskDelayTime { get; set; }

        [DataMember(Name="post-task-pause")]
        public Nullable<bool> PostTaskPause { get; set; }

        [DataMember(Name="prepost")]
        public PrePost PrePost { get; set; }

        [DataMember(Name="injection-number")]
        public Nullable<int> InjectionNumber { get; set; }

        [DataMember(Name="runtime")]
        public Nullable<TimeSpan> Runtime { get; set; }

        [DataMember(Name = "experimental-records")]
        public List<ExperimentalRecord> ExperimentalRecords { get; set; }

        [DataMember(Name="injection")]
        public Nullable<Guid> InjectionId { get; set; }

        [DataMember(Name="load-ahead-task-id")]
        public Nullable<Guid> LookAheadTaskId { get; set; }

        /// <summary>
        /// The nested task is written in place as a full subtree, so a task that also appears
        /// elsewhere is serialized twice.
        /// </summary>
        [DataMember(Name="load-ahead-task")]
        public AcquisitionTask LoadAheadTask { get; set; }

        [DataMember(Name="analysis-method")]
        public AnalysisMethodRef AnalysisMethodDetails { get; set; }
    }
}
