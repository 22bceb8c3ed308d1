/*
 * Bit flags that choose which tests a file gets; combine them with |, and All sets all three.
 */
using System;

namespace Talrelor.Deployment.Models
{
    [Flags]
    public enum VFFileTestType
    {
        None            = 0x00000000
      , FileExists      = 0x00000001
      , HashCompare     = 0x00000002
      , ModifiedDttm    = 0x00000004
      , All             = FileExists | HashCompare | ModifiedDttm   // 0x00000007
    }
}
