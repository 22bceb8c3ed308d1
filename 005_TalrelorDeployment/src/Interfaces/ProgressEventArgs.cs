/*
 * Handler signature for progress events from installation qualification and manifest updating.
 */
namespace Talrelor.Deployment.Interfaces
{
    public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
}
