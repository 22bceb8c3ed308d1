using System.Runtime.Serialization;

namespace Talrelor.Deployment.Models
{
    /// <summary>
    /// Types of Packages available in the PackageDefinitions and PackageStatus tables
    /// </summary>
    [DataContract]
    public enum PackageCategory
    {
        /// <summary>
        /// Metadata about instrument drivers
        /// </summary>
        [EnumMember] InstrumentDriver,

        /// <summary>
        /// Metadata about instrument firmware
        /// </summary>
        [EnumMember] InstrumentFirmware,

        /// <summary>
        /// Metadata about SDMSDataAdapters
        /// </summary>
        [EnumMember] SdmsDataAdapter,

        /// <summary>
        /// Metadata about system drivers
        /// </summary>
        [EnumMember] SystemDriver,

        /// <summary>
        /// Every category, as a filter
        /// </summary>
        [EnumMember] All
    };
}
