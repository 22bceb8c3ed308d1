/*
 * Defines the operations custom actions use against the installer: reading and writing properties,
 * resolving and changing directory paths, driving the progress bar, showing status text and
 * logging. It also reports whether the current step runs deferred, which changes where property
 * values live.
 */
using System;
using JetBrains.Annotations;

namespace Talrelor.Deployment.MsiSupport
{
    public interface ICustomActionRuntime :  IDisposable
    {
        string this[string property] { get; set; }
        bool IsSessionDeferred();
        string GetProperty(string propname);
        void SetProperty(string propname, string value);
        string GetTargetPath(string name);
        void SetTargetPath(string directory, string newPath);
        void ResetProgressBar(int totalTicks, bool fillForward, bool executionPhase);
        void IncrementProgressBar(int ticks);
        // ReSharper disable UnusedMemberInSuper.Global
        [StringFormatMethod("message")]
        void SetStatusText(string message, params Object[] args);
        [StringFormatMethod("message")]
        void LogMessage(string message,params object[] args);
        // ReSharper restore UnusedMemberInSuper.Global
    }
}
