/*
 * Read-only view of a device's installation record: database settings, device and device-type ids,
 * install folder, serial number, version, installed items, and the hotfix, service-release and
 * feature-release lists. It also answers driver queries, listing the installed drivers and mapping
 * a driver id to its locations the same way IEClientSync does. The foundation-version members
 * report which instrument foundation versions the installation supports.
 */
using System;
using System.Collections.Generic;
using Talrelor.Deployment.Models;

namespace Talrelor.Deployment.Interfaces
{
    public interface IInstallDataReader
    {
        /// <summary>
        /// DbIsLocal and the Db-prefixed strings describe the database this installation uses.
        /// </summary>
        bool DbIsLocal { get; }

        string DbHomePath { get; }

        string DbName { get; }

        string DbSid { get; }

        string DbType { get; }

        Guid DeviceId { get; }

        Guid DeviceTypeId { get; }

        string InstallDir { get; }

        List<InstalledItem> InstalledItems { get; }

        string SerialNumber { get; }

        string Version { get; }

        string VersionComment { get; }

        string IQPath { get; }

        string InstallationInfoFileWithPath { get; }

        string ReleaseNote { get; }

        string ServicePrefix { get; }

        /// <summary>
        /// Get Hotfixes
        /// </summary>
        List<HotfixInfo> Hotfixes { get; }

        /// <summary>
        /// Get ServiceReleases
        /// </summary>
        List<ServiceReleaseInfo> ServiceReleases { get; }

        /// <summary>
        /// Get FeatureReleases
        /// </summary>
        List<FeatureReleaseInfo> FeatureReleases { get; }

        /// <summary>
        /// Get list of Installed Versions (SORelease, ServiceRelease)
        /// </summary>
        List<InstalledVersionSummary> InstalledVersionSummarys { get; }

        bool IsLNDServer { get; }

        // get installed driver's path
        Dictionary<string, string> GetInstalledDriverLocation(Guid driverId);

        // get installed driver list
        List<InstalledPackageInfo> GetInstalledDrivers();

        List<Version> GetSupportedInstrumentFoundationVersions();

        bool IsFoundationVersionSupported(Version foundationVersion);
    }
}
