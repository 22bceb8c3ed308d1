/*
 * Outcome of a prerequisite check; Warn and Fail implicitly take the values 1 and 2.
 */
namespace Talrelor.Deployment.Interfaces
{
    public enum PrereqCheckResult
    {
        Pass = 0
        ,Warn
        ,Fail
    }
}
