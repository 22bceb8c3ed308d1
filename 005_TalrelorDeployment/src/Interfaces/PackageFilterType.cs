/*
 * Selects whether the filterId passed to GetFilteredDeployedPackages is matched against device ids
 * or against package ids.
 */
using System.Runtime.Serialization;

namespace Talrelor.Deployment.Interfaces
{
    /// <summary>
    /// Specifies the filter criteria to be used on a GetDeployedPackages call.
    /// </summary>
    [DataContract]
    public enum PackageFilterType
    {
        [EnumMember]
        DeviceId,       // filter on installation Device ID

        [EnumMember]
        PackageId       // filter on Package ID
    }
}
