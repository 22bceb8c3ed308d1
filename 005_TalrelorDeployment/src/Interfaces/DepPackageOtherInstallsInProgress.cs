/*
 * Handler signature for the controller's event that signals other installs already in progress.
 */
namespace Talrelor.Deployment.Interfaces
{
    public delegate void DepPackageOtherInstallsInProgressHandler(object sender, DepPackageOtherInstallsInProgressEventArgs e);
}
