/*
 * Runs and reads file verification on one device. ExecuteVerifyFilesAnalysis or
 * ExecuteISSVerifyFilesAnalysis produces results and reports through the Progress and FileFailed
 * events. The stored results are then read as a VFResult or as raw text. Performer and the two
 * location properties are settable strings, and GetDeviceMetaData describes the device.
 */
using System;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.Interfaces
{
    /// <summary>
    /// Description of IInstallationQualification.
    /// </summary>
    public interface IInstallationQualification
    {
        DeviceMetaData GetDeviceMetaData();

        Guid DeviceId { get; }

        /// <summary>
        /// See if verifyfiles results exists on device
        /// </summary>
        bool HasVerifyFilesResults { get; }
        /// <summary>
        /// Gives the parsed and raw forms of the stored results, whose existence
        /// HasVerifyFilesResults reports; DeleteVerifyFilesResults removes them.
        /// </summary>
        VFResult GetVerifyFilesResults();
        string GetVerifyFilesResultsRaw();
        void DeleteVerifyFilesResults();

        event ProgressEventHandler Progress;
        event FileFailedEventHandler FileFailed;

        string Performer { get; set; }
        string DeviceLocation { get; set; }
        string ASDeviceLocation { get; set; }

        /// <summary>
        /// This will execute ISS application with an AnalyzeMode switch
        /// which will check the disk and for existing results create results
        /// </summary>
        /// <param name="reasonMessage"></param>
        void ExecuteVerifyFilesAnalysis(string reasonMessage);

        /// <summary>
        /// This will execute ISS application with an AnalyzeMode switch for ISS System Files
        /// which will check the disk and for existing results create results
        /// </summary>
        /// <param name="reasonMessage"></param>
        void ExecuteISSVerifyFilesAnalysis(string reasonMessage);
    }
}
