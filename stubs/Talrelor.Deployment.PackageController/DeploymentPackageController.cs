/*
 * Stand-in for the product server's DeploymentPackageController (assembly
 * Talrelor.Deployment.PackageController), which 005 ReflectionUtils loads by name and hands a
 * RepositoryCreator; not in this repository. PerformPendingActions carries out the pending
 * deployments it is given through the repository the creator returns: UninstallPending runs
 * `msiexec /x {ProductCode}` and drops the deployment; InstallPending writes the package stream to
 * its file name (in <temp>/Talrelor.PackageController/<package id>), runs `msiexec /i` with the
 * package's and the deployment's MSI properties and sets the deployment Installed. A failed action
 * gets the InstallError/UninstallError status; other states are left alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.PackageController
{
    /// <summary>
    /// Performs pending package installs and uninstalls on this device through msiexec.
    /// </summary>
    public class DeploymentPackageController : IDeploymentPackageController
    {
        /// <summary>Creates the repository the pending actions are read from and recorded in.</summary>
        public Func<IDeploymentRepository> RepositoryCreator { get; set; }

        public bool RebootRequired { get; private set; }

        public event DepPackageModifiedOnDeviceHandler DepPackageModifiedOnDevice;
        public event DepPackageFailureOnDeviceHandler DepPackageFailureOnDevice;
        public event DepPackageOtherInstallsInProgressHandler DepPackageOtherInstallsInProgress;

        /// <summary>
        /// Uninstalls the UninstallPending and installs the InstallPending actions, in order; throws at
        /// the end when any of them failed.
        /// </summary>
        public void PerformPendingActions(IEnumerable<InstallationSummary> actions)
        {
            var repository = RepositoryCreator();
            var failures = new List<string>();
            foreach (var action in actions.ToList())
            {
                InstallStatus done, failed;
                if (action.Status == InstallStatus.UninstallPending)
                {
                    done = InstallStatus.Uninstalled;
                    failed = InstallStatus.UninstallError;
                }
                else if (action.Status == InstallStatus.InstallPending)
                {
                    done = InstallStatus.Installed;
                    failed = InstallStatus.InstallError;
                }
                else
                    continue;

                try
                {
                    if (done == InstallStatus.Uninstalled)
                    {
                        MsiUtil.UninstallProduct(action.MsiProductCode);
                        repository.DeleteDeploymentStatus(action.DeviceId, action.PackageId);
                    }
                    else
                    {
                        var definition = repository.GetPackageDefinition(action.PackageId);
                        var properties = new Dictionary<string, string>(definition.MsiProperties ?? new Dictionary<string, string>());
                        foreach (var pair in action.MsiProperties ?? new Dictionary<string, string>())
                            properties[pair.Key] = pair.Value;
                        MsiUtil.RunMsiExec(MsiUtil.FormatMsiArgString(WritePackage(repository, definition), properties, true, null));
                        repository.SetDeploymentStatusWithPackageName(action.DeviceId, action.PackageId, done, action.MsiProperties,
                                                                      definition.MsiProductCode, action.InstallationInfo, action.PackageName);
                    }
                    if (DepPackageModifiedOnDevice != null)
                        DepPackageModifiedOnDevice(this, new DepPackageModifiedOnDeviceEventArgs(action.DeviceId, action.PackageId, action.PackageName, done));
                }
                catch (Exception ex)
                {
                    failures.Add(action.PackageName + ": " + ex.Message);
                    repository.SetDeploymentStatusWithPackageName(action.DeviceId, action.PackageId, failed, action.MsiProperties,
                                                                  action.MsiProductCode, action.InstallationInfo, action.PackageName);
                    if (DepPackageFailureOnDevice != null)
                        DepPackageFailureOnDevice(this, new DepPackageFailureOnDeviceEventArgs(action.DeviceId, action.PackageId, action.PackageName, failed, ex.Message));
                }
            }
            if (failures.Count > 0)
                throw new Exception("Pending actions failed: " + string.Join("; ", failures));
        }

        /// <summary>Writes the package's stream to its file name in a folder of its own; gives the file's path.</summary>
        private static string WritePackage(IDeploymentRepository repository, PackageDefinition definition)
        {
            var folder = Path.Combine(Path.GetTempPath(), "Talrelor.PackageController", definition.PackageId.ToString("D"));
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, definition.FileName.Trim());
            using (var source = repository.GetPackageStream(definition.PackageId))
            using (var target = File.Create(file))
                source.CopyTo(target);
            return file;
        }

        public IEnumerable<InstallationSummary> GetPendingActions()
        {
            throw new NotImplementedException();
        }

        public void PerformPendingActions()
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}
