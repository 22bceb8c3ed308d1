/*
 * WCF service contract for the central package repository: it stores package definitions and
 * content, tracks deployment status per device, lists drivers to upgrade, and runs server-side
 * scans and file verification. Most operations declare DeploymentRepositoryFault, so clients can
 * catch FaultException<DeploymentRepositoryFault>; the operations without that attribute declare
 * no typed fault. ReflectionUtils.GetRepository also creates an in-process implementation, and
 * that is how a caller reaches members that are not operations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Talrelor.Deployment.Models;
using Talrelor.Deployment.Interfaces.Faults;
using Talrelor.Deployment.Interfaces.Models;

namespace Talrelor.Deployment.Interfaces
{
    [ServiceContract(
      Name = "DeploymentRepositoryService",
      Namespace = "urn:www.talrelor.com/DeploymentRepositoryService")]
    public interface IDeploymentRepository
    {
        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        void AddPackageToDatabase(InstallPackageItem packageDef);

        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        void DeleteDeploymentStatus(Guid deviceId, Guid packageId);

        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        IEnumerable<PackageSummary> GetAvailablePackages(PackageCategory packageType);

        /// <summary>
        /// This method is overloaded below, and WCF needs distinct operation names, so the filtered
        /// overload is exposed as GetFilteredDeployedPackages; GetDriversToUpgrade(Guid) is
        /// likewise exposed as GetFilteredDriversToUpgrade.
        /// </summary>
        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        IEnumerable<InstallationSummary> GetDeployedPackages(PackageCategory packageType);

        /// <summary>
        /// Returns deployed packages that match one of the specified filter criteria.
        /// </summary>
        /// <param name="filterId">A device ID or package ID to use for filtering, depending on the filter type.</param>
        /// <param name="filterType">The filter criteria: DeviceId or PackageId.</param>
        /// <param name="packageType">The flag-enabled package type</param>
        /// <returns></returns>
        [OperationContract(Name="GetFilteredDeployedPackages")]
        [FaultContract(typeof(DeploymentRepositoryFault))]
        IEnumerable<InstallationSummary> GetDeployedPackages(Guid filterId, PackageFilterType filterType, PackageCategory packageType);

        [OperationContract]
        [FaultContract(typeof(DeploymentRepositoryFault))]
        List<InstrumentDriverInfo> GetInstalledDrivers();

        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        List<UpgradeDeviceDrivers> GetDriversToUpgrade();

        /// <summary>
        /// Returns instrument drivers that match one of the specified filter criteria.
        /// </summary>
        /// <param name="deviceId">A device ID.</param>
        /// <returns></returns>
        [OperationContract(Name = "GetFilteredDriversToUpgrade")]
        [FaultContract(typeof(DeploymentRepositoryFault))]
        UpgradeDeviceDrivers GetDriversToUpgrade(Guid deviceId);

        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        PackageDefinition GetPackageDefinition(Guid packageId);

        /// <summary>
        /// Returns the package content as a Stream instead of a buffered object; the caller reads
        /// it and closes it when done.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DeploymentRepositoryFault))]
        Stream GetPackageStream(Guid packageId);

        [OperationContract]
        [FaultContract(typeof(DeploymentRepositoryFault))]
        void RemovePackageFromDatabase(Guid packageId);

        /// <summary>
        /// Records an install of packageId for deviceId, together with MSI property name/value
        /// pairs and an installation-info string; ScheduleUninstall needs only the two ids.
        /// </summary>
        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        void ScheduleInstall(Guid deviceId, Guid packageId, Dictionary<string, string> msiProperties, string installationInfo);

        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        void ScheduleUninstall(Guid deviceId, Guid packageId);

        /// <summary>
        /// Writes the status of one package on one device as an InstallStatus, along with the MSI
        /// properties and product code; the overload below also takes the package name.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(DeploymentRepositoryFault))]
        void SetDeploymentStatus(Guid deviceId, Guid packageId, InstallStatus status, Dictionary<string, string> msiProperties, Guid msiProductCode, string installationInfo);

        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        void SetDeploymentStatusWithPackageName(Guid deviceId, Guid packageId, InstallStatus status, Dictionary<string, string> msiProperties, Guid msiProductCode, string installationInfo, string packageName);

        /// <summary>
        /// Enabled is the zero value of PackageFlags, so enabling a package means passing a value
        /// with no bits set.
        /// </summary>
        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        void SetPackageFlags(Guid packageId, PackageFlags flags);

        [FaultContract(typeof(DeploymentRepositoryFault))]
        [OperationContract]
        IEnumerable<PackageSummary> GetAllPackages(PackageCategory packageType);

        /// <summary>
        /// Takes one pending action paired with its package definition and returns an int result;
        /// like the scanner and verification operations below, it declares no fault contract.
        /// </summary>
        [OperationContract]
        int DeployISSDrivers(KeyValuePair<InstallationSummary, PackageDefinition> action);

        /// <summary>
        /// Run UDFScanner
        /// </summary>
        [OperationContract]
        void RunUDFScanner();
        /// <summary>
        /// Run NotificationScanner
        /// </summary>
        [OperationContract]
        void RunNotificationScanner();
        /// <summary>
        /// Check if the item is already imported to database
        /// </summary>
        /// <param name="packageID">PackageID</param>
        /// <param name="msiProductCode">MSIPackageCode</param>
        /// <returns>True if the item is already imported</returns>
        [OperationContract]
        bool IsPackageVersionInstalled(Guid packageID, Guid msiProductCode);

        /// <summary>
        /// Run VerifyFiles on servers to verify system integrity
        /// </summary>
        /// <param name="reason"></param>
        /// <returns>VFResult</returns>
        [OperationContract]
        VFResult RunVerifyFiles(string reason, List<string> manifests);

        /// <summary>
        /// save DBVersion
        /// </summary>
        /// <param name="versionString">string Version to set to.</param>
        [OperationContract]
        void SaveDBVersion(string versionString);

        /// <summary>
        /// This member has no OperationContract attribute, so WCF doesn't expose it; it can only be
        /// called on an in-process implementation, such as one created through ReflectionUtils.
        /// </summary>
        void UpdateProxyDescriptor(Guid instrumentID, string proxyDescriptor);

        /// <summary>
        /// Reads the database version as a string; it is the counterpart of SaveDBVersion.
        /// </summary>
        [OperationContract]
        string ReadDBVersion();
    }
}
