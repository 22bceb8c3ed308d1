/*
 * Lifecycle states of a package on a device, covering preparation, work in progress, and the
 * installed, uninstalled and error outcomes. As a data-contract enum it crosses WCF by member
 * name, so renaming a member changes the wire format; every numeric value is set explicitly.
 */
using System.Runtime.Serialization;

namespace Talrelor.Deployment.Interfaces
{
	[DataContract]
	public enum InstallStatus
	{
		[EnumMember]
		Installed = 0,
		[EnumMember]
		InstallPending = 1,
		[EnumMember]
		InstallError = 2,
		[EnumMember]
		UninstallPending = 3,
		[EnumMember]
		UninstallError = 4,
		[EnumMember]
		Uninstalled = 5,
		[EnumMember]
		PreparingForInstall = 6,
		[EnumMember]
		PreparingForRemove = 7,
		[EnumMember]
		Installing = 8,
		[EnumMember]
		Uninstalling = 9
		// Important!! If you update this enum, also update the StringToInstallStatus and
		//             the InstallStatusToString method in DeploymentImportClient.cs
   }
}
