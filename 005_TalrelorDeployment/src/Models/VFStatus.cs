/*
 * Result of file verification: Pass is zero and Error is one.
 */
using System.Xml.Serialization;

namespace Talrelor.Deployment.Models
{
    /// <summary>
    /// Description of VFStatus.
    /// </summary>
    public enum VFStatus
    {
        Pass = 0,
        Error = 1
    }
}
