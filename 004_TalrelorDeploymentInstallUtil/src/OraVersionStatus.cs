/*
 * Version status of a home; GetValidOracleHomes keeps only Valid.
 */
namespace Talrelor.Deployment.InstallUtil
{
    internal enum OraVersionStatus 
    {
        Valid = 0, 
        NotRecommended, 
        Invalid
    }
}
