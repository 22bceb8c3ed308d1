/*
 * Runs the prerequisite checks for a reason and a prerequisite file at minimum log level and
 * returns their summaries. Trailing NUL characters are trimmed from the reason first, and a
 * PrerequisiteFailure is rethrown as the inner exception of a general Exception.
 */
using System;
using System.Collections.Generic;
using Talrelor.Deployment.IQ.Exceptions;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;


namespace Talrelor.Deployment.InstallUtil
{
    class PrereqChecks
    {
        internal IEnumerable<PrereqCheckSummary> RunPrereqChecks(string reason, string prereqFile)
        {
            using (new LogFun(reason, prereqFile))
            {
                reason = reason.TrimEnd('\0');

                try
                {
                    return PrereqRunner.RunPrereqChecks(reason, prereqFile, LogLevel.Debug);
                }
                catch (PrerequisiteFailure fault)
                {
                    throw new Exception("Failure running prerequite checks", fault);
                }
            }
        }
    }
}
