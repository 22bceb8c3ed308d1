/*
 * The operation a prerequisite check applies to: all, install only, or file verification only.
 */
namespace Talrelor.Deployment.Interfaces
{
    public enum PrereqCheckType
    {
        All = 0
        , InstallOnly = 1
        , VerifyFilesOnly = 2
    }
}
