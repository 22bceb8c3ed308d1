/*
 * Refreshes verification manifests, either whole or one file definition at a time, and reports
 * progress; UpdateManifest returns a count.
 */
using System;

using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.Interfaces
{
    public interface IManifestUpdater
    {
        event ProgressEventHandler Progress;
        int UpdateManifest(IVFManifest manifest);
        void UpdateManifestFile(VFFileTestDefinition file);
    }
}
