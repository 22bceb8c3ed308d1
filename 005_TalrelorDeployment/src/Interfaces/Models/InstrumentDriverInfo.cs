/*
 * Data-contract type for instrument drivers; every member comes from InstallationDriverInfoBase.
 */
using System.Runtime.Serialization;

namespace Talrelor.Deployment.Interfaces.Models
{
    [DataContract]
    public class InstrumentDriverInfo : InstallationDriverInfoBase
    {
    }
}
