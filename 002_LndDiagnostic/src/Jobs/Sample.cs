/*
 * Serializable records for job contents read in the child domain. A SampleList holds common
 * settings, a default row, rows, trays and property bags. Each SampleRow carries its method IDs,
 * promoted parameter lists, components and its Sample, which holds per-sample metadata. Every type
 * has DataContract for the report's serializer and Serializable so instances are copied by value
 * out of the child domain. Value-type members are nullable, so a field the reader never filled
 * serializes as null rather than as a zero, false or empty GUID.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs
{
    /// <summary>
    /// All three members are plain strings; the value is kept as text and never converted to the
    /// type the XPath points at.
    /// </summary>
    [DataContract(Namespace = DiagNS.Job, Name = "acq-promoted-parameter")]
    [Serializable]
    public sealed class AcqPromotedParameter
    {
        [DataMember(Name = "xpath")]
        public string XPath { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }

        [DataMember(Name = "field")]
        public string FieldPath { get; set; }
    }

    /// <summary>
    /// Separates the UDF path, the value path and the field path, and keeps the value only in its
    /// string form.
    /// </summary>
    [DataContract(Namespace = DiagNS.Job, Name = "promoted-parameter")]
    [Serializable]
    public sealed class PromotedParameter
    {
        [DataMember(Name = "udf")]
        public string UdfPath { get; set; }

        [DataMember(Name = "path")]
        public string ValuePath { get; set; }

        [DataMember(Name = "field")]
        public string FieldPath { get; set; }

        [DataMember(Name = "value")]
        public string ValueAsString { get; set; }
    }

    /// <summary>
    /// Contract names are shorter than property names (AssayConditions is written as "assay",
    /// SolventDelay as "delay"), so reading a report needs the contract names.
    /// </summary>
    [DataContract(Namespace = DiagNS.Job, Name = "sample")]
    [Serializable]
    public sealed class Sample
    {
        [DataMember(Name = "id")]
        public Guid? Id { get; set; }

        [DataMember(Name = "assay")]
        public string AssayConditions { get; set; }

        [DataMember(Name = "bracket")]
        public string BracketGroup { get; set; }

        [DataMember(Name = "dose")]
        public double? Dose { get; set; }

        [DataMember(Name = "dosing")]
        public string DosingRoute { get; set; }

        [DataMember(Name = "day")]
        public string Day { get; set; }

        [DataMember(Name = "ecord")]
        public string EcordId { get; set; }

        [DataMember(Name = "concentration")]
        public string ExperimentalConcentration { get; set; }

        [DataMember(Name = "gender")]
        public string Gender { get; set; }

        [DataMember(Name = "group")]
        public string GroupId { get; set; }

        [DataMember(Name = "matrix")]
        public string Matrix { get; set; }

        /// <summary>
        /// DataContractSerializer writes TimeSpan values as xsd durations, so a five-minute delay
        /// appears as PT5M.
        /// </summary>
        [DataMember(Name = "delay")]
        public TimeSpan? SolventDelay { get; set; }

        [DataMember(Name = "species")]
        public string Species { get; set; }

        [DataMember(Name = "subject")]
        public string SubjectId { get; set; }

        [DataMember(Name = "time")]
        public TimeSpan? Time { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// A string here, while PrePost.InjectionId is a Guid?, so matching the two means comparing
        /// text with a GUID's string form.
        /// </summary>
        [DataMember(Name = "injection")]
        public string InjectionId { get; set; }

        [DataMember(Name = "original-sample")]
        public Guid? OriginalSampleId { get; set; }

        [DataMember(Name = "mol")]
        public string MolForm { get; set; }

        [DataMember(Name = "preparation")]
        public string Preparation { get; set; }

        [DataMember(Name = "sample-holder")]
        public string SampleHolder { get; set; }

        [DataMember(Name = "batch")]
        public string BatchId { get; set; }

        [DataMember(Name = "study-id")]
        public string StudyId { get; set; }

        [DataMember(Name = "study-name")]
        public string StudyName { get; set; }

        [DataMember(Name = "type")]
        public string SampleType { get; set; }

        [DataMember(Name = "level")]
        public string SampleLevel { get; set; }

        [DataMember(Name = "weight")]
        public double? SampleWeight { get; set; }

        [DataMember(Name = "dilution")]
        public double? Dilution { get; set; }

        [DataMember(Name = "replicate")]
        public int? ReplicateNumber { get; set; }

        [DataMember(Name = "well")]
        public string WellPosition { get; set; }

        [DataMember(Name = "volume")]
        public double? InjectionVolume { get; set; }

        [DataMember(Name = "runtime")]
        public TimeSpan? AcquisitionRunTime { get; set; }

        /// <summary>
        /// Kept as text, unlike the TimeSpan run time above, so it is reported exactly as read with
        /// no date parsing.
        /// </summary>
        [DataMember(Name = "starttime")]
        public string AcquisitionStartTime { get; set; }

        [DataMember(Name = "submitter")]
        public string SubmittedBy { get; set; }

        [DataMember(Name = "processing-function")]
        public string ProcessingFunction { get; set; }

        [DataMember(Name = "processing-sequence")]
        public int? ProcessingSequenceNumber { get; set; }

        [DataMember(Name = "processing-options")]
        public string ProcessingOptions { get; set; }

        /// <summary>
        /// Each key maps to a list, so one property name can carry several ScalarProperty entries.
        /// </summary>
        [DataMember(Name = "properties")]
        public Dictionary<string, List<ScalarProperty>> Properties { get; set; }

        [DataMember(Name = "customs")]
        public List<Custom> Customs { get; set; }

        [DataMember(Name = "acquisition-method")]
        public GuidReference AcquisitionMethodRef { get; set; }

        /// <summary>
        /// Uses SamplePromotedParameter, holding display name and value, not the PromotedParameter
        /// type that SampleRow uses.
        /// </summary>
        [DataMember(Name = "promoted-parameters")]
        public List<SamplePromotedParameter> PromotedParameters { get; set; }
    }

    /// <summary>
    /// Rows and DefaultRow share the SampleRow shape; the default row is serialized separately and
    /// is not part of Rows.
    /// </summary>
    [DataContract(Namespace = DiagNS.Job, Name = "sample-list")]
    [Serializable]
    public sealed class SampleList
    {
        [DataMember(Name = "common")]
        public Common Common { get; set; }

        [DataMember(Name = "default-method")]
        public Guid? DefaultMethodId { get; set; }

        [DataMember(Name = "rows")]
        public List<SampleRow> Rows { get; set; }

        [DataMember(Name = "default-row")]
        public SampleRow DefaultRow { get; set; }

        [DataMember(Name = "id")]
        public Guid? Id { get; set; }

        [DataMember(Name = "source-type")]
        public string SampleSourceType { get; set; }

        [DataMember(Name = "source-name")]
        public string SampleSourceName { get; set; }

        [DataMember(Name = "source-id")]
        public Guid? SampleSourceId { get; set; }

        [DataMember(Name = "properties")]
        public Dictionary<string, List<ScalarProperty>> Properties { get; set; }

        /// <summary>
        /// Serialized under the element name "trays".
        /// </summary>
        [DataMember(Name = "trays")]
        public List<SampleTray> SampleTrayDefinitions { get; set; }
    }

    /// <summary>
    /// Holds field name, display name and display value as text only.
    /// </summary>
    [DataContract(Namespace = DiagNS.Job, Name = "sample-promoted-parameter")]
    [Serializable]
    public sealed class SamplePromotedParameter
    {
        [DataMember(Name = "field")]
        public string FieldName { get; set; }

        [DataMember(Name = "name")]
        public string DisplayName { get; set; }

        [DataMember(Name = "value")]
        public string DisplayValue { get; set; }
    }

    [DataContract(Namespace = DiagNS.Job, Name = "sample-row")]
    [Serializable]
    public sealed class SampleRow
    {
        [DataMember(Name = "id")]
        public Guid? Id { get; set; }

        [DataMember(Name = "method")]
        public Guid? MethodId { get; set; }

        /// <summary>
        /// Nullable, so three states can appear: selected, not selected, or never set.
        /// </summary>
        [DataMember(Name = "selected")]
        public bool? IsSelectedToRun { get; set; }

        [DataMember(Name = "common")]
        public Common Common { get; set; }

        [DataMember(Name = "acquisition-method")]
        public Guid? AcquisitionMethodRootId { get; set; }

        [DataMember(Name = "acquisition-parameters")]
        public List<PromotedParameter> AcquisitionPromotedParameters { get; set; }

        [DataMember(Name = "processing-parameters")]
        public List<PromotedParameter> ProcessingPromotedParameters { get; set; }

        [DataMember(Name = "sample-parameters")]
        public List<PromotedParameter> SamplePromotedParameters { get; set; }

        /// <summary>
        /// Internal yet still serialized, because DataContractSerializer includes non-public
        /// members marked DataMember; code outside this assembly cannot read it directly.
        /// </summary>
        [DataMember(Name = "sample")]
        internal Sample Sample { get; set; }

        [DataMember(Name = "components")]
        public List<AcqComponent> AcqComponentList { get; set; }
    }

    /// <summary>
    /// The tray ID is a string and Location a nullable int, so an unknown location stays null
    /// rather than 0.
    /// </summary>
    [DataContract(Namespace = DiagNS.Job, Name = "tray")]
    [Serializable]
    public sealed class SampleTray
    {
        [DataMember(Name = "data")]
        public XmlData SampleHolderXml { get; set; }

        [DataMember(Name = "id")]
        public string SampleTrayId { get; set; }

        [DataMember(Name = "location")]
        public int? Location { get; set; }
    }

    /// <summary>
    /// Stores one property value as text together with its limit, invalid reason, fault code,
    /// data-type code, format, unit, label, name and field GUID; nothing is converted to the stated
    /// data type.
    /// </summary>
    [DataContract(Namespace = DiagNS.Job, Name = "job")]
    [Serializable]
    public sealed class ScalarProperty
    {
        [DataMember(Name = "value")]
        public string Value { get; set; }

        [DataMember(Name = "limit")]
        public string LimitInfo { get; set; }

        [DataMember(Name = "invalid-reason")]
        public string InvalidReason { get; set; }

        [DataMember(Name = "fault")]
        public int? Fault { get; set; }

        [DataMember(Name = "data-type")]
        public string DataTypeCode { get; set; }

        [DataMember(Name = "format")]
        public string Format { get; set; }

        [DataMember(Name = "unit")]
        public string Unit { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }

        [DataMember(Name = "name")]
        public string PropertyName { get; set; }

        [DataMember(Name = "field")]
        public Guid? FieldId { get; set; }
    }

    /// <summary>
    /// Holds a name and its transitions.
    /// </summary>
    [DataContract(Namespace = DiagNS.Job, Name = "sequence")]
    [Serializable]
    public sealed class Sequence
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "transitions")]
        public List<Transition> Transitions{get; set;}
    }
}
