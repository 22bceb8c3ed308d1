/*
 * Handler signature for the installation-qualification event raised when a file fails.
 */
namespace Talrelor.Deployment.Interfaces
{
    public delegate void FileFailedEventHandler(object sender, FileFailedEventArgs e);
}
