/*
 * Runs prerequisite checks through the prerequisite runner and file verification through
 * InstallationQualification, each inside a LogFun scope built from the reason text. Verification
 * counts its results through the FileTested event, which is subscribed only around
 * ExecuteVerifyFilesAnalysis, then logs passed against tested. Prerequisite results decide the
 * outcome directly when every check passes or when running silently; otherwise the user decides in
 * a modal window. Exceptions are logged and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talrelor.Deployment.IQ;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.InstallUtil
{
    /// <summary>
    /// <para>Verify that installed files match a given manifest of certain checksum</para>
    /// </summary>
    public class VerifyFilesAdmin
    {
        /// <summary>
        /// These counters are fields, so they keep accumulating if the same instance runs
        /// verification more than once.
        /// </summary>
        private int itemsPassed;
        private int itemsTested;

        /// <summary>
        /// Copied onto InstallationQualification before each verification run.
        /// </summary>
        public bool SaveResultsDecrypted { get; set; } = false;

        public bool RunPrerequisiteChecks(string reason, string xmlFile, bool silent, LogLevel loglevel)
        {
            // Trailing NUL characters are removed from both strings before they are used.
            reason = reason.TrimEnd('\0');
            xmlFile = xmlFile.TrimEnd('\0');

            using (var fun = new LogFun(reason, xmlFile, silent))
            {
                try
                {
                    var prereqCheckSummaries = Talrelor.Deployment.IQ.Prereq.PrereqRunner.RunPrereqChecks(reason, xmlFile, loglevel);
                    // Check if any of the pre-requisites are in fail or warning state and if true then error out and notify user
                    var prereqWarning = prereqCheckSummaries.FirstOrDefault(x => x.Result == Interfaces.PrereqCheckResult.Warn || x.Result == Interfaces.PrereqCheckResult.Fail);
                    // No check gave a warning or a failure, so the checks pass without asking.
                    if (prereqWarning == null)
                    {
                        return true;
                    }
                    // Silent mode tolerates warnings and fails only when a check returns Fail.
                    if (silent)
                    {
                        var prereqFailed = prereqCheckSummaries.FirstOrDefault(x => x.Result == Interfaces.PrereqCheckResult.Fail);
                        return prereqFailed == null;
                    }
                    var prereqWindow = new Talrelor.Deployment.IQ.Prereq.PrereqWindow(prereqCheckSummaries);
                    var results = prereqWindow.ShowDialog();
                    // A null dialog result counts as false.
                    return results.GetValueOrDefault();
                }
                catch (Exception e)
                {
                    Logger.ReportException("Prerequisite checks threw an exception", e);
                    throw;
                }
               
            }
        }

        public bool RunPrerequisiteChecks(string reason, string xmlFile, bool silent)
        {
            return RunPrerequisiteChecks(reason, xmlFile,silent, LogLevel.Debug);
        }

        public int RunVerifyFiles( string reason)
        {
            reason = reason.TrimEnd('\0');
            using (var fun = new LogFun(reason))
            {

                try
                {
                    var iqAdmin = new InstallationQualification();
                    iqAdmin.SaveResultsDecrypted = SaveResultsDecrypted;
                    iqAdmin.FileTested += iq_FileTested;
                    iqAdmin.ExecuteVerifyFilesAnalysis(reason);
                    iqAdmin.FileTested -= iq_FileTested;
                    
                    Logger.Write(LogLevel.Info, Constants.LogArea, $"({itemsPassed} of {itemsTested}) Items Passed Verification");
                    // Returns the number of items that did not pass; for example, 10 tested with 8
                    // passed gives 2.
                    return itemsTested - itemsPassed;
                }
                catch (Exception e)
                {
                    Logger.ReportException("Failed to run VerifyFiles", e);
                    throw;
                }
            }
        }
        public void Test()
        {
            var iqAdmin = new InstallationQualification();
            iqAdmin.GetVerifyFilesResults();
        }
        public void UpdateManifests(string reason, string filename, string hotfixId)
        {
            reason = reason.TrimEnd('\0');
            using (var fun = new LogFun(reason))
            {
                try
                {
                    var iqAdmin = new InstallationQualification();
                    iqAdmin.UpdateManifests(reason, filename, hotfixId);
                    Logger.Write(LogLevel.Info, Constants.LogArea, $"({itemsPassed} of {itemsTested}) Items Passed Verification");
                }
                catch (Exception e)
                {
                    Logger.ReportException("Failed to run UpdateManifests", e);
                    throw;
                }
            }
        }

        /// <summary>
        /// Every tested file raises the count. Files that did not pass are also logged at debug
        /// level with their status, folder and file name.
        /// </summary>
        void iq_FileTested(object sender, InstallationQualification.FileTestedEventArgs e)
        {
            
            itemsTested++;
            if (e.Status == VFFileResult.FileStatus.Pass)
                itemsPassed++;
            else
            {
                var descString = $"{e.Status} : Folder:{e.Foldername}  File:{e.Filename}";
                Logger.Debug(descString);
            }
        }

    }
}
