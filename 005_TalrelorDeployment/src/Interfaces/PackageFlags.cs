/*
 * Enabled is zero, so a package is enabled exactly when the Disabled bit is clear; test that bit,
 * because HasFlag(Enabled) is always true.
 */
using System;
using System.Runtime.Serialization;

namespace Talrelor.Deployment.Interfaces
{
    /// <summary>
    /// Package Status: Enable or disable all package activies for a package.
    /// </summary>
    [DataContract]
    [Flags()]
    public enum PackageFlags
    {
        [EnumMember] Disabled  = 0x00000001,
        [EnumMember] Enabled   = 0x00000000
    }
}
