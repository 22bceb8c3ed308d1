/*
 * The choice of hash algorithm, sent by member name as a data-contract enum.
 */
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Talrelor.Deployment.Models
{
    [DataContract]
    public enum HashMethod
    {
        [EnumMember] SHA1,
        [EnumMember] MD5,
        [EnumMember] CRC16,
        [EnumMember] CRC32
    }
}
