/*
 * Handler signature for the controller's event that reports a package modified on a device.
 */
namespace Talrelor.Deployment.Interfaces
{
    public delegate void DepPackageModifiedOnDeviceHandler(object sender, DepPackageModifiedOnDeviceEventArgs e);
}
