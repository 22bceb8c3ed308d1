/*
 * Handler signature for the controller's event that reports a package failure on a device.
 */
namespace Talrelor.Deployment.Interfaces
{
    public delegate void DepPackageFailureOnDeviceHandler(object sender, DepPackageFailureOnDeviceEventArgs e);
}
