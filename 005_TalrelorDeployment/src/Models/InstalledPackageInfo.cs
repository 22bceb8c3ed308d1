/*
 * Data contract describing one installed package by name, version string and two Guids, Id and
 * RootId, with each member serialized under its property name.
 */
using System;
using System.Runtime.Serialization;

namespace Talrelor.Deployment.Models
{
    [DataContract]
    public class InstalledPackageInfo
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Guid RootId { get; set; }

    }
}
