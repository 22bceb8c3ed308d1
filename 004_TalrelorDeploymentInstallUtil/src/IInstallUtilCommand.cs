/*
 * Contract for a tool command: name, usage text, argument check, and a run returning the exit
 * code.
 */
namespace Talrelor.Deployment.InstallUtil
{
    interface IInstallUtilCommand
    {
        string Name { get; }
        void DisplayUsage();
        int DoCommand(Args args);
        bool IsCommandLineOptionsValid(Args args);
    }
}
