/*
 * Describes a reference to an item by Guid, together with its details: type, what it refers to,
 * name, folder and folder id, last change and who made it, version, format, whether it is a list,
 * and optional application item information.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs
{
    [System.Serializable]
    [DataContract(Namespace="urn:www.instruments.example/acquisition/lnd-diagnostic/jobs", Name="guid-reference")]
    public sealed class GuidReference
    {
        [DataMember(Name = "application-info")]
        public ApplicationItemReferenceInfo ApplicationInfo { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "type")]
        public string ReferenceType { get; set; }

        [DataMember(Name = "of")]
        public string ReferenceOf { get; set; }

        [DataMember(Name = "name")]
        public string ItemName { get; set; }

        [DataMember(Name = "folder")]
        public string Folder { get; set; }

        /// <summary>
        /// Kept as plain text, so no date parsing or format check happens when the XML is read.
        /// </summary>
        [DataMember(Name = "modified")]
        public string LastModified { get; set; }

        [DataMember(Name = "modifier")]
        public string LastModifier { get; set; }

        [DataMember(Name = "folder-id")]
        public Nullable<long> FolderId { get; set; }

        /// <summary>
        /// Unsigned, so a negative version in the XML makes deserialization fail.
        /// </summary>
        [DataMember(Name = "version")]
        public Nullable<uint> Version { get; set; }

        [DataMember(Name = "format")]
        public string Format { get; set; }

        [DataMember(Name = "reference")]
        public Nullable<Guid> Reference { get; set; }

        [DataMember(Name = "list")]
        public Nullable<bool> IsList { get; set; }
    }
}
