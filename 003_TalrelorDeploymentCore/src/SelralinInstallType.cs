namespace Talrelor.Deployment.Core
{
	/// <summary>
	/// Switch installation type (used to dictate sql script installation SELRALIN_WKGP_42_CURRENT or SELRALIN_STD_42_CURRENT) 
	/// </summary>
	public enum SelralinInstallType
	{
		/// <summary>
		/// Installing Talrelor Workstation
		/// </summary>
		Workstation, 
		
		/// <summary>
		/// Installing Talrelor Workgroup Server
		/// </summary>
		Workgroup,
		
		/// <summary>
		/// Installing Talrelor Integrated Solution Server
		/// </summary>
		Iss,
		
		/// <summary>
		/// Installing Talrelor Enterprise Client
		/// </summary>
		Eclient,
		
		/// <summary>
		/// Installing Talrelor upgrade
		/// </summary>
		Upgrade,

		/// <summary>
		/// Exporting the database to a file
		/// </summary>
		ExportDatabase,

		/// <summary>
		/// Importing database from a file
		/// </summary>
		ImportDatabase,

		/// <summary>
		/// Update the driver package async looper
		/// </summary>
		UpdateDriverPackage,

		/// <summary>
		/// Installing Wgs to ISS upgrade patch
		/// </summary>
		Patch,

		/// <summary>
		/// This is to support clean upgrade when the underlign OS is being upgraded
		/// </summary>
		CleanOSUpgrade,

		/// <summary>
		/// Mode wasn't set
		/// </summary>
		Undefined,

		/// <summary>
		/// Installing the instrument plugins only
		/// </summary>
		PluginsOnly,

		/// <summary>
		/// Installing the print capture only
		/// </summary>
		PrintCaptureOnly,

		/// <summary>
		/// Installing the instrument plugins and the print capture
		/// </summary>
		PluginsAndPrint
	}
}
