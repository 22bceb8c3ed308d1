/*
 * Runs deployment actions on a device. GetPendingActions lists the installation summaries that are
 * due, and PerformPendingActions carries them out, either on its own or with a list the caller
 * passes, such as one filtered from GetPendingActions. While it runs it raises events for modified
 * packages, failures and concurrent installs. RebootRequired reports whether a restart is needed,
 * and instances are disposable.
 */
using System;
using System.Collections.Generic;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.Interfaces
{
    public interface IDeploymentPackageController : IDisposable
    {
        IEnumerable<InstallationSummary> GetPendingActions();
        void PerformPendingActions();
        bool RebootRequired { get; }
        event DepPackageModifiedOnDeviceHandler DepPackageModifiedOnDevice;
        event DepPackageFailureOnDeviceHandler DepPackageFailureOnDevice;
        event DepPackageOtherInstallsInProgressHandler DepPackageOtherInstallsInProgress;
        void PerformPendingActions(IEnumerable<InstallationSummary> actions);
    }
}
