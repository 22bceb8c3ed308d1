/*
 * A serializable record of solvent taken from one named container. The volume and its unit are
 * stored separately as given, with no conversion.
 */
using System;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs {
	[DataContract(Namespace = Xml.JobsNamespace, Name = "solvent-usage")]
	[Serializable]
	public sealed class SolventUsage {
		[DataMember(Name = "container")]
		public String ContainerName { get; set; }

		[DataMember(Name = "volume")]
		public Double? Volume { get; set; }

		[DataMember(Name = "unit")]
		public String VolumeUnit { get; set; }
	}
}
