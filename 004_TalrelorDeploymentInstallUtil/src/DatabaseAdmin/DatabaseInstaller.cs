/*
 * Installs and configures the Oracle database side of a server through DoInstall. For the "WKG"
 * type it first unpacks and sets up ASM storage; for every type it then unpacks the Oracle home,
 * runs clone.pl and either creates a new instance from a DBCA clone template or attaches an
 * existing 11g or exported database to the 12c home. Each step runs inside InsulatedAction.Run or
 * RunIf under a progress label, and most SQL goes through SqlPlusUtils as sys with the default
 * password constant. All state is shared through the Options object, and several steps write back
 * into it (AsmHomeDir, OracleHomePath, CachedOraConfigFileLocation), so later steps depend on
 * earlier ones having run. Files under InstallSupportDir act as templates whose tokens are
 * replaced in place, and several are deleted once applied.
 */
namespace Talrelor.Deployment.InstallUtil.DatabaseAdmin
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;

    using Microsoft.Win32;

    using Talrelor.Deployment.Core;
    using Talrelor.Deployment.Core.Models;
    using Talrelor.Deployment.Core.MsiSupport;
    using Talrelor.Deployment.IQ;
    using Talrelor.Deployment.Lib;
    using Talrelor.Deployment.Models;
    using Talrelor.Lib;
    using Talrelor.Lib.Logging.Metrics;

    /// <summary>
    /// Performs the installation and configuration of an Oracle DB.
    /// </summary>
    public class DatabaseInstaller
    {
        #region Constants

        /// <summary>
        /// Format text appended to sqlnet.ora by UpdateSqlNet. {0} receives OracleHomeDir, so a
        /// home of E:\Oracle\Oracle12c yields a wallet directory of
        /// E:\Oracle\Oracle12c\database\wallet. The nested parentheses are written verbatim and
        /// must stay balanced.
        /// </summary>
        private const string ORACLE_WALLET_CONFIGURATION =
            "ENCRYPTION_WALLET_LOCATION=\r\n  (SOURCE=\r\n   (METHOD=FILE)\r\n    (METHOD_DATA=\r\n     (DIRECTORY={0}\\database\\wallet)))";

        /// <summary>
        /// Password used for nearly every SqlPlus, asmca and dbca call in this class. DoInstall
        /// also passes it on as sysPw, so within one install both names carry the same value.
        /// </summary>
        private const string _dbDefaultSysPwd = "SYS_PASSWORD_PLACEHOLDER";
        /// <summary>
        /// Account name for every SqlPlus connection made here; the privilege (sysdba or sysasm) is
        /// chosen per call through runAsUser.
        /// </summary>
        private const string _dbSysUsername = "sys";

        #endregion Fields

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DatabaseInstaller"/> class.
        /// </summary>
        /// <param name="installOptions">
        /// The install options.
        /// </param>
        public DatabaseInstaller(Options installOptions)
        {
            // Options is a class, so it is held by reference. Values that steps here write back,
            // such as the ASM home, the Oracle home and the cached config location, are also seen
            // by the caller's object.
            this.InstallOptions = installOptions;
        }

        #endregion Constructors and Destructors

        #region Enums

        /// <summary>
        /// Defines the set of installation outcomes (i.e what happens during the file move) for an Asm disk
        /// </summary>
        public enum AsmInstallOptions
        {
            /// <summary>
            /// Performs a clean, non-upgrading install. The installer will initialize the Asm disk and create a new
            /// DB instance.
            /// </summary>

            // ReSharper disable InconsistentNaming
            Clean = 0, 

            /// <summary>
            /// Upgrades the Oracle 11g workgroup installation by updating the path in the Host registry entry for
            /// the windows service representing the server instance.  NOTE: this is a faster upgrade path than the
            /// CleanOsUpgrade approach and should be used when possible.
            /// </summary>
            Upgrade = 1,        

            /// <summary>
            /// Extracts the files (previously moved to a temp location) for the database image originating
            /// from an Oracle 11g Workgroup instance and applies them to the newly installed Oracle 12C.
            /// </summary>
            CleanOsUpgrade
        }

        /// <summary>
        /// ASM Redundancy
        /// </summary>
        public enum AsmRedundancy
        {
            /// <summary>
            /// High redundancy ASM installation
            /// </summary>
            High = 0,
 
            /// <summary>
            /// Normal protection ASM installation
            /// </summary>
            Normal = 1,
 
            /// <summary>
            /// External protection ASM installation is intended to be used in cases where a third party 
            /// redundancy solution is used or no redundancy at all is going to be implemented on the database store
            /// </summary>
            External = 2
        }
        #endregion Enums

        #region Properties

        /// <summary>
        /// Gets or sets the install options.
        /// </summary>
        private Options InstallOptions { get; set; }

        /// <value>
        /// The asm home dir.
        /// </value>
        public string AsmHomeDir
        {
            get
            {
                // Read live from the options, so it returns the asm12c path once
                // InstallAndConfigureOracleAsm or UnzipASMMedia has stored it; before that it
                // holds whatever the caller supplied.
                return this.InstallOptions.AsmHomeDir;
            }
        }

        /// <value>
        /// The db tmp scripts dir.
        /// </value>
        private string DbTmpScriptsDir
        {
            get
            {
                // Folder whose rundpimport, rundpexport, runrman and similar batch files SetupWdm
                // patches with the drive letter.
                return this.InstallOptions.DbTmpScriptsDir;
            }
        }

        /// <value>
        /// The fra location.
        /// </value>
        private string FraLocation
        {
            get
            {
                var location = this.InstallOptions.FraLocation;
                // Null and empty both count as unset. With an OracleBaseDir of D:\Oracle and no
                // FraLocation, InitializeFra receives D:\Oracle\fast_recovery_area\UNIFI.
                if (string.IsNullOrEmpty(location))
                {
                    location = Path.Combine(
                        OracleBaseDir,
                        "fast_recovery_area",
                        "UNIFI");
                }

                return location;
            }
        }

        /// <value>
        /// The http port.
        /// </value>
        private string HttpPort
        {
            get
            {
                // Passed as text into CoreSettings.sql by ConfigureNetworkingPorts; it is not
                // parsed or range-checked here.
                return this.InstallOptions.HttpPort;
            }
        }

        /// <value>
        /// The install support dir.
        /// </value>
        public string InstallSupportDir
        {
            get
            {
                // Holds the SQL scripts, batch files and templates that many steps edit in place
                // and some delete after use, so its contents change as the install proceeds.
                return Path.Combine(OracleBaseDir, "InstallSupport");
            }
        }

        /// <value>
        /// The oracle backup dir.
        /// </value>
        public string OracleBackupDir
        {
            get
            {
                // UpdateBackupScripts patches the batch files in this folder, and UpdateManifest
                // points manifest entries for [BACKUP_DIR] at it.
                return Path.Combine(OracleBaseDir, "scripts", "BackupRecoveryScripts");
            }
        }

        /// <value>
        /// The oracle base dir.
        /// </value>
        public string OracleBaseDir
        {
            get
            {
                // Root from which the homes (Oracle11g, Oracle12c, asm12c), InstallSupport, the
                // scripts folder and the default recovery area are all derived.
                return this.InstallOptions.OracleBaseDir;
            }
        }

        /// <value>
        /// Gets or sets the original oracle home dir.
        /// </value>
        public string OriginalOracleHomeDir { get; set; }

        /// <value>
        /// The oracle home dir.
        /// </value>
        public string OracleHomeDir
        {
            get
            {
                return this.InstallOptions.OracleHomePath;
            }

            set
            {
                // The setter records only real changes. When the new value differs, the old home
                // is saved in OriginalOracleHomeDir before the option is replaced, so assigning
                // the same path twice leaves OriginalOracleHomeDir unchanged.
                if (value != this.InstallOptions.OracleHomePath)
                {
                    this.OriginalOracleHomeDir = this.InstallOptions.OracleHomePath;
                    this.InstallOptions.OracleHomePath = value;
                }
            }
        }

        /// <value>
        /// The server tcp port.
        /// </value>
        private string ServerTcpPort
        {
            get
            {
                // Substituted for SERVER_TCP_PORT in CoreSettings.sql; used only on paths that are
                // neither an upgrade nor a clean OS upgrade.
                return this.InstallOptions.ServerTcpPort;
            }
        }

        /// <value>
        /// The diskgroup name.
        /// </value>
        private string diskgroupName
        {
            get
            {
                // The same value feeds asmca in CreateASMInstance, dbca in CreateInstanceASM and
                // the DATAGROUPNAME token of SetASMAttr.sql, so all three refer to one disk group.
                return this.InstallOptions.DiskGroupName;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The is database import enabled.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool IsDatabaseImportEnabled()
        {
            // The option is a string flag. Only "true" in any letter case enables import, so null,
            // empty, "1" or "yes" all give false.
            var result = false;
            var importFlag = this.InstallOptions.IsDatabaseImportEnabled;

            if (!string.IsNullOrEmpty(importFlag))
            {
                result = importFlag.ToUpper().Equals("TRUE");
            }
            
            return result;
        }

        /// <summary>
        /// The check asm instance.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool CheckASMInstance()
        {
            // Runs mount_state.bat with the default password when it exists, then reads
            // disk_state.txt. The instance counts as ready only when the trimmed content is
            // exactly MOUNTED; a missing file gives false.
            var result = false;
            var srcPath = Path.Combine(this.InstallSupportDir, "mount_state.bat");
            var tmpPath = Path.Combine(this.InstallSupportDir, "disk_state.txt");
            if (File.Exists(srcPath))
            {
                // The exit code of the batch file is not used; only the content of disk_state.txt
                // decides the result.
                ProcessUtils.LaunchAppAndWait(srcPath, _dbDefaultSysPwd);                         
            }

            // read and delete the file     
            if (File.Exists(tmpPath))
            {
                using (var logfun = new LogFun())
                {
                    using (var sr = new StreamReader(tmpPath))
                    {
                        var line = sr.ReadToEnd();
                        line = line.Trim();
                        // The comparison is case-sensitive over the whole trimmed file, so
                        // lower-case text or extra lines make the check fail.
                        if (line.Equals("MOUNTED"))
                        {
                            result = true;
                        }
                    }
                    
                    // The state file is removed after each read, so the next retry in the polling
                    // loop cannot pick up an older result.
                    File.Delete(tmpPath);
                }
            }

            return result;
        }
        
        private void CleanOraShortcut()
        {
            var applicationDevelopment = string.Empty;
            var integrated = string.Empty;
            var oracleInstall = string.Empty;
            var configMigrationTools = string.Empty;
            var warehouseBuilder = string.Empty;
            // TwoLetterISOLanguageName reduces cultures such as zh-CN and zh-TW to "zh", so both
            // use the same resource names.
            var currentCulture = System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            switch (currentCulture)
            {
                case "en":
                    applicationDevelopment = Resources.I_ORA_STARTMANU_SC_ASM_Application_Development_EN;
                    integrated = Resources.I_ORA_STARTMANU_SC_ASM_Integrated_Management_Tools_EN;
                    oracleInstall = Resources.I_ORA_STARTMANU_SC_ASM_Oracle_Installation_Products_EN;
                    configMigrationTools = Resources.I_ORA_STARTMANU_SC_ASM_Configuration_and_Migration_Tools_EN;
                    warehouseBuilder = Resources.I_ORA_STARTMANU_SC_ASM_Warehouse_Builder_EN;
                    break;
                case "ja":
                    applicationDevelopment = Resources.I_ORA_STARTMANU_SC_ASM_Application_Development_JA;
                    integrated = Resources.I_ORA_STARTMANU_SC_ASM_Integrated_Management_Tools_JA;
                    oracleInstall = Resources.I_ORA_STARTMANU_SC_ASM_Oracle_Installation_Products_JA;
                    configMigrationTools = Resources.I_ORA_STARTMANU_SC_ASM_Configuration_and_Migration_Tools_JA;
                    warehouseBuilder = Resources.I_ORA_STARTMANU_SC_ASM_Warehouse_Builder_JA;
                    break;
                case "zh":
                    applicationDevelopment = Resources.I_ORA_STARTMANU_SC_ASM_Application_Development_ZH;
                    integrated = Resources.I_ORA_STARTMANU_SC_ASM_Integrated_Management_Tools_ZH;
                    oracleInstall = Resources.I_ORA_STARTMANU_SC_ASM_Oracle_Installation_Products_ZH;
                    configMigrationTools = Resources.I_ORA_STARTMANU_SC_ASM_Configuration_and_Migration_Tools_ZH;
                    warehouseBuilder = Resources.I_ORA_STARTMANU_SC_ASM_Warehouse_Builder_ZH;
                    break;
            }

            // Removes shortcut subfolders from both the Oracle - ASM and Oracle - UNIFI start menu
            // groups; the warehouse builder entry is removed only from the UNIFI group.
            var admin = new DatabaseAdministration();
            admin.CleanupStartMenu("Programs\\Oracle - ASM\\" + applicationDevelopment);
            admin.CleanupStartMenu("Programs\\Oracle - ASM\\" + integrated);
            admin.CleanupStartMenu("Programs\\Oracle - ASM\\" + oracleInstall);
            admin.CleanupStartMenu("Programs\\Oracle - ASM\\" + configMigrationTools);

            admin.CleanupStartMenu("Programs\\Oracle - UNIFI\\" + applicationDevelopment);
            admin.CleanupStartMenu("Programs\\Oracle - UNIFI\\" + integrated);
            admin.CleanupStartMenu("Programs\\Oracle - UNIFI\\" + oracleInstall);
            admin.CleanupStartMenu("Programs\\Oracle - UNIFI\\" + warehouseBuilder);
            admin.CleanupStartMenu("Programs\\Oracle - UNIFI\\" + configMigrationTools);
        }

        /// <summary>
        /// The cleanup start menu.
        /// </summary>
        /// <param name="installType">
        /// The install type.
        /// </param>
        private void CleanupStartMenu(string installType)
        {
            // installType must not be null, because Equals is called on it. "WRK" removes the
            // whole Oracle - UNIFI group, "WKG" removes the language-specific subfolders through
            // CleanOraShortcut, and any other value does nothing.
            if (installType.Equals("WRK"))
            {
                InsulatedAction.Run(Resources.InstallActions_DatabaseActions_DoInstall_Delete_StartMenu, InsulatedWorkReportingOption.None, () =>
                    {
                        var admin = new DatabaseAdministration();
                        admin.CleanupStartMenu("Programs\\Oracle - UNIFI");
                    });
            }

            if (installType.Equals("WKG"))
            {
                InsulatedAction.Run(
                        Resources.InstallActions_DatabaseActions_DoInstall_Delete_StartMenu,
                        InsulatedWorkReportingOption.None,
                        this.CleanOraShortcut);
            }
        }

        /// <summary>
        /// The configure backup.
        /// </summary>
        /// <param name="installType">
        /// The install type.
        /// </param>
        /// <param name="sysPw">
        /// The sys pw.
        /// </param>
        private void ConfigureBackup(string installType, string sysPw)
        {
            // The drive letter is patched into the scripts first because SetArcMode.bat, run just
            // below, is one of the files that UpdateBackupScripts edits.
            this.UpdateBackupScripts();

            InsulatedAction.Run(
                Resources.DatabaseActions_DoInstall_Prepare_DB_Backup,
                InsulatedWorkReportingOption.None,
                () =>
                {
                    //// Configure archive log mode for weekly full backup for Workgroup
                    // set the database backup mode
                    var batchPath = Path.Combine(
                    this.OracleBackupDir,
                    "SetArcMode.bat");
                    // DatabaseBackupType "2" is the only value that switches on archive log mode.
                    // "1", "3", empty or any other value leaves the mode as created and only
                    // changes the summary text.
                    var selectedBackupSchedule = InstallOptions.DatabaseBackupType;
                    if (selectedBackupSchedule == "2")
                    {
                        // The SID and the password go as two space-separated arguments, so neither
                        // value can contain a space without being split.
                        ProcessUtils.LaunchAppAndWait(
                            batchPath,
                            this.InstallOptions.OracleSid + " " + sysPw);
                    }

                    var backupSchedule = string.Empty;
                    switch (selectedBackupSchedule)
                    {
                        case "1":
                            backupSchedule = "Daily backups without Archive Log Mode.";
                            break;
                        case "2":
                            backupSchedule = "Weekly backups with a daily incremental with Archive Log Mode.";
                            break;
                        case "3":
                            backupSchedule = "No backup.";
                            break;
                        default:
                            backupSchedule = "No backup.";
                            break;
                    }

                    InstallationSummaryLog.WriteLog("Backup schema: " + backupSchedule);
                });
        }

        /// <summary>
        /// Update backup scripts with DRIVELETTER of the installation
        /// </summary>
        public void UpdateBackupScripts()
        {
            // Replaces the DRIVELETTER token in each backup script and in
            // MaintainListenerLogs.bat. The token is consumed by the first run, so calling this
            // again changes nothing unless the scripts have been restored.
            InsulatedAction.Run(
                    Resources.DatabaseActions_DoInstall_Configure_backup_scripts,
                    InsulatedWorkReportingOption.None,
                    () =>
                    {
                        //// pass the driveletter to the batch scripts and read back LogFileName
                        var driveLetter = PathUtils.GetDrive(
                            OracleBaseDir);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.OracleBackupDir, "Backup.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.OracleBackupDir, "mvlog.ps1"),
                            "DRIVELETTER",
                            driveLetter);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.OracleBackupDir, "Restore_Full_Database.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.OracleBackupDir, "SetArcMode.bat"),
                            "DRIVELETTER",
                            driveLetter);
                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.OracleBackupDir, "SetNoArcMode.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.OracleBackupDir, "DR_RestoreDB.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.OracleBackupDir, "RecoverFailureDB.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        // This script sits in InstallSupportDir rather than the backup folder but
                        // takes the same token.
                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.InstallSupportDir, "MaintainListenerLogs.bat"),
                            "DRIVELETTER",
                            driveLetter);

                            InstallationSummaryLog.WriteLog("Backup scripts configured");
                    });
        }

        /// <summary>
        /// The configure database.
        /// </summary>
        /// <param name="oraHome">
        /// The ora home.
        /// </param>
        /// <param name="sysPw">
        /// The sys pw.
        /// </param>
        private void ConfigureDatabase(string oraHome, string sysPw)
        {
            // ReSharper restore InconsistentNaming
            // create the Password file sys and unifi
            var pFilePath = Path.Combine(oraHome, "Database", "PWD" + this.InstallOptions.OracleSid + ".ora");
            // Any old password file for this SID is removed first, and orapwd is also given
            // force=y, so an existing file cannot stop the new one from being written.
            if (File.Exists(pFilePath))
            {
                File.Delete(pFilePath);
            }

            var cmdOraPwd = Path.Combine(oraHome, "bin", "orapwd.exe");
            // entries=5 caps how many privileged users the password file can hold; the file name
            // PWD<SID>.ora in <home>\Database is where the instance looks for it.
            var argsDbaPwd = string.Format(
                "file={0} password={1} entries=5 force=y",
                pFilePath,
                sysPw);

            ProcessUtils.LaunchAppAndWait(cmdOraPwd, argsDbaPwd);

            // unlock accounts for imp expdp
            const string sqlPlusUnlock = "UnlockAccts.sql";
            // UnlockAccts.sql receives two script arguments: the sys password and
            // DatabaseUtils.DbStaticUserIdentifiedByValue.
            var sqlScriptFileName = Path.Combine(this.InstallSupportDir, sqlPlusUnlock);
            
            SqlPlusUtils.LaunchSqlFile(
                _dbSysUsername,
                sysPw,
                true,
                sqlScriptFileName,
                sysPw + " " + DatabaseUtils.DbStaticUserIdentifiedByValue);
            InstallationSummaryLog.WriteLog("Accounts unlocked");

            var installRegistrar = new InstallationRegistrar();
            installRegistrar.DbHomeInstalledBy = "1";

            // The statements after this point, here and in DoInstall, log in with _dbDefaultSysPwd
            // rather than sysPw, so sys is reset to that value before they run.
            DatabaseUtils.ResetDbPasswordToCachedValue(_dbSysUsername, _dbDefaultSysPwd);

            // Sets the underscore parameter in memory and in the spfile at once (scope=both); the
            // double quotes are required because the name begins with an underscore.
            const string sqlScript = @"alter system set ""_enable_space_preallocation""=0 scope=both;";
            var scriptText = SqlPlusUtils.AddSqlScriptHeader(sqlScript, ScriptOptions.SetLimits | ScriptOptions.ExitWhenever);
            SqlPlusUtils.LaunchSqlScript(scriptText, _dbSysUsername, _dbDefaultSysPwd, true, runAsUser : "sysdba");
            InstallationSummaryLog.WriteLog("Database configured");
        }

        /// <summary>
        /// The configure gxp.
        /// </summary>
        private void ConfigureGxp()
        {
            // The GxP option is a string. "TRUE" in any case only logs, any other non-empty value
            // runs the non-GxP script, and null or empty runs nothing.
            var nonGxpPath = Path.Combine(InstallSupportDir, "NonGxPEnvironmentSettings.sql");
            var isGxpMode = InstallOptions.GxP;
            if (!string.IsNullOrEmpty(isGxpMode))
            {
                if (isGxpMode.Equals("TRUE", StringComparison.InvariantCultureIgnoreCase))
                {
                    InstallationSummaryLog.WriteLog("Applied default GxP environment settings");
                }
                else
                {
                    SqlPlusUtils.LaunchSqlFile(
                       _dbSysUsername,
                       _dbDefaultSysPwd,
                       true,
                       nonGxpPath,
                       string.Empty);
                    InstallationSummaryLog.WriteLog("Applied Non GxP environment settings");
                }
            }

            // The script is deleted on every branch, including when GxP was set or the option was
            // empty.
            File.Delete(nonGxpPath);
        }

        /// <summary>
        /// The configure networking.
        /// </summary>
        private void ConfigureNetworkingPorts()
        {
            // Runs only on paths that are neither an upgrade nor a clean OS upgrade; those paths
            // set fixed service URIs in DoInstall instead.
            InsulatedAction.Run(
                Resources.DatabaseActions_DoInstall_Set_default_ports,
                InsulatedWorkReportingOption.None,
                () =>
                    {
                    const string sqlPlusCore = "CoreSettings.sql";
                    var sqlScriptFileName = Path.Combine(InstallSupportDir, sqlPlusCore);

                    // update sql file content
                    CustomActionUtils.ReplaceStringInFile(sqlScriptFileName, "[configHost]", System.Environment.MachineName);
                    CustomActionUtils.ReplaceStringInFile(sqlScriptFileName, "SERVER_TCP_PORT", ServerTcpPort);
                    CustomActionUtils.ReplaceStringInFile(sqlScriptFileName, "HTTP_PORT", HttpPort);
                    // A new GUID is made on every call. Because the tokens are replaced and the
                    // script is deleted afterwards, a second call needs a fresh copy of
                    // CoreSettings.sql.
                    CustomActionUtils.ReplaceStringInFile(sqlScriptFileName, "[DATABASEID]", SelralinGuid.ToString(Guid.NewGuid()));
                    SqlPlusUtils.LaunchSqlFile(
                        _dbSysUsername,
                        _dbDefaultSysPwd,
                        true,
                        sqlScriptFileName,
                        string.Empty);
                    // The script is deleted right after it runs, so the filled-in host name, ports
                    // and GUID do not stay in InstallSupportDir.
                    File.Delete(sqlScriptFileName);
                        InstallationSummaryLog.WriteLog("Default services net and http ports set");
                    });
        }

        /// <summary>
        /// The create asm instance.
        /// </summary>
        private void CreateASMInstance()
        {
            var asmHomeDir = InstallOptions.AsmHomeDir;

            // ReSharper disable StringLiteralTypo
            var asmCmd = Path.Combine(asmHomeDir, "BIN", "asmca.bat");
            var diskGroupName = diskgroupName;
            // The same password is used for SYSASM and ASMSNMP; the disk list is appended below.
            var asmArgs = string.Format(" -silent -configureASM -sysAsmPassword {0} -asmsnmpPassword {0} -diskGroupName {1} -diskList ", _dbDefaultSysPwd, diskGroupName);

            // ReSharper restore StringLiteralTypo

            // Add Asm disk list \\.\ORCLDISKDATA";
            for (var i = 0; i < InstallOptions.AsmDiskList.Count; i++)
            {
                // Adds one name per selected disk, numbered from 0 in list order. Three disks give
                // \\.\ORCLDISKDATA0,\\.\ORCLDISKDATA1,\\.\ORCLDISKDATA2, and a trailing comma. The
                // names match the labels that StampSelectedAsmDisks writes, which also counts from
                // 0 in the same order.
                asmArgs += @"\\.\ORCLDISKDATA" + i + ",";
            }

            // ReSharper restore StringLiteralTypo
            asmArgs += " -redundancy " + InstallOptions.AsmRedundancy.ToString("G");
            // OracleRemExecService is stopped, without logging and with a 60 second limit, before
            // asmca runs; CompleteCleanOracleInstall does the same before dbca.
            ServiceUtil.StopServiceNoLog("OracleRemExecService", TimeSpan.FromSeconds(60));
            string tempLogString;
            // asmca's output is captured so that a failure's exception carries the tool's log
            // text.
            var rc = ProcessUtils.LaunchAppAndWait(asmCmd, asmArgs, out tempLogString);
            if (rc != 0)
            {
                throw new Exception(
                    "ASMCA failed to configure ASM disk group.\r\n" +

                    // ReSharper restore LocalizableElement
                    "LOG: " + tempLogString);
            }
            else
            {
                InstallationSummaryLog.WriteLog("Oracle ASM Disk Group Name: " + diskGroupName);
                InstallationSummaryLog.WriteLog("Oracle ASM Redundancy: " + InstallOptions.AsmRedundancy.ToString("G"));
            }
        }

        /// <summary>
        /// The create disk partitions.
        /// </summary>
        /// <param name="drives">
        /// The list of drives.
        /// </param>
        private void CreateDiskPartitions(List<int> drives)
        {
            using (new LogFun())
            {
                // An empty list returns before any script is written, so diskpart never runs with
                // nothing selected.
                Logger.Debug("{0} drives selected to be partitioned.", drives.Count());
                if (!drives.Any())
                {
                    return;
                }

                var script = string.Empty;
                foreach (var i in drives)
                {
                    // Leave Align operation out - the assumption is that the new disks are already aligned
                    script += string.Format("\r\nselect disk {0} \r\nclean\r\nautomount scrub\r\nconvert gpt\r\ncreate partition primary\r\n", i);
                }

                // The closing exit lets diskpart return once the script is done instead of waiting
                // for more commands.
                script += "exit\r\n";

                var workingDir = InstallOptions.SupportDir;
                var scriptFile = Path.Combine(workingDir, "cleanPart.txt");

                // false means overwrite, so a leftover cleanPart.txt from an earlier run is
                // replaced, not extended.
                using (var sw = new StreamWriter(scriptFile, false))
                {
                    sw.Write(script);
                }

                var rc = ProcessUtils.LaunchAppAndWait("diskpart.exe", "/s " + scriptFile);
                // The script file is deleted before the exit code is checked, so it is gone after
                // both success and failure.
                File.Delete(scriptFile);
                if (rc != 0)
                {
                    throw new Exception("Failed to clean and partition disks");
                }

                // Waits a fixed 20 seconds after diskpart succeeds before control returns to the
                // stamping step.
                Thread.Sleep(20 * 1000);

                InstallationSummaryLog.WriteLog("Successfully cleaned and partitioned drives");
            }
        }

        /// <summary>
        /// The generate tns names.
        /// </summary>
        private void GenerateTnsNames()
        {
            using (new LogFun())
            {
                // Called only when tnsnames.ora is absent. It writes a fresh file with
                // WriteAllText, replacing nothing that exists.
                var tnsNames = Path.Combine(this.OracleHomeDir, "NETWORK", "ADMIN", "tnsnames.ora");
                Logger.Debug("Creating file: " + tnsNames);
                const int listenerPort = 1521;

                // ReSharper disable PossibleNullReferenceException
                var hostName = System.Environment.MachineName;

                // ReSharper restore PossibleNullReferenceException
                var dbDataSource = string.Format(
                    "LISTENER_UNIFI =\r\n" + // Listener Name
                    "  (ADDRESS_LIST =\r\n" +
                    "    (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = {1}))\r\n" +
                    "    (ADDRESS = (PROTOCOL = TCP)(HOST = localhost)(PORT = {1}))\r\n" +
                    "  )\r\n" +
                    "\r\n" +
                    "UNIFI =\r\n" + // Database Alias
                    "  (DESCRIPTION =\r\n" +
                    "    (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = {1}))\r\n" +
                    "    (ADDRESS = (PROTOCOL = TCP)(HOST = localhost)(PORT = {1}))\r\n" +
                    "    (CONNECT_DATA =\r\n" +
                    "      (SERVER = DEDICATED)\r\n" + // Server Type
                    "      (SERVICE_NAME = UNIFI)\r\n" +
                    "    )\r\n" +
                    "  )\r\n",
                    hostName,
                    listenerPort);

                File.WriteAllText(tnsNames, dbDataSource);

                // Reads the file back after writing; the content goes only to the debug log, and a
                // file that is still missing after the write raises an exception.
                if (File.Exists(tnsNames))
                {
                    var result = File.ReadAllText(tnsNames);
                    Logger.Debug("Content of: " + tnsNames + "\r\n" + result);
                }
                else
                {
                    throw new Exception("Failed to write tnsnames.ora: " + tnsNames);
                }
            }
        }

        /// <summary>
        /// The import existing database.
        /// </summary>
        private void ImportExistingDatabase(string datadrives)
        {
            // Four steps run in a fixed order. Data files are created on the given drives, the
            // full import runs, the schema is converted when it is older than 1.8, and the machine
            // name and device id are rewritten. The import needs the data files and the conversion
            // needs the imported data, so the order must be kept.
            InsulatedAction.Run(
                Resources.DatabaseActions_Configuring_additional_data_storage,
                InsulatedWorkReportingOption.ShowPercentage,
                () => DatabaseUtils.CreateDataFilesForImport(
                        this.InstallOptions.DatabaseImportFile,
                        datadrives,
                        _dbSysUsername,
                        Crypto.Encrypt(_dbDefaultSysPwd),
                        this.InstallOptions.ServerBinDir));

            InsulatedAction.Run(
                Resources.DatabaseActions_DoInstall_Importing_Existing_DB,
                InsulatedWorkReportingOption.ShowPercentage,
                this.ImportFullDatabase);

            InsulatedAction.Run(
                Resources.DatabaseActions_DoInstall_Convert_Imported_DB, 
                InsulatedWorkReportingOption.ShowPercentage, 
                this.UpgradeUnifiSchema);

            InsulatedAction.Run(
                Resources.DatabaseActions_DoInstall_Updating_Sys_Name,
                InsulatedWorkReportingOption.ShowPercentage,
                () => DatabaseUtils.ChangeMachineNameAndDeviceId(
                        this.InstallOptions.DatabaseImportFile,
                        _dbSysUsername,
                        _dbDefaultSysPwd));
        }

        /// <summary>
        /// Upgrades the Unifi schema
        /// </summary>
        private void UpgradeUnifiSchema()
        {
            var importFile = this.InstallOptions.DatabaseImportFile;
            var exportInfo = DatabaseExportInfoModel.Load(importFile);
            // First() throws when the export lists no installed versions, so an export file
            // without version data stops the conversion step.
            var version = exportInfo.InstallData.InstalledVersionSummarys.First();
            var versionStr = 
                string.Format(
                    "{0}.{1}.{2}.{3}",
                    version.ProductVersion,
                    version.FeatureRelease,
                    version.ServiceRelease,
                    version.BuildNumber);

            var unifiVersion = VersionUtils.GetShortVersionFromString(versionStr);
            var unifiVersionStr = unifiVersion.ToString();
            // Version comparison is numeric per part. A short version of 1.7 is below 1.8 and is
            // converted; 1.8, 1.9 or 1.10 are all at or above it and are only logged.
            if (unifiVersion.CompareTo(new Version("1.8")) < 0)
            {
                var converter = new DatabaseConverter();

                var zipFileName = this.InstallOptions.KitDir;
                zipFileName = Path.Combine(zipFileName, "StagedDBScripts.zip");
                var u = exportInfo.UnifiUser;
                var p = exportInfo.UnifiPwd;
                var sys_p = Crypto.Encrypt(_dbDefaultSysPwd);
                // Conversion runs from the detected version to "1.8" using the staged scripts in
                // StagedDBScripts.zip in the kit folder, with the exported schema user and
                // password plus the encrypted sys password.
                converter.ConvertDatabase(zipFileName, u, p, _dbSysUsername, sys_p, unifiVersionStr, "1.8");
                InstallationSummaryLog.WriteLog("Database upgraded");
            }
            else
            {
                InstallationSummaryLog.WriteLog("Database not upgraded, already at version {0}", unifiVersionStr);
            }
        }

        /// <summary>
        /// The import full database.
        /// </summary>
        private void ImportFullDatabase()
                {
            var file = this.InstallOptions.DatabaseImportFile;
            // The import file path is handed to DatabaseImportExport unchanged; it is the same
            // file that IsCleanOsUpgrade and UpgradeUnifiSchema read.
            DatabaseImportExport.ImportDatabase(file, _dbSysUsername, Crypto.Encrypt(_dbDefaultSysPwd));
        }

        /// <summary>
        /// Configures the backup mode and backup filesystem location
        /// </summary>
        /// <param name="destinationPath">
        /// The destination for backup files
        /// </param>
        private void InitializeFra(string destinationPath)
        {
            using (new LogFun(destinationPath))
            {
                // The destination is created when missing, so a fresh default path under the
                // Oracle base is accepted.
                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }

                var diskSize = PathUtils.GetDiskTotalBytes(destinationPath);
                // The limit is the total size of the disk holding the folder, in megabytes. A 500
                // GiB disk, 536870912000 bytes, gives 536870912000 / 1024 / 1024 = 512000M.
                var diskSizeMb = (diskSize / 1024) / 1024;

                // NOTE: !! Do not change these values to1 since it can result in ORA-19804 on Export LOB data
                var sqlScriptStr =
                    string.Format(
                        "alter system set db_recovery_file_dest_size={0}M scope=both;\r\n"
                        + "alter system set db_recovery_file_dest='{1}' scope=both;",
                        diskSizeMb,
                        destinationPath.Replace("'", "''"));

                var scriptText = SqlPlusUtils.AddSqlScriptHeader(
                    sqlScriptStr,
                    ScriptOptions.SetLimits | ScriptOptions.ExitWhenever);

                // Runs as sysdba; scope=both in each statement makes the values apply at once and
                // persist in the spfile.
                SqlPlusUtils.LaunchSqlScript(scriptText, _dbSysUsername, _dbDefaultSysPwd, true, runAsUser: "sysdba");
                var message = string.Format(
                    "Database backup location set to '{0}' with a max size of {1}.",
                    destinationPath,
                    diskSize.FormatSizeString());
                Logger.Info(message);
                InstallationSummaryLog.WriteLog(message);
            }
        }

        /// <summary>
        /// The install and configure oracle database.
        /// </summary>
        /// <param name="msi">
        /// The msi.
        /// </param>
        /// <param name="installType">
        /// The install type.
        /// </param>
        /// <param name="dbName">
        /// The db name.
        /// </param>
        /// <param name="sysPw">
        /// The sys pw.
        /// </param>
        /// <param name="isUpgrade">
        /// The is upgrade.
        /// </param>
        private void InstallAndConfigureOracleDatabase(IInstallationFeedback msi, string installType, string dbName, string sysPw, bool isUpgrade)
        {
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Extracting_Oracle_Media,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                {
                    // Extraction is skipped inside UnzipOracleMedia when <base>\oracle12c\bin
                    // already exists.
                    this.UnzipOracleMedia(msi, this.InstallOptions.OracleZipFullPath, this.InstallOptions.OracleBaseDir);

                    // DirectoryInfo.Create does nothing when the folder exists, so this is safe to
                    // repeat for pre-extracted media.
                    new DirectoryInfo(
                        Path.Combine(this.OracleHomeDir, "log", "diag", "clients"))
                        .Create();

                    InstallationSummaryLog.WriteLog("Oracle Media unzipped");
                });

            // Unzip the Unifi database manager
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Extracting_Oracle_Media,
                InsulatedWorkReportingOption.ShowPercentage,
                this.UnzipTalrelorDatabaseManager);
            
            // Setup the target directory
            var targetDirectory = this.InstallOptions.CachedOraConfigFileLocation;
            Logger.Debug("Target directory is {0}", targetDirectory);

            if (isUpgrade)
            {
                // The Asm disk has already been moved. This bit extracts the files
                // and applies them to the 12C installation
                if (installType == "WRK")
                {
                    Logger.Debug("Creating target directory {0}", targetDirectory);
                    Directory.CreateDirectory(targetDirectory);

                    // generate pfile here from legacy spfile
                    InsulatedAction.Run(
                        Resources.InstallActions_DatabaseOnInstalled_Collecting_DB_Config,
                        InsulatedWorkReportingOption.ShowPercentage, 
                        () =>
                            {
                                // Both calls use sysPw against the database still running from the
                                // old home, before it is disconnected in UpgradeOracle11gTo12c.
                                DatabaseUtils.GeneratePFile("WRK", targetDirectory, _dbSysUsername, sysPw);
                                DatabaseUtils.PurgeDBARecycleBin(_dbSysUsername, sysPw);
                            });
                }

                InsulatedAction.Run(
                    Resources.DatabaseInstaller_Copying_database_parameter_files,
                    InsulatedWorkReportingOption.ShowPercentage, 
                    () =>
                        {
                            // Switches the home to <base>\Oracle12c through the setter, which
                            // keeps the previous path in OriginalOracleHomeDir; every later step
                            // in this method uses the new home.
                            this.OracleHomeDir = Path.Combine(this.OracleBaseDir, "Oracle12c");
                            Logger.Debug("Copying initUNIFI.ora, tnsnames.ora and sqlnet.ora ...");
                            var oracle11gDir = Path.Combine(this.OracleBaseDir, "Oracle11g");

                            // Copy these files from the existing installation to the new oracle home
                            File.Copy(
                                Path.Combine(targetDirectory, "initUNIFI.ora"),
                                Path.Combine(this.OracleHomeDir, "database", "initUNIFI.ora"));
                            File.Copy(
                                Path.Combine(oracle11gDir, "NETWORK", "ADMIN", "tnsnames.ora"),
                                Path.Combine(this.OracleHomeDir, "NETWORK", "ADMIN", "tnsnames.ora"),
                                true);
                            File.Copy(
                                Path.Combine(oracle11gDir, "NETWORK", "ADMIN", "sqlnet.ora"),
                                Path.Combine(this.OracleHomeDir, "NETWORK", "ADMIN", "sqlnet.ora"),
                                true);
                        });
            }
            else
            {
                // clean install, we need to generate/copy a tnsnames.ora
                // wksn clone takes care of this
                // Workgroup and Clean OS Upgrade will need this from an install file
                InsulatedAction.Run(
                    Resources.InstallActions_DatabaseOnInstalled_Update_Oracle_configuration,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                        {
                            // An existing tnsnames.ora in the new home is kept; GenerateTnsNames
                            // runs only when none is there.
                            var tnsNames = Path.Combine(this.OracleHomeDir, "NETWORK", "ADMIN", "tnsnames.ora");
                            if (!File.Exists(tnsNames))
                            {
                                this.GenerateTnsNames();
                            }
                        });
            }

            // Run through the setup executable
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Configure_database_installation,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                {
                    //// cmd =  $OracleHome/clone/bin/clone.pl" "ORACLE_HOME=$OracleHome" "ORACLE_BASE=$OracleBase"  ORACLE_HOME_NAME=OraDBorclWKSN -O -nontw32FoldersActions
                    var clonePl = Path.Combine(this.OracleHomeDir, "clone", "bin", "clone.pl");

                    // The home name UNIFI12c matches the KEY_UNIFI12c registry key that later
                    // steps write ORACLE_SID into.
                    const string OracleHomeName = "UNIFI12c";
                    string tmpLogString;
                    var perlBin = Path.Combine(this.OracleHomeDir, "perl", "bin", "perl.exe");
                    var cloneCmd =
                        string.Format(
                            "{0} -noconsole ORACLE_HOME={1} ORACLE_BASE={2} ORACLE_HOME_NAME={3} -O -nontw32FoldersActions",
                            clonePl,
                            this.OracleHomeDir,
                            this.OracleBaseDir,
                            OracleHomeName);

                    // clone.pl runs with the perl bundled in the same home, so no separate perl
                    // installation is needed.
                    var rc = ProcessUtils.LaunchAppAndWait(perlBin, cloneCmd, out tmpLogString);
                    if (rc != 0)
                    {
                        throw new Exception(
                            "ERROR: Failed to configure oracle home\r\n" +
                            "LOG: " + tmpLogString);
                    }

                    // The output is also searched for the localized failure text, so a zero exit
                    // code that comes with that text still fails the step.
                    if (tmpLogString.Contains(Resources.InstallActions_DatabaseOnInstalled_Failed))
                    {
                        throw new Exception("Oracle Setup.exe failed to install the database");
                    }

                    InstallationSummaryLog.WriteLog("Oracle setup.exe run");
                });

            // Should be set to CSCRIPT for ODP/OLEDB
            SetScriptingHost();
            // SetOracleJavaRuntime changes PATH only for this process, so it affects the tools
            // started from here on, such as dbca, sqlplus and OraProvCfg.
            SetOracleJavaRuntime(this.OracleHomeDir);

            // NOTE: corporate assessment - use create instance for clean installs
            // with templates already in the destination
            if (isUpgrade)
            {
                // UPGRADE:
                // 1. Configure database instance
                // 2. Upgrade Catalog
                // 3. Create a binary parameter file, and shutdown and start
                //    the database - needed at this point by SqlPlus
                // 4. Update the Windows Netservice environment variable too
                // 5. Update listener.ora and tnsnames.ora
                UpgradeOracle11gTo12c(installType, sysPw, targetDirectory);
            }
            else
            {
                // INSTALL
                // 1. Copy the listener
                // 2. Configure Oracle and SqlNet config files
                // 3. Create instance
                // 4. Create binary param file
                // 5. Shutdown
                if (this.IsCleanOsUpgrade())
                {
                    // Add the database entry to the 12c workgroup installation
                    // since the installer only configures WRKSN
                    this.WorkgroupOracleUpgradePhase2(installType);
                }
                else
                {
                    // Just create a new database instance for a clean install
                    this.CompleteCleanOracleInstall(installType, dbName, sysPw);
                }

                // ODP.NET needs to be globally available. Note: It's installed as a native installer
                string filePath = Path.Combine(this.OracleHomeDir, "ODP.NET", "bin", "2.x", "OraProvCfg.exe");
                // Registers the ODP.NET 2.x Oracle.DataAccess.dll from the new home in the GAC
                // through OraProvCfg; this runs only on the non-upgrade branch.
                string arg = "/action:gac /providerpath:" + Path.Combine(this.OracleHomeDir, "ODP.NET", "bin", "2.x", "Oracle.DataAccess.dll");
                ProcessUtils.LaunchAppAndWait(filePath, arg);
                InstallationSummaryLog.WriteLog("Database instance created");
            }

            // Clean "WRK" installs start Oracle<SID>TNSListener here. "WRK" upgrades start the 12c
            // listener inside UpgradeOracle11gTo12c instead.
            if (installType.Equals("WRK") && !isUpgrade)
            {
                // Starting TNSListener
                InsulatedAction.Run(
                    Resources.DatabaseActions_DoInstall_Starting_Oracle_TNS_Listener,
                    InsulatedWorkReportingOption.None,
                    () => this.StartListener(string.Format("Oracle{0}TNSListener", InstallOptions.OracleSid)));
            }

            // Runs on every path with sysPw, which recreates the password file and unlocks
            // accounts before any backup or FRA work.
            InsulatedAction.Run(
                Resources.DatabaseActions_DoInstall_Configure_database,
                InsulatedWorkReportingOption.None,
                () => this.ConfigureDatabase(this.OracleHomeDir, sysPw));

            // The recovery area is skipped only for "WKG" upgrades. A "WRK" upgrade, a clean "WKG"
            // and a clean "WRK" install all run it.
            InsulatedAction.RunIf(
                !isUpgrade || !installType.Equals("WKG"),
                Resources.DatabaseActions_DoInstall_Initialize_database_backup_location,
                InsulatedWorkReportingOption.None,
                () => this.InitializeFra(this.FraLocation));
        }

        private void WorkgroupOracleUpgradePhase2(string installType)
        {
            // Target pfile inside the new home; it is built from the cached copy below, not copied
            // byte for byte.
            var pFile = Path.Combine(
                this.OracleHomeDir,
                "database",
                "initUNIFI.ora");

            InsulatedAction.Run(
                    Resources.DatabaseInstaller_Copying_database_config_files,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                    {
                        Logger.Debug(
                            "Copying {0} from {1} to {2}",
                            "initUNIFI.ora",
                            this.InstallOptions.CachedOraConfigFileLocation,
                            pFile);
                        var pfilePath = Path.Combine(
                            this.InstallOptions.CachedOraConfigFileLocation,
                            "initUNIFI.ora");

                        Logger.Debug("Update initUNIFI.ora to remove FRA and change compatibility to 12.1");

                        using (var sr = new StreamReader(pfilePath))
                        {
                            using (var sw = new StreamWriter(pFile))
                            {
                                string strLine;
                                // The file is rewritten line by line. Lines setting
                                // db_recovery_file_dest= are dropped, but
                                // db_recovery_file_dest_size= survives, because there the "=" does
                                // not follow "dest" directly.
                                while ((strLine = sr.ReadLine()) != null)
                                {
                                    if (strLine.Contains("db_recovery_file_dest="))
                                    {
                                        continue;
                                    }

                                    if (strLine.Contains(".control_files"))
                                    {
                                        // Keeps everything after the first '=', splits it on
                                        // commas and drops entries on +FRA.
                                        // *.control_files='+DATA/a.ctl','+FRA/b.ctl' becomes
                                        // *.control_files='+DATA/a.ctl'. The rewritten line always
                                        // starts with "*.".
                                        var fileList = strLine.Substring(strLine.IndexOf('=') + 1).Split(',');
                                        var cfResult = fileList.Where(controlFile => !controlFile.Contains("+FRA")).ToList();
                                        strLine = "*.control_files=" + string.Join(",", cfResult);
                                    }
                                    else
                                    {
                                        // Only an exact *.compatible='11.2.0.0.0' line is
                                        // replaced, and the whole line becomes the 12.1 value; any
                                        // other compatible setting is copied unchanged.
                                        if (strLine.Contains("*.compatible='11.2.0.0.0'"))
                                        {
                                            strLine = "*.compatible='12.1.0.0.0'";
                                        }
                                    }

                                    sw.WriteLine(strLine);
                                }
                            }
                        }
                    });

            InsulatedAction.Run(
                Resources.DatabaseInstaller_Connecting_database_to_data_storage,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        // Attaches the SID to the new home with start mode "auto" using the edited
                        // pfile; the in-place upgrade path uses "manual" instead.
                        DatabaseUtils.Connect12c(
                            this.InstallOptions.OracleHomePath,
                            this.InstallOptions.OracleSid,
                            "auto", 
                            pFile);

                        // Stores the SID under the KEY_UNIFI12c key that matches the home name
                        // given to clone.pl.
                        RegistryUtil.WriteValue(
                            RegistryHive.LocalMachine,
                            @"SOFTWARE\ORACLE\KEY_UNIFI12c",
                            "ORACLE_SID",
                            this.InstallOptions.OracleSid);
                    });

            InsulatedAction.Run(
                Resources.DatabaseInstaller_Connecting_to_new_database,
                InsulatedWorkReportingOption.ShowPercentage, 
                () => DatabaseUtils.AddDatabase(
                        this.InstallOptions.OracleHomePath,
                        this.InstallOptions.OracleSid));

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Starting_DB,
                InsulatedWorkReportingOption.ShowPercentage, 
                () => DatabaseUtils.StartDatabase(
                        installType, 
                        this.OracleHomeDir, 
                        this.InstallOptions.OracleSid, 
                        _dbSysUsername, 
                        _dbDefaultSysPwd));

            // Builds the spfile from the edited pfile, then shuts down and starts again so the
            // instance runs from the binary parameter file.
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Creating_Binary_File,
                InsulatedWorkReportingOption.ShowPercentage, 
                () =>
                    {
                        DatabaseUtils.CreateSPFileFromPFile(
                            this.InstallOptions.OracleHomePath, 
                            pFile, 
                            _dbSysUsername, 
                            _dbDefaultSysPwd);
                        DatabaseUtils.ShutdownDatabase(installType, _dbSysUsername, _dbDefaultSysPwd);
                        DatabaseUtils.StartDatabase(
                            installType, 
                            this.InstallOptions.OracleHomePath, 
                            this.InstallOptions.OracleSid, 
                            _dbSysUsername, 
                            _dbDefaultSysPwd);
                    });

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Update_Oracle_configuration,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        this.UpdateSqlNet(this.OracleHomeDir, installType);
                        InstallationSummaryLog.WriteLog("ORA files and Config updated");
                    });

            InsulatedAction.Run(
                Resources.DatabaseInstaller_OracleUpgrade_Configuring_Database_Compatibility,
                InsulatedWorkReportingOption.ShowPercentage, 
                () =>
                {
                    // The database compatible value is raised first. ASM compatibility is then
                    // raised while the database is shut down, and the database is started again
                    // afterwards.
                    DatabaseUtils.SetDatabaseCompatibility("12.1.0.0.0", _dbSysUsername, _dbDefaultSysPwd);

                    // ReSharper disable StringLiteralTypo
                    DatabaseUtils.ShutdownDatabase(installType, _dbSysUsername, _dbDefaultSysPwd);
                    DatabaseUtils.SetAsmCompatibility("12.1.0.0.0");
                    DatabaseUtils.StartDatabase(
                            installType,
                            this.InstallOptions.OracleHomePath, 
                            this.InstallOptions.OracleSid, 
                            _dbSysUsername, 
                            _dbDefaultSysPwd);

                    // ReSharper restore StringLiteralTypo
                });
        }

        private void CompleteCleanOracleInstall(string installType, string dbName, string sysPw)
        {
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Update_Oracle_configuration,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        // The listener template is written before sqlnet.ora, and both are in
                        // place before dbca starts the new instance.
                        this.UpdateListener();
                        this.UpdateSqlNet(this.OracleHomeDir, installType);
                        InstallationSummaryLog.WriteLog("ORA files and Config Listener Service updated");
                    });

            // Prep Oracle clone template for import
            var templateTgtDir = Path.Combine(this.InstallOptions.OracleHomePath, "Assistants", "DBCA", "Templates");

            // Copy and modify tasdbc files
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Prep_Oracle_clone_template_for_import,
                InsulatedWorkReportingOption.ShowPercentage,
                () => this.PrepareOracleTemplate(installType, templateTgtDir));

            InsulatedAction.Run(
                Resources.DatabaseActions_DoInstall_Create_database_instance,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        // Create database instance
                        ServiceUtil.StopServiceNoLog(
                            "OracleRemExecService",
                            TimeSpan.FromSeconds(60));

                        // UNIFICLONE12C.dbc is the edited copy that PrepareOracleTemplate wrote,
                        // not the source template in InstallSupportDir.
                        var dbTemplate = Path.Combine(templateTgtDir, "UNIFICLONE12C.dbc");
                        // "WKG" places the data files in the ASM disk group; any other type uses
                        // DBCA's file-based clone.
                        if (installType.Equals("WKG"))
                        {
                            this.CreateInstanceASM(this.OracleHomeDir, dbName, sysPw, this.InstallOptions.OracleSid, dbTemplate, this.diskgroupName);
                        }
                        else
                        {
                            this.CreateInstance(this.OracleHomeDir, dbName, sysPw, this.InstallOptions.OracleSid, dbTemplate);
                        }

                        // clean up the template files from the tmp and destination locations
                        try
                        {
                            File.Delete(Path.Combine(templateTgtDir, "UNIFICLONE12C.dbc"));
                            File.Delete(Path.Combine(templateTgtDir, "UNIFICLONE12C.CTL"));
                            File.Delete(Path.Combine(templateTgtDir, "UNIFICLONE12C.dfb"));
                            File.Delete(Path.Combine(this.InstallSupportDir, "UNIFICLONE12C.CTL"));
                            File.Delete(Path.Combine(this.InstallSupportDir, "UNIFICLONE12C.dfb"));
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("Unable to delete database templates from {0} : {1}", templateTgtDir, ex);
                        }
                    });
        }

        private void UpgradeOracle11gTo12c(string installType, string sysPw, string targetDirectory)
        {
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Disconnecting_From_DB,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                {
                                var oracle11gHome = Path.Combine(this.OracleBaseDir, "Oracle11g");
                                // Detaches the SID from the old Oracle11g home before it is
                                // attached to the 12c home in the next step.
                                DatabaseUtils.Disconnect11g(oracle11gHome, this.InstallOptions.OracleSid);
                });

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Connecting_To_New_DB,
                InsulatedWorkReportingOption.ShowPercentage,
                      () =>
                      {
                                    var pfilePath = Path.Combine(
                                        this.OracleHomeDir,
                                        "database",
                                        "initUNIFI.ora");

                                    var installRegistrar = new InstallationRegistrar();
                                    // Attaches with start mode "manual" using the pfile copied
                                    // into the new home, so the instance is started explicitly by
                                    // the steps below.
                                    DatabaseUtils.Connect12c(this.OracleHomeDir, this.InstallOptions.OracleSid, "manual", pfilePath);
                                    // Records the new home path through the registrar once the SID
                                    // is attached.
                                    installRegistrar.DbHomePath = this.OracleHomeDir;

                                    RegistryUtil.WriteValue(
                                        RegistryHive.LocalMachine,
                                        @"SOFTWARE\ORACLE\KEY_UNIFI12c",
                                        "ORACLE_SID",
                                        this.InstallOptions.OracleSid);
                      });

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Upgrading_DB_Catlog,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                {
                    // The database must open in upgrade mode before the catalog upgrade scripts
                    // can run; the normal start follows only afterwards.
                    DatabaseUtils.StartDatabaseInUpgradeMode(this.OracleHomeDir, this.InstallOptions.OracleSid, _dbSysUsername, sysPw);
                    DatabaseUtils.UpgradeDbCatalog(this.OracleHomeDir, this.InstallOptions.OracleSid, this.OracleBaseDir);
                });

            // Only "WKG" registers the database again here, with the same call used on the clean
            // OS upgrade path.
            InsulatedAction.RunIf(
                installType == "WKG",
                Resources.DatabaseInstaller_Connecting_to_new_database,
                InsulatedWorkReportingOption.ShowPercentage, 
                () => DatabaseUtils.AddDatabase(
                        this.InstallOptions.OracleHomePath,
                        this.InstallOptions.OracleSid));

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Starting_DB,
                InsulatedWorkReportingOption.ShowPercentage, 
                () => DatabaseUtils.StartDatabase(
                        installType, 
                        this.OracleHomeDir, 
                        this.InstallOptions.OracleSid, 
                        _dbSysUsername, 
                        _dbDefaultSysPwd));

            InsulatedAction.RunIf(
                installType == "WRK",
                Resources.InstallActions_DatabaseOnInstalled_Removing_Old_Listener,
                InsulatedWorkReportingOption.ShowPercentage, 
                () =>
                    {
                        // Cleanup old 11g listener
                        var oldListenerService = string.Format("Oracle{0}TNSListener", this.InstallOptions.OracleSid);
                        ServiceUtil.StopService(oldListenerService, TimeSpan.FromSeconds(120), ServiceUtil.TerminationOptions.Normal, true);
                        ServiceUtil.DeleteService(oldListenerService);
                    });
            
            InsulatedAction.RunIf(
                installType == "WRK",
                Resources.InstallActions_DatabaseOnInstalled_Starting_Listener,
                InsulatedWorkReportingOption.ShowPercentage, 
                () =>
                    {
                        // For SID UNIFI this gives service OracleUNIFI12cTNSListener, which
                        // StartListener sets to Automatic.
                        var listenerSid = string.Format("{0}12c", this.InstallOptions.OracleSid);
                        var listenerService = string.Format("Oracle{0}TNSListener", listenerSid);
                        this.StartListener(listenerService);
                    });

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Creating_Binary_File,
                InsulatedWorkReportingOption.ShowPercentage, 
                () =>
                    {
                        // The spfile comes from the pfile collected in targetDirectory before the
                        // upgrade, not from the copy in the new home.
                        var pfilePath = Path.Combine(
                            targetDirectory,
                            "initUNIFI.ora");
                        DatabaseUtils.CreateSPFileFromPFile(
                            this.OracleHomeDir, 
                            pfilePath, 
                            _dbSysUsername, 
                            _dbDefaultSysPwd);
                        DatabaseUtils.ShutdownDatabase(installType, _dbSysUsername, _dbDefaultSysPwd);
                        DatabaseUtils.StartDatabase(
                            installType, 
                            this.InstallOptions.OracleHomePath, 
                            this.InstallOptions.OracleSid, 
                            _dbSysUsername, 
                            _dbDefaultSysPwd);
                    });

            InsulatedAction.Run(
                Resources.DatabaseInstaller_OracleUpgrade_Configuring_Database_Compatibility,
                InsulatedWorkReportingOption.ShowPercentage, 
                () =>
                    {
                        // Compatibility is raised only after the catalog upgrade and the restart
                        // on the spfile; the restart applies the new value.
                        DatabaseUtils.SetDatabaseCompatibility("12.1.0.0.0", _dbSysUsername, _dbDefaultSysPwd);
                        DatabaseUtils.ShutdownDatabase(installType, _dbSysUsername, _dbDefaultSysPwd);
                        DatabaseUtils.StartDatabase(
                            installType, 
                            this.InstallOptions.OracleHomePath, 
                            this.InstallOptions.OracleSid, 
                            _dbSysUsername, 
                            _dbDefaultSysPwd);
                    });

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Setting_DB_Autostart_Mode,
                InsulatedWorkReportingOption.ShowPercentage, 
                () => DatabaseUtils.SetDatabaseAutoStartMode(this.OracleHomeDir, this.InstallOptions.OracleSid, _dbDefaultSysPwd));

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Purging_Statistics,
                InsulatedWorkReportingOption.ShowPercentage, 
                () => DatabaseUtils.PurgeDatabaseStatistics(_dbSysUsername, _dbDefaultSysPwd));

            // Recompiles invalid objects after compatibility and statistics work, so the object
            // list that gets logged reflects the upgraded catalog.
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Rebuilding_Schema_Objects,
                InsulatedWorkReportingOption.ShowPercentage, 
                () => this.RecompileInvalidSchemaObjects(this.OracleHomeDir, this.InstallOptions.OracleSid));

            // The time zone update receives the kit folder and sysPw, not the default password.
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Updating_Timezone_Data,
                InsulatedWorkReportingOption.ShowPercentage,
                () => DatabaseUtils.UpdateOracleTimezoneData(this.InstallOptions.KitDir, this.OracleHomeDir, _dbSysUsername, sysPw));

            // sqlnet.ora is rewritten last, after the copy from the 11g home, so the settings from
            // UpdateSqlNet replace the copied values.
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Updating_DB_Config,
                InsulatedWorkReportingOption.None,
                () => this.UpdateSqlNet(this.OracleHomeDir, installType));
        }

        private void StartListener(string listenerServiceName)
        {
            // lsnrctl START runs from the current OracleHomeDir, so the home must be switched
            // before this is called on upgrade paths.
            ProcessUtils.LaunchAppAndWait(
                Path.Combine(this.OracleHomeDir, "bin", "lsnrctl.exe"),
                "START");

            ServiceUtil.SetStartMode(listenerServiceName, "Automatic");
            // After the service is set to Automatic, the method pauses a fixed 5 seconds before
            // logging that the listener started.
            Thread.Sleep(5 * 1000);
            InstallationSummaryLog.WriteLog("Oracle TNS Listener started");
        }

        /// <summary>
        /// The install and configure oracle asm.
        /// </summary>
        /// <param name="installType">
        /// The install type.
        /// </param>
        /// <param name="sysPw">
        /// The sys pw.
        /// </param>
        /// <param name="isUpgrade">
        /// The is upgrade.
        /// </param>
        private void InstallAndConfigureOracleAsm(string installType, string sysPw, bool isUpgrade)
        {
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Configure_ASM_installation,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        // Setting the installation directory
                        var oracleBaseDir = this.InstallOptions.OracleBaseDir;
                        // Stored back into the options because later steps and callers read
                        // AsmHomeDir, including RunDbMonitor as the existing note says.
                        var asmHomeDir = Path.Combine(oracleBaseDir, "asm12c");

                        //// NOTE have to set this here to support RunDbMonitor
                        this.InstallOptions.AsmHomeDir = asmHomeDir;

                        var asmClonePath = Path.Combine(asmHomeDir, "clone", "bin");
                        var clonePl = Path.Combine(asmClonePath, "clone.pl");
                        var perlBin = Path.Combine(asmHomeDir, "perl", "bin", "perl.exe");
                        var cloneCmd =
                            string.Format(
                                "{0} -noconsole ORACLE_HOME={1} ORACLE_BASE={2} ORACLE_HOME_NAME={3} -O -nontw32FoldersActions",
                                clonePl,
                                asmHomeDir,
                                oracleBaseDir,
                                "ASM12c"); 
                        string tmpLogString;
                        // This overload also passes asmClonePath as the working directory, so
                        // clone.pl runs from its own bin folder.
                        var rc = ProcessUtils.LaunchAppAndWait(perlBin, asmClonePath, cloneCmd, out tmpLogString);
                        if (rc != 0)
                        {
                            throw new Exception(
                                "ERROR: Failed to configure ASM Setup\r\n" +
                                "LOG: " + tmpLogString);
                        }
                    });

            InsulatedAction.RunIf(
                isUpgrade,
                Resources.InstallActions_DatabaseOnInstalled_Config_ASM_Grid,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        this.InstallAsmClusterware(false);

                        // after the install we need to wait for a couple of minutes for the local ASM instance started by the
                        // ora.asm resource to make sure that it has come up
                        System.Threading.Thread.Sleep(TimeSpan.FromMinutes(2));

                        // Puts the ASM bin folder first on this process's PATH, so later child
                        // processes find the ASM tools before any others.
                        var currPath = Environment.GetEnvironmentVariable("PATH");
                        currPath = Path.Combine(this.AsmHomeDir, "bin") + ";" + currPath;
                        Logger.Debug("Setting system path to {0}", currPath);
                        Environment.SetEnvironmentVariable("PATH", currPath);

                        InstallationSummaryLog.WriteLog("ASM grid infrastructure configured");
                    });

            InsulatedAction.RunIf(
                isUpgrade,
                Resources.DatabaseInstaller_Configuring_cluster_syncronization_service,
                InsulatedWorkReportingOption.ShowPercentage,
                () => this.ConfigureClusterware());

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Update_ASM_Listener,
                InsulatedWorkReportingOption.None,
                () => this.UpdateAsmListener(isUpgrade, Path.Combine(this.InstallOptions.OracleBaseDir, "Oracle11g")));

            InsulatedAction.Run(
                Resources.DatabaseActions_DoInstall_UpdateOraFiles,
                InsulatedWorkReportingOption.None,
                () =>
                    {
                        var naSourcePath = Path.Combine(AsmHomeDir, "NETWORK\\ADMIN\\listener.ora");
                        // The inbound timeout is appended only on fresh installs; WriteToFile does
                        // nothing when listener.ora does not exist.
                        if (!isUpgrade)
                        {
                            WriteToFile(naSourcePath, "INBOUND_CONNECT_TIMEOUT_LISTENER=120", true);
                        }

                        this.UpdateSqlNet(AsmHomeDir, installType);
                    });

            // Disks are cleaned and stamped only for a fresh install without a clean OS upgrade;
            // in the other cases the existing ASM disks keep their data.
            if (!isUpgrade && !IsCleanOsUpgrade())
            {
                InsulatedAction.Run(
                    Resources.InstallActions_DatabaseOnInstalled_ASM_partition_selected_disks,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                        {
                            this.PrepareSelectedDisks();
                            InstallationSummaryLog.WriteLog("Partitioned ASM disks");
                        });

                InsulatedAction.Run(
                    Resources.InstallActions_DatabaseOnInstalled_ASM_stamp_selected_disks,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                        {
                            this.StampSelectedAsmDisks();
                            InstallationSummaryLog.WriteLog("ASM disks stamped");
                        });
            }

            InsulatedAction.RunIf(
                !isUpgrade,
                Resources.InstallActions_DatabaseOnInstalled_Config_ASM_Grid,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        // Passing true also runs setup.exe -updateNodeList after roothas.pl.
                        this.InstallAsmClusterware(true);
                        InstallationSummaryLog.WriteLog("ASM grid infrastructure configured");
                    });

            InsulatedAction.RunIf(
                !isUpgrade,
                Resources.InstallActions_DatabaseOnInstalled_Create_ASM_Instance,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                {
                    this.CreateASMInstance();
                    InstallationSummaryLog.WriteLog("ASM instance created");
                });

            InsulatedAction.RunIf(
                !isUpgrade,
                Resources.InstallActions_DatabaseOnInstalled_Set_ASM_Attributes,
                InsulatedWorkReportingOption.None,
                () =>
                    {
                        var asmSetup = Path.Combine(
                            this.InstallSupportDir,
                            "mount_state.bat");

                        // replace TOKENS with our out tool paths
                        CustomActionUtils.ReplaceStringInFile(asmSetup, "%ORACLE_HOME%", this.AsmHomeDir);

                        // we need to ensure that we have the right instance running, so we retry
                        const int numRetry = 10;
                        var success = false;
                        // Polls up to 10 times with a 12 second pause after each miss, about two
                        // minutes of waiting plus the batch run time, before failing with an
                        // exception.
                        for (var i = 0; i < numRetry; i++)
                        {
                            var res = this.CheckASMInstance();
                            if (res)
                            {
                                success = true;
                                break;
                            }

                            Thread.Sleep(12 * 1000);
                        }
                        
                        if (!success)
                        {
                            throw new Exception("ASM is not available - see log for details");
                        }
                        
                        if (this.IsCleanOsUpgrade())
                        {
                            SqlPlusUtils.LaunchSqlScript(
                                "alter diskgroup data mount force",
                                _dbSysUsername, 
                                _dbDefaultSysPwd, 
                                true, 
                                runAsUser: "sysasm");
                        }

                        // RunASMAttr.bat gets the ASM home token and receives sysPw as its
                        // argument; SetASMAttr.sql gets the disk group name first, so it must keep
                        // its DATAGROUPNAME token until this point.
                        var batch = Path.Combine(this.InstallSupportDir, "RunASMAttr.bat");

                        // replace TOKENS with our out tool paths
                        CustomActionUtils.ReplaceStringInFile(batch, "%ORACLE_HOME%", this.AsmHomeDir);

                        var sqlScript = Path.Combine(this.InstallSupportDir, "SetASMAttr.sql");

                        // replace the diskgroup name
                        CustomActionUtils.ReplaceStringInFile(sqlScript, "DATAGROUPNAME", this.diskgroupName);
                        ProcessUtils.LaunchAppAndWait(batch, sysPw);
                    });

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Start_ASM_Listener,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        this.StartASMListener();
                        InstallationSummaryLog.WriteLog("ASM listener started");
                    });

            InsulatedAction.RunIf(
                isUpgrade,
                Resources.DatabaseInstaller_Register_ASM_listener_with_clusterware,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        // Registers the ASM instance with clusterware against the listener named
                        // LISTENER; a non-zero exit code stops the install.
                        var srvctl = Path.Combine(InstallOptions.AsmHomeDir, "BIN", "srvctl.bat");
                        var rc = ProcessUtils.LaunchAppAndWait(srvctl, "add asm -l LISTENER");
                        if (rc != 0)
                        {
                            throw new Exception("Error registering ASM listener with clusterware: " + rc);
                        }
                    });

            InsulatedAction.RunIf(
                isUpgrade,
                Resources.DatabaseInstaller_Updating_ASM_image_path,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        // With an ASM home of D:\Oracle\asm12c, the service is given binpath=
                        // "D:\Oracle\asm12c\bin\oracle.exe +ASM". sc.exe requires the space after
                        // "binpath=".
                        var binPath = Path.Combine(InstallOptions.AsmHomeDir, "bin", "oracle.exe") + " +ASM";
                        var args = "config {0} binpath= \"{1}\"";
                        args = string.Format(args, "OracleASMService+ASM", binPath);
                        Logger.Debug("Setting ASM image path to {0}", binPath);
                        var rc = ProcessUtils.LaunchAppAndWait("sc.exe", args);
                        if (rc != 0)
                        {
                            throw new Exception("Error updating image path: " + rc);
                        }
                    });

            InsulatedAction.RunIf(
                isUpgrade,
                Resources.DatabaseInstaller_Copying_ASM_config_files,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        var asmPfile = Path.Combine(
                            InstallOptions.AsmHomeDir,
                            "database",
                            "init+ASM.ora");
                        Logger.Debug(
                            "Copying {0} from {1} to {2}",
                            "init+ASM.ora",
                            InstallOptions.CachedOraConfigFileLocation,
                            asmPfile);
                        // Overwrites the new home's init+ASM.ora with the cached copy from the old
                        // installation.
                        File.Copy(
                            Path.Combine(
                                InstallOptions.CachedOraConfigFileLocation,
                                "init+ASM.ora"), 
                            asmPfile, 
                            true);
                    });

            InsulatedAction.RunIf(
                isUpgrade,
                Resources.DatabaseInstaller_Validating_ASM_upgrade,
                InsulatedWorkReportingOption.ShowPercentage,
                () =>
                    {
                        // ORACLE_SID=+ASM is set only in the environment of the asmca child
                        // process; this process's own environment is not changed.
                        var envVars = new Dictionary<string, string> { { "ORACLE_SID", "+ASM" } };
                        var asmca = Path.Combine(this.AsmHomeDir, "bin", "asmca.bat");
                        const string Arg = "-silent -sysAsmPassword {0} -upgradeASM -asmsnmpPassword {0}";
                        var args = string.Format(Arg, _dbDefaultSysPwd);
                        string output;
                        var rc = ProcessUtils.LaunchApp(asmca, Path.Combine(this.AsmHomeDir, "bin"), args, envVars, ProcessUtils.WaitType.ForTimeout, 0, out output);

                        // asmca's exit code is only logged; the checks that decide success are the
                        // crsctl queries below.
                        if (rc != 0)
                        {
                            Logger.Debug("asmca returned code {0}", rc);
                        }

                        // Need to start asm and never worry
                        DatabaseUtils.StartAsm(this.AsmHomeDir, _dbSysUsername, _dbDefaultSysPwd);
                        asmca = Path.Combine(this.AsmHomeDir, "bin", "crsctl.exe");
                        // The variable named asmca now holds crsctl.exe. The resource status query
                        // must exit with 0 before the version checks run.
                        rc = ProcessUtils.LaunchAppAndWait(asmca, "stat res -t", out output);
                        if (rc != 0)
                        {
                            throw new Exception("Error checking asm stats: " + rc);
                        }

                        rc = ProcessUtils.LaunchAppAndWait(asmca, "query has releaseversion", out output);
                        if (rc != 0)
                        {
                            throw new Exception("Unable to determine current ASM release version: " + rc);
                        }

                        // ReSharper disable StringLiteralTypo
                        if (!output.Contains("[12.1"))
                        {
                            throw new Exception("Cannot verify asm release version");
                        }

                        rc = ProcessUtils.LaunchAppAndWait(asmca, "query has softwareversion", out output);
                        if (rc != 0)
                        {
                            throw new Exception("Unable to determine current ASM software version: " + rc);
                        }

                        // The software version gets the same "[12.1" test as the release version;
                        // both must pass.
                        if (!output.Contains("[12.1"))
                        {
                            // ReSharper restore StringLiteralTypo
                            throw new Exception("Cannot verify asm software version");
                        }
                    });
        }

        /// <summary>
        /// Configures the ASM instance or local ASM and the clusterware to mount the 11G advertised
        /// disk groups after a 11G -> 12C upgrade.
        /// </summary>
        /// <param name="isUpgrade">
        /// The is upgrade.
        /// </param>
        /// <param name="oracleHome">
        /// The oracle home.
        /// </param>
        private void UpdateAsmListener(bool isUpgrade, string oracleHome)
        {
            // An upgrade copies the old home's listener.ora; otherwise the LISTENERASM.ora
            // template from InstallSupportDir is copied. The destination is overwritten in both
            // cases.
            var sourcePath = isUpgrade
                                 ? Path.Combine(oracleHome, "NETWORK", "admin", "listener.ora")
                                 : Path.Combine(this.InstallSupportDir, "LISTENERASM.ora");

            var destinationPath = Path.Combine(this.InstallOptions.AsmHomeDir, "NETWORK", "admin", "listener.ora");
            Logger.Debug("Copying {0} to {1}", sourcePath, destinationPath);
            File.Copy(sourcePath, destinationPath, true);
            InstallationSummaryLog.WriteLog("Updated ASM listener");
        }

        private void ConfigureClusterware(bool startNow = true)
        {
            var crsutilPath = Path.Combine(this.InstallOptions.AsmHomeDir, "bin", "crsctl.exe");
            string tempLogString;
            // ora.cssd is set to start automatically with the -init resource set; a failure throws
            // with the crsctl output.
            var rc = ProcessUtils.LaunchAppAndWait(crsutilPath, "modify resource \"ora.cssd\" -init -attr \"AUTO_START=always\"", out tempLogString);
            if (rc != 0)
            {
                // ReSharper restore LocalizableElement
                throw new Exception(
                    "ERROR: Failed to configure resource ora.cssd to autostart\r\n" +

                    // ReSharper restore LocalizableElement
                    "LOG: " + tempLogString);
            }

            // Restarts Oracle High Availability Services so the new AUTO_START setting applies;
            // the exit codes of stop and start are not checked.
            if (startNow)
            {
                // Start the grid infrastructure with cssd daemon set to autostart
                ProcessUtils.LaunchAppAndWait(crsutilPath, "stop has", out tempLogString);
                ProcessUtils.LaunchAppAndWait(crsutilPath, "start has", out tempLogString);
            }
        }

        /// <summary>
        /// The install asm clusterware.
        /// </summary>
        /// <param name="updateNodeList">
        /// The update Node List.
        /// </param>
        private void InstallAsmClusterware(bool updateNodeList)
        {
            var asmHomeDir = this.InstallOptions.AsmHomeDir;

            // install clusterware
            var perlPath = Path.Combine(asmHomeDir, "perl", "bin", "perl");

            // roothas.pl runs with perl's own lib folder and crs\install on the include path. For
            // a home of D:\Oracle\asm12c this gives -ID:\Oracle\asm12c\perl\lib
            // -ID:\Oracle\asm12c\crs\install D:\Oracle\asm12c\crs\install\roothas.pl.
            var args = string.Format(
                    "-I{0} -I{1} {2}",
                    Path.Combine(asmHomeDir, "perl", "lib"),
                    Path.Combine(asmHomeDir, "crs", "install"),
                    Path.Combine(asmHomeDir, "crs", "install", "roothas.pl"));
            string tmpLogString;
            var rc = ProcessUtils.LaunchAppAndWait(perlPath, args, out tmpLogString);
            if (rc != 0)
            {
                // ReSharper restore LocalizableElement
                throw new Exception(
                    "ERROR: Failed to configure Oracle ASM GRID\r\n" +

                    // ReSharper restore LocalizableElement
                    "LOG: " + tmpLogString);
            }

            if (updateNodeList)
            {
                // setup nodelist /remote cluster
                const string AsmCmd = "setup.exe";
                // The variable perlPath now points to oui\bin\setup.exe, which updates the node
                // list with an empty CLUSTER_NODES and CRS=TRUE.
                perlPath = Path.Combine(asmHomeDir, "oui", "bin", AsmCmd);

                // ReSharper restore StringLiteralTypo
                args = " -noconsole -updateNodeList ORACLE_HOME=" + asmHomeDir + " CLUSTER_NODES= CRS=TRUE";
                rc = ProcessUtils.LaunchAppAndWait(perlPath, args, out tmpLogString);
                if (rc != 0)
                {
                    // ReSharper restore LocalizableElement
                    throw new Exception(
                        "ERROR: Failed to configure Oracle ASM GRID\r\n" +

                        // ReSharper restore LocalizableElement
                        "LOG: " + tmpLogString);
                }
            }
        }

        /// <summary>
        /// Queries the listener for its status.
        /// </summary>
        /// <returns>True if it responds successfully or False if the attempt to contact the listener fails for any reason.</returns>
        private bool IsListenerReady()
        {
            var sqlContent = string.Empty;
            try
            {
                // flatOutput makes the call return the SqlPlus output, which is checked for the
                // prompted word.
                sqlContent = SqlPlusUtils.LaunchSqlScript(
                    "prompt SUCCESS;",
                    _dbSysUsername,
                    _dbDefaultSysPwd,
                    true,
                    flatOutput: true,
                    runAsUser: "sysdba");
            }
            catch (Exception e)
            {
                // Any failure, whether in the connection or in the launch, is logged and leaves
                // sqlContent empty, so the method returns false instead of throwing.
                Logger.Debug("Failure checking listener status: {0}", e);
            }
            
            return sqlContent.Contains("SUCCESS");
        }

        /// <summary>
        /// The is clean os upgrade.
        /// </summary>
        /// <returns>is upgrade set from unifi installer</returns>
        private bool IsCleanOsUpgrade()
        {
            var result = false;
            // Without import enabled, this is false without reading any file; otherwise the export
            // file is loaded again on every call.
            if (this.IsDatabaseImportEnabled())
            {
                var exportInfo = DatabaseExportInfoModel.Load(this.InstallOptions.DatabaseImportFile);
                result = exportInfo.ExportType == DatabaseExportInfoModel.UpgradeType.InPlaceWithOSUpgrade;
            }
            
            return result;
        }

        /// <summary>
        /// The prepare oracle template.
        /// </summary>
        /// <param name="installType">
        /// The install type.
        /// </param>
        /// <param name="templateTgtDir">
        /// The template tgt dir.
        /// </param>
        private void PrepareOracleTemplate(string installType, string templateTgtDir)
        {
            // Update with correct drive
            var dbTemplate = Path.Combine(
                InstallSupportDir,
                "DB_Everest",
                installType.Equals("WKG") ? "UNIFI_WRKGRP_1210.dbc" : "UNIFI_WKSTN_1210.dbc");
            // Path.GetPathRoot of E:\Oracle\Oracle12c gives E:\, which replaces every C:\ and c:\
            // in the template so its paths point at the install drive.
            var driverLetter = Path.GetPathRoot(OracleHomeDir);

            CustomActionUtils.ReplaceStringInFile(dbTemplate, @"C:\", driverLetter);
            CustomActionUtils.ReplaceStringInFile(dbTemplate, @"c:\", driverLetter);

            var dbBackupPath = this.InstallOptions.DatabaseBackupType;
            // For "WKG", archive log mode stays on only with backup type "2"; the source template
            // in InstallSupportDir is edited in place.
            if (installType.Equals("WKG") && dbBackupPath != "2")
            {
                CustomActionUtils.ReplaceStringInFile(dbTemplate, "<archiveLogMode>TRUE</archiveLogMode>", "<archiveLogMode>FALSE</archiveLogMode>");
            }

            // All three template files are copied with overwrite, and CompleteCleanOracleInstall
            // deletes them after dbca.
            File.Copy(dbTemplate, Path.Combine(templateTgtDir, "UNIFICLONE12C.dbc"), true);
            File.Copy(Path.Combine(InstallSupportDir, "UNIFICLONE12C.CTL"), Path.Combine(templateTgtDir, "UNIFICLONE12C.CTL"), true);
            File.Copy(Path.Combine(InstallSupportDir, "UNIFICLONE12C.dfb"), Path.Combine(templateTgtDir, "UNIFICLONE12C.dfb"), true);
            
            InstallationSummaryLog.WriteLog("Oracle clone template prepped");
        }

        /// <summary>
        /// Formats the selected Asm disks.
        /// </summary>
        private void PrepareSelectedDisks()
        {
            // create the asm partition
            var installationDrives = this.InstallOptions.AsmDiskList;
            // The disk numbers go to diskpart unchanged; their order also decides the ORCLDISKDATA
            // index that each disk is stamped with later.
            this.CreateDiskPartitions(installationDrives);
        }

        /// <summary>
        /// Upgrade the database to the newest schema.
        /// </summary>
        /// <param name="oracleHome">
        /// The oracle home.
        /// </param>
        /// <param name="oracleSid">
        /// The oracle sid.
        /// </param>
        private void RecompileInvalidSchemaObjects(string oracleHome, string oracleSid)
        {
            using (new LogFun(oracleHome))
            {
                // utlrp.sql recompiles invalid objects; a non-zero exit code is logged and
                // ignored, so the upgrade continues.
                var utlrpPath = Path.Combine(oracleHome, @"rdbms\admin\utlrp.sql");
                var rc = SqlPlusUtils.LaunchSqlFile(_dbSysUsername, _dbDefaultSysPwd, true, utlrpPath, string.Empty);
                if (rc != 0)
                {
                    Logger.Debug("utlrp returned a non-zero error code {0}. Ignoring.", rc);
                }
                
                // add list of invalid objects
                var setEnv = new Dictionary<string, string> { { "ORACLE_SID", oracleSid } };
                // Lists registry components and objects not VALID; the output is not inspected
                // here, it only lands in the SqlPlus log.
                const string Script = @"
select substr(comp_id,1,15) comp_id,substr(comp_name,1,30) comp_name,substr(version,1,10) version,status from dba_registry order by modified;                
select substr(owner,1,12) owner,substr(object_name,1,30) object,substr(object_type,1,30) type, status from dba_objects where status <> 'VALID'order by owner, type;
";
                // ORACLE_SID is supplied through the process environment so SqlPlus connects to
                // this instance.
                SqlPlusUtils.LaunchSqlScript(Script, _dbSysUsername, _dbDefaultSysPwd, true, runAsUser: "sysdba", envVariables: setEnv);
            }
        }

        /// <summary>
        /// The restart asm listener.
        /// </summary>
        private void RestartASMListener()
        {
            var startTime = DateTime.Now;

            // Starts as a success; the catch clears Success and records the message, and the
            // finally block always reports the metric.
            var metric = new Metric
                {
                    Success = true,
                    LogArea = Constants.LogArea,
                    SubArea = "CustomAction-OnMoving",
                    Name = "RestartASMListener",
                    Comment = string.Empty
                };
            var restarts = 0;
            var pings = 0;
            bool success;
            bool listenerReady;
            try
            {
                var path = this.InstallOptions.AsmHomeDir;

                // make sure the listener restarts
                do
                {
                    restarts++;
                    Logger.Debug("Restarting ASM listener.  (attempt {0} of {1})", restarts, 10);
                    DatabaseUtils.StopAsmListener(path);
                    var srvctlCmd = Path.Combine(path, @"BIN\srvctl.bat");
                    var rc = ProcessUtils.LaunchAppAndWait(srvctlCmd, " start listener");
                    success = rc == 0;
                    if (!success)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(10));
                    }

                    if (restarts > 10)
                    {
                        throw new Exception("Failed to restart the ASM listener");
                    }
                }
                while (!success);

                // Poll until we see and definitely have a good listener
                do
                {
                    pings++;
                    Logger.Debug("Waiting for listener.  (attempt {0} of {1})", pings, 60);
                    listenerReady = this.IsListenerReady();
                    if (!listenerReady)
                    {
                        Thread.Sleep(5 * 1000);
                    }

                    if (pings > 60)
                    {
                        throw new Exception("Timeout waiting for the listener");
                    }
                } 
                while (!listenerReady);
            }
            catch (Exception ex)
            {
                metric.Success = false;
                metric.Comment = ex.Message;
                // throw without an argument keeps the original stack trace, while the finally
                // block still records timing and collects logs.
                throw;
            }
            finally
            {
                // ElapsedTime is stored in ticks of 100 nanoseconds; Value records both counters,
                // for example retries=1, pings=4.
                metric.ElapsedTime = (DateTime.Now - startTime).Ticks;
                metric.Value = string.Format("retries={0}, pings={1}", restarts, pings);

                string tempLogPath = null;
                if (!metric.Success)
                {
                    // Collect diagnostics for later redisplay (where we can delete tempLogPath)
                    tempLogPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                    Directory.CreateDirectory(tempLogPath);
                    // Only the listener path has a {0}, which takes the machine name, so LAB01
                    // gives diag\tnslsnr\LAB01\listener\trace\listener.log. string.Format leaves
                    // the other two paths unchanged.
                    var logFiles = new[]
                        {
                            @"diag\rdbms\unifi\unifi\trace\alert_unifi.log",
                            @"diag\tnslsnr\{0}\listener\trace\listener.log",
                            @"diag\asm\+asm\+asm\trace\alert_+asm.log"
                        };
                    foreach (var logFile in logFiles)
                    {
                        var fileName = string.Format(logFile, System.Environment.MachineName);
                        var logFileFullName = Path.Combine(OracleBaseDir, fileName);
                        if (File.Exists(logFileFullName))
                        {
                            // Logs are copied into a fresh GUID-named temp folder, and missing
                            // files are only noted, so one absent log does not block the others.
                            File.Copy(logFileFullName, Path.Combine(tempLogPath, Path.GetFileName(fileName)));
                        }
                        else
                        {
                            Logger.Debug("File not found: {0}", logFileFullName);
                        }
                    }
                }

                MetricReportingUtil.ReportMetricFromCustomAction(
                    metric,
                    false,
                    null,
                    tempLogPath);

                // The temp folder exists only after a failure and is removed once the metric has
                // been reported with it.
                if (tempLogPath != null)
                {
                    new DirectoryInfo(tempLogPath).DeleteFolderRecursive(DirectoryInfoExtensions.FolderDeleteOptions.FolderOnly);
                }
            }
        }

        /// <summary>
        /// The schedule database monitor.
        /// </summary>
        private void RunDbMonitor()
        {
            InsulatedAction.Run(
                Resources.DatabaseActions_DoInstall_Run_DB_Monitor,
                InsulatedWorkReportingOption.None,
                () =>
                    {
                        var monitorPath = Path.Combine(
                        this.InstallSupportDir,
                        "UNIFI_db_monitor.sql");
                        // A kit without UNIFI_db_monitor.sql skips the whole step without error.
                        if (!File.Exists(monitorPath))
                        {
                            return;
                        }

                        SqlPlusUtils.LaunchSqlFile(
                            _dbSysUsername,
                            _dbDefaultSysPwd,
                            true,
                            monitorPath,
                            string.Empty);
                        var installSupportDir = new DirectoryInfo(this.InstallSupportDir);

                        // Move all the installation reports to the default log folder.
                        var allUsers = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        var logFolder = Path.Combine(allUsers, @"Talrelor\Logs\Installation\");
                        const string SearchPattern = "UNIFI_db_monitor_*.*";
                        // Moves every UNIFI_db_monitor_* report into the shared
                        // Talrelor\Logs\Installation folder under CommonApplicationData. File.Move
                        // throws when the target file exists, and each failure is reported without
                        // stopping the remaining moves.
                        foreach (var file in installSupportDir.GetFiles(SearchPattern))
                        {
                            try
                            {
                                File.Move(
                                    file.FullName,
                                    Path.Combine(logFolder,  file.Name));
                            }
                            catch (Exception ex)
                            {
                                var message = string.Format("Unable to move {0} to {1}", file.FullName, logFolder);
                                Logger.ReportException(message, ex);
                            }
                        }
                    });
        }

        /// <summary>
        /// The set max extent for tablespace.
        /// </summary>
        private void SetMaxExtentForTablespace()
        {
            using (new LogFun())
            {
                // Increase the maxsize to 70% of disk size from 1GB using autoextend
                var freeSpace = (ulong)((DatabaseUtils.GetAsmTotalSpace(_dbSysUsername, _dbDefaultSysPwd) / 1024.0 / 1024.0 / 1024.0) * 0.70);
                var sqlCmd = string.Format("alter tablespace watstreamblob AUTOEXTEND ON MAXSIZE {0}G", freeSpace);
                SqlPlusUtils.LaunchSqlScript(sqlCmd, _dbSysUsername, _dbDefaultSysPwd, true, runAsUser: "sysdba");
            }
        }

        /// <summary>
        /// The setup wdm.
        /// </summary>
        /// <param name="installType">
        /// The install type.
        /// </param>
        private void SetupWdm(string installType)
        {
            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Prepare_WDM,
                InsulatedWorkReportingOption.None,
                () =>
                    {
                        // Replace the drive letters
                        var driveLetter = PathUtils.GetDrive(OracleBaseDir);
                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.DbTmpScriptsDir, "rundpimport.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.DbTmpScriptsDir, "rundpexport.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.DbTmpScriptsDir, "runrman.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.DbTmpScriptsDir, "confrman.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.DbTmpScriptsDir, "runsqlscript.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        CustomActionUtils.ReplaceStringInFile(
                            Path.Combine(this.DbTmpScriptsDir, "show_config.bat"),
                            "DRIVELETTER",
                            driveLetter);

                        // The database manager shortcut is changed from localhost to the machine
                        // name, so the link works from other computers.
                        CustomActionUtils.ReplaceStringInFile(
                             Path.Combine(this.InstallSupportDir, "Talrelor Database Manager.url"),
                             "localhost",
                             Environment.MachineName);

                        // Ensure log directory exists
                        var logDirectory = Path.Combine(this.DbTmpScriptsDir, "logs");
                        // Makes sure the logs folder that the patched scripts use exists.
                        if (!Directory.Exists(logDirectory))
                        {
                            Directory.CreateDirectory(logDirectory);
                        }
                    });

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Setup_WDM,
                InsulatedWorkReportingOption.None,
                () =>
                    {
                        var isWorkgroup = installType.Equals("WKG") ? "TRUE" : "FALSE";
                        var isCloned = InstallOptions.DatabaseBackupType == "2" ? "TRUE" : "FALSE"; // Workgroup == weekly backup

                        var batchPath = Path.Combine(this.InstallSupportDir, "SetupTalrelorDBMIns.bat");

                        // Arguments in order: SID, default password, Oracle home, machine name,
                        // first character of the home (its drive letter, E for
                        // E:\Oracle\Oracle12c), manager password, workgroup flag, cloned flag.
                        // They are space-separated, so a home path with spaces would shift the
                        // later arguments.
                        var batchParam = this.InstallOptions.OracleSid
                                          + " " + _dbDefaultSysPwd
                                          + " " + this.OracleHomeDir
                                          + " " + Environment.MachineName
                                          + " " + this.OracleHomeDir.Substring(0, 1)
                                          + " " + "WDM_PASSWORD_PLACEHOLDER"
                                          + " " + isWorkgroup
                                          + " " + isCloned;

                        ProcessUtils.LaunchAppAndWait(batchPath, batchParam);
                    });

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Create_WDM_Service,
                InsulatedWorkReportingOption.None,
                () =>
                    {
                        var listenerPath = Path.Combine(this.InstallOptions.ServerBinDir, "Talrelor.DatabaseManager.Listener.exe");
                        // The listener executable must be in ServerBinDir; a missing file stops
                        // this step with FileNotFoundException before any service is registered.
                        if (!File.Exists(listenerPath))
                        {
                            throw new FileNotFoundException(listenerPath);
                        }

                        var registrar = new InstallationRegistrarAdmin();
                        registrar.RegisterService(listenerPath, false);

                        // The service is started after registration, with up to 120 seconds
                        // allowed for it to reach the running state.
                        ServiceUtil.StartService("Talrelor.DatabaseManager.Listener", TimeSpan.FromSeconds(120));
                    });

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Enable_OraJobSchedulerUNIFI,
                InsulatedWorkReportingOption.None,
                () =>
                    {
                        // The job scheduler service is set to Automatic before it starts, so it
                        // also comes up after a reboot.
                        ServiceUtil.SetStartMode("OracleJobSchedulerUNIFI", "Automatic");
                        ServiceUtil.StartService("OracleJobSchedulerUNIFI", TimeSpan.FromSeconds(120));
                    });

            InsulatedAction.Run(
                Resources.InstallActions_DatabaseOnInstalled_Add_Firewall_Inbound_Rule_For_WDM,
                InsulatedWorkReportingOption.None,
                () => FirewallUtil.AddPortRule("Talrelor Database Manager inbound rule", Constants.DefaultWdmListenerPort, FirewallUtil.FwDirection.In, FirewallUtil.FwProtocol.Tcp));
        }

        /// <summary>
        /// The stamp asm disks.
        /// </summary>
        private void StampSelectedAsmDisks()
        {
            using (new LogFun())
            {
                var asmHomeDir = this.InstallOptions.AsmHomeDir;
                var stamper = Path.Combine(asmHomeDir, "Bin", "asmtool.exe");

                // The label index is counted apart from the disk number. For AsmDiskList [3, 5],
                // Harddisk3 Partition2 becomes ORCLDISKDATA0 and Harddisk5 Partition2 becomes
                // ORCLDISKDATA1, matching the names that CreateASMInstance passes to asmca.
                var disk = 0;
                foreach (var i in this.InstallOptions.AsmDiskList)
                {
                    var diskName = "ORCLDISKDATA" + disk;

                    // ReSharper restore LocalizableElement
                    var args = "-add " +
                               "\\Device\\Harddisk" + i + "\\Partition2 " +
                               diskName;

                    // ReSharper restore LocalizableElement
                    var rc = ProcessUtils.LaunchAppAndWait(stamper, args);
                    // After a first failure, the label is deleted and the add is tried once more;
                    // a second failure throws for that disk.
                    if (rc != 0)
                    {
                        // If there was some mangling from other invalid installs, we need try to cleanup
                        Logger.Warn("WARNING: Initial call to asmtool.exe failed with errorcode: " + rc);

                        // Take a defensive approach
                        ProcessUtils.LaunchAppAndWait(stamper, "-delete " + diskName);
                        rc = ProcessUtils.LaunchAppAndWait(stamper, args);

                        // Fail on the second invocation
                        if (rc != 0)
                        {
                            throw new Exception("Failed to stamp disk: " + i);
                        }
                    }

                    // ReSharper disable LocalizableElement
                    InstallationSummaryLog.WriteLog("Disk {0} successfully stamped as ORCLDISKDATA{1}", new object[] { i, disk });
                    
                    // ReSharper restore LocalizableElement
                    disk++;
                }
            }
        }

        /// <summary>
        /// The start asm listener.
        /// </summary>
        private void StartASMListener()
        {
            var path = Path.Combine(InstallOptions.AsmHomeDir, "BIN", "srvctl.bat");

            // Adds, configures and starts the default listener through srvctl; the exit codes are
            // not checked.
            ProcessUtils.LaunchAppAndWait(path, "add listener");
            ProcessUtils.LaunchAppAndWait(path, "config listener");
            ProcessUtils.LaunchAppAndWait(path, "start listener");
        }

        /// <summary>
        /// The unzip asm media.
        /// </summary>
        /// <param name="feedback">
        /// The feedback.
        /// </param>
        /// <param name="zipFilename">
        /// The zip Filename.
        /// </param>
        /// <param name="target">
        /// The target.
        /// </param>
        public void UnzipASMMedia(IInstallationFeedback feedback, string zipFilename, string target)
        {
            using (new LogFun(zipFilename, target))
            {
                // The trailing separator is removed so that GetDirectoryName below returns the
                // parent of the target, not the target itself.
                target = PathUtils.RemoveTrailingSeparator(target);
                // Pre-extracted media returns early without setting AsmHomeDir, so the option
                // keeps the value it already had.
                if (Directory.Exists(Path.Combine(target, "asm12c", "bin")))
                {
                    Logger.Debug("Using preextracted ASM media");
                    return;
                }

                var currentPercent = 0;
                feedback.ResetProgressBar(100, true, true);
                feedback.SetStatusText(Resources.InstallActions_DatabaseOnInstalled_Extracting_ASM_Media);
                var comp = new CompressionAdmin();

                // ReSharper disable RedundantDelegateCreation
                comp.ItemProgress += (file, percent) =>
                    {
                        if (currentPercent != percent)
                        {
                            feedback.IncrementProgressBar(percent - currentPercent);
                            currentPercent = percent;
                        }
                    };

                // ReSharper restore RedundantDelegateCreation
                if (Path.GetFileName(zipFilename).ToUpper() == "ASM_12C_0001.zip".ToUpper())
                {
                    var parentDir = Path.GetDirectoryName(target);
                    // The root of a drive has no parent directory, so a target such as D:\ is
                    // rejected.
                    if (parentDir == null)
                    {
                        throw new ArgumentException("target");
                    }

                    comp.Unpack("Workgroup Install", zipFilename, parentDir);

                    // ASM zip file contains an asm top level directory, as compared
                    // to the install directory which contains the asm12c top level directory.
                    // Fix the asm naming to end up in a separate asm12c top level directory
                    this.InstallOptions.AsmHomeDir = Path.Combine(target, "asm12c");
                    // This archive unpacks to a top folder named asm. With target D:\Oracle it
                    // extracts to D:\, and D:\asm is then moved to D:\Oracle\asm12c.
                    // Directory.Move fails if that destination already exists.
                    Directory.Move(Path.Combine(parentDir, "asm"), this.InstallOptions.AsmHomeDir);
                }
                else
                {
                    comp.Unpack("Workgroup Install", zipFilename, target);
                    this.InstallOptions.AsmHomeDir = Path.Combine(target, "asm12c");
                }

                Logger.Debug("Asm directory is now {0}", this.InstallOptions.AsmHomeDir);
            }
        }

        /// <summary>
        /// The unzip oracle media.
        /// </summary>
        /// <param name="feedback">
        /// The feedback.
        /// </param>
        /// <param name="zipFilename">
        /// The zip filename.
        /// </param>
        /// <param name="target">
        /// The target.
        /// </param>
        private void UnzipOracleMedia(IInstallationFeedback feedback, string zipFilename, string target)
        {
            using (new LogFun(zipFilename, target))
            {
                // Extraction is skipped when <target>\oracle12c\bin exists; unlike the ASM case,
                // the target is not trimmed and no option is changed.
                if (Directory.Exists(Path.Combine(target, "oracle12c", "bin")))
                {
                    Logger.Debug("Using preextracted oracle media");
                    return;
                }
                
                var currentPercent = 0;
                feedback.ResetProgressBar(100, true, true);
                feedback.SetStatusText(Resources.InstallActions_DatabaseOnInstalled_Extracting_Oracle_Media);
                var comp = new CompressionAdmin();

                // ReSharper disable RedundantDelegateCreation
                comp.ItemProgress += (file, percent) =>
                    {
                        if (currentPercent != percent)
                        {
                            feedback.IncrementProgressBar(percent - currentPercent);
                            currentPercent = percent;
                        }
                    };

                // ReSharper restore RedundantDelegateCreation
                comp.Unpack("Workstation Install", zipFilename, target);
            }
        }

        /// <summary>
        /// The unzip talrelor database manager.
        /// </summary>
        private void UnzipTalrelorDatabaseManager()
        {
            using (new LogFun())
            {
                // A kit without talrelor-dm.zip only logs and keeps whatever is already installed.
                var zipFilename = Path.Combine(this.InstallOptions.KitDir, "talrelor-dm.zip");
                if (!File.Exists(zipFilename))
                {
                    Logger.Debug("Unable to update WDM: missing file {0}", zipFilename);
                    return;
                }

                Logger.Debug("Extracting Talrelor Database Manager");
                // The manager files go under apex\images\custom in the current home, so the home
                // must already be switched on upgrade paths.
                var target = Path.Combine(OracleHomeDir, @"apex\images\custom\");

                // Remove all current files in the destination folder - OUC-15338
                var targetDir = new DirectoryInfo(target);
                // The existing folder is removed first because ZipFile.ExtractToDirectory throws
                // when a target file already exists.
                if (targetDir.Exists)
                {
                    Logger.Debug("  Removing existing WDM from {0}", target);
                    targetDir.DeleteFolderRecursive(DirectoryInfoExtensions.FolderDeleteOptions.FolderOnly);
                }

                Logger.Debug("  Extracting files");
                ZipFile.ExtractToDirectory(zipFilename, target);
            }
        }

        /// <summary>
        /// Updates the server bin path in the database build scripts.
        /// </summary>
        /// <param name="serverBinDir">
        /// The server bin dir.
        /// </param>
        private void UpdateDbScriptBatchFiles(string serverBinDir)
        {
            InsulatedAction.Run(
                Resources.DatabaseActions_DoInstall_UpdateBatchFiles,
                InsulatedWorkReportingOption.None,
                () =>
                    {
                        var installSupportDir = this.InstallSupportDir;
                        var buildPath = Path.Combine(installSupportDir, "DB_Everest\\Build.bat");
                        // Both build scripts under DB_Everest get the server bin path in place of
                        // %SERVER_BIN%.
                        CustomActionUtils.ReplaceStringInFile(buildPath, "%SERVER_BIN%", serverBinDir);
                        var buildTestDataPath = Path.Combine(installSupportDir, "DB_Everest\\BuildTestData.bat");
                        CustomActionUtils.ReplaceStringInFile(buildTestDataPath, "%SERVER_BIN%", serverBinDir);
                    });
        }

        /// <summary>
        /// The update listener.
        /// </summary>
        private void UpdateListener()
        {
            var sourcePath = Path.Combine(
                InstallSupportDir,
                "listener.ora");

            var destinationPath = Path.Combine(
                OracleHomeDir,
                "NETWORK\\ADMIN\\listener.ora");

            var selectedOracleHome = this.OracleHomeDir;
            // The source template is edited in place: YOUR_HOMEPATH becomes the Oracle home and
            // COMPUTERNAME becomes localhost.
            CustomActionUtils.ReplaceStringInFile(
                sourcePath,
                "YOUR_HOMEPATH",
                selectedOracleHome);

            CustomActionUtils.ReplaceStringInFile(
                sourcePath,
                "COMPUTERNAME",
                "localhost");

            if (File.Exists(destinationPath))
            {
                // ChangeExtension turns listener.ora into listener.ora_backup. If that exists,
                // listener.ora_backup0, then listener.ora_backup1 and so on are tried, so earlier
                // backups are never overwritten.
                var backPath = Path.ChangeExtension(destinationPath, "ora_backup");
                var suffix = 0;
                while (File.Exists(backPath))
                {
                    backPath = Path.ChangeExtension(destinationPath, "ora_backup" + suffix++);
                }

                File.Copy(destinationPath, backPath);
            }

            // Overwrites the home's listener.ora once any existing file has been backed up.
            File.Copy(sourcePath, destinationPath, true);
        }

        /// <summary>
        /// The update sql net.
        /// </summary>
        /// <param name="homeDir">
        /// The home dir.
        /// </param>
        /// <param name="installType">
        /// The install type.
        /// </param>
        private void UpdateSqlNet(string homeDir, string installType)
        {
            // InstallSupport "SQLNET.ora"
            var sqlnetPath = Path.Combine(homeDir, "NETWORK\\ADMIN\\sqlnet.ora");
            var lines =
                File.ReadAllLines(sqlnetPath).ToList();

            // Each setting works the same way: lines containing the key are removed and one line
            // with the wanted value is appended, so repeated runs do not pile up copies of these
            // keys.
            lines.RemoveAll(s => s.Contains("AUTOMATIC_IPC="));
            lines.Add("AUTOMATIC_IPC=off");

            lines.RemoveAll(s => s.Contains("names.directory_path="));
            lines.Add("names.directory_path=(TNSNAMES)");

            lines.RemoveAll(s => s.Contains("SQLNET.expires_time="));
            // Both SQLNET.expires_time and SQLNET.expire_time lines are dropped before a single
            // expire_time=5 is added.
            lines.RemoveAll(s => s.Contains("SQLNET.expire_time="));
            lines.Add("SQLNET.expire_time=5");

            lines.RemoveAll(s => s.Contains("DIAG_SIGHANDLER_ENABLED="));
            lines.Add("DIAG_SIGHANDLER_ENABLED=FALSE");

            lines.RemoveAll(s => s.Contains("SQLNET.INBOUND_CONNECT_TIMEOUT"));
            lines.Add("SQLNET.INBOUND_CONNECT_TIMEOUT=120");

            // The wallet block always points to the database home's wallet, even when homeDir is
            // the ASM home.
            var walletConfigurationKey = string.Format(ORACLE_WALLET_CONFIGURATION, OracleHomeDir);
            lines.Add(walletConfigurationKey);

            // The file is rewritten whole; the kept lines stay in their order with the new
            // settings at the end.
            File.WriteAllLines(sqlnetPath, lines.ToArray());
        }

        /// <summary>
        /// The write to file.
        /// </summary>
        /// <param name="file">
        /// The file.
        /// </param>
        /// <param name="content">
        /// The content.
        /// </param>
        /// <param name="append">
        /// The append.
        /// </param>
        private void WriteToFile(string file, string content, bool append)
        {
            // A missing file is skipped without error. A blank line goes first so the content
            // starts on its own line even when the file lacks a final newline.
            if (File.Exists(file))
            {
                var sw = new StreamWriter(file, append);
                sw.WriteLine(string.Empty);
                sw.WriteLine(content);
                sw.Close();
            }
        }

        /// <summary>
        /// The do install.
        /// </summary>
        /// <param name="feedback">
        /// The feedback.
        /// </param>
        /// <param name="installType">
        /// The install type.
        /// </param>
        /// <param name="dbName">
        /// The db name.
        /// </param>
        /// <param name="languageName">
        /// The language name.
        /// </param>
        /// <param name="isUpgrade">
        /// The is upgrade.
        /// </param>
        public void DoInstall(IInstallationFeedback feedback, string installType, string dbName, string languageName, bool isUpgrade)
        {
            using (new LogFun(installType, dbName, languageName, isUpgrade))
            {
                // ASM must be set up before the database, because the "WKG" instance is created
                // in, or reattached to, the ASM disk group.
                if (installType.Equals("WKG"))
                {
                    var asmInstallMode = this.GetAsmInstallMode(isUpgrade);
                    this.InstallOracleAsm(feedback, installType, asmInstallMode);
                }

                // The default password constant serves as sysPw for the whole database setup.
                this.InstallAndConfigureOracleDatabase(feedback, installType, dbName, _dbDefaultSysPwd, isUpgrade);

                // set the Database NLS_LANGUAGE to the system language name must be done
                // after configure database
                if (!isUpgrade &&
                    !string.IsNullOrEmpty(languageName))
                {
                    InsulatedAction.Run(
                        Resources.DatabaseActions_DoInstall_Set_default_database_language,
                        InsulatedWorkReportingOption.ShowPercentage,
                        () =>
                        {
                            // zh-Hans is passed to the script as zh-CHS; every other name goes
                            // into the [CULTURE] token unchanged.
                            if (languageName.Equals("zh-Hans"))
                            {
                                languageName = "zh-CHS";
                            }

                            var langSqlFile = Path.Combine(this.InstallSupportDir, "LanguageSetting.sql");
                            CustomActionUtils.ReplaceStringInFile(langSqlFile, "[CULTURE]", languageName);
                            SqlPlusUtils.LaunchSqlFile(_dbSysUsername, _dbDefaultSysPwd, true, langSqlFile, string.Empty);
                            // The language script is deleted after it runs, so the filled-in
                            // culture does not stay in InstallSupportDir.
                            File.Delete(langSqlFile);
                            InstallationSummaryLog.WriteLog("Database default language set: " + languageName);
                        });
                }

                // Change tablespace maxsize after Asm installed only
                if (!isUpgrade && installType.Equals("WKG"))
                {
                    // The tablespace limit is derived from the ASM size, so it is set only on
                    // clean "WKG" installs, just before the ASM listener is restarted.
                    this.SetMaxExtentForTablespace();

                    // restart TNSListener
                    InsulatedAction.Run(
                        Resources.InstallActions_DatabaseOnInstalled_Restart_UNIFI_Data_Service,
                        InsulatedWorkReportingOption.ShowPercentage,
                        () => this.RestartASMListener());
                }
                
                if (installType.Equals("WRK"))
                {
                    // Uses only the first letter of the drive holding ServerBinDir, for example D
                    // for D:\Server\bin.
                    var drivePrefix =
                        PathUtils.GetDrive(this.InstallOptions.ServerBinDir).Substring(0, 1);
                    
                    DatabaseUtils.ExtendDataStorageToDrives(
                        drivePrefix,
                        this.InstallOptions.DataDrives,
                        _dbSysUsername,
                        _dbDefaultSysPwd);
                }

                if (this.IsDatabaseImportEnabled())
                {
                    // For a clean OS upgrade, only the schema conversion and the machine name
                    // update run; any other import performs the full data import through
                    // ImportExistingDatabase.
                    if (this.IsCleanOsUpgrade())
                    {
                        InsulatedAction.Run(
                            Resources.DatabaseActions_DoInstall_Convert_Imported_DB,
                            InsulatedWorkReportingOption.ShowPercentage,
                            () => this.UpgradeUnifiSchema());

                        InsulatedAction.Run(
                            Resources.DatabaseActions_DoInstall_Updating_Sys_Name,
                            InsulatedWorkReportingOption.ShowPercentage,
                            () => DatabaseUtils.ChangeMachineNameAndDeviceId(
                                    this.InstallOptions.DatabaseImportFile,
                                    _dbSysUsername,
                                    _dbDefaultSysPwd));
                    }
                    else
                    {
                        this.ImportExistingDatabase(this.InstallOptions.DataDrives);
                    }
                }
                else
                {
                    // GxP settings are applied only to a clean install without import.
                    if (!isUpgrade)
                    {
                        // clean install, we need to set up GxP settings
                        InsulatedAction.Run(
                            Resources.DatabaseActions_DoInstall_Set_GxP,
                            InsulatedWorkReportingOption.None,
                            () => this.ConfigureGxp());
                    }
                }

                // If this is an upgrade:
                //  - Stop the OracleASM12cTNSListener service.
                //  - Change the account that the listener service runs under to LocalSystem
                //  - Restart the ASM listener.
                if (installType == "WKG" && isUpgrade)
                {
                    Logger.Debug("Stopping Asm12c Listener");
                    // The listener is stopped forcibly, for up to two minutes, before its logon
                    // account is changed to LocalSystem with sc.exe.
                    ServiceUtil.StopService("OracleASM12cTNSListener", TimeSpan.FromMinutes(2), ServiceUtil.TerminationOptions.WithExtremePrejudice, true);
                    Logger.Debug("Changing service account for Asm12 Listener");
                    var args = string.Format("config {0} obj= LocalSystem", "OracleASM12cTNSListener");
                    string output;
                    var rc = ProcessUtils.LaunchAppAndWait(
                        "sc.exe",
                        args,
                        out output);

                    // The ASM listener is restarted only when sc.exe succeeded; a failure is just
                    // logged and the install goes on.
                    if (rc == 0)
                    {
                        this.RestartASMListener();
                    }
                    else
                    {
                        Logger.Debug("Failed to change service account, error {0}", rc);
                    }
                }

                // Configure the Data and Http ports
                if (isUpgrade || this.IsCleanOsUpgrade())
                {
                    // Upgrades and clean OS upgrades keep their existing database settings, so
                    // only the service URIs are set, to the fixed values shown, instead of running
                    // CoreSettings.sql.
                    ConfigEditor.UpdateServiceUris(Environment.MachineName, 58070u, 58080u);
                }
                else
                {
                    this.ConfigureNetworkingPorts();
                }

                // The final steps run in this order: backup, database manager, start menu cleanup,
                // build script paths, and then the monitor, whose reports are collected last.
                this.ConfigureBackup(installType, _dbDefaultSysPwd);
                this.SetupWdm(installType);

                // cleanup the installation shortcut
                this.CleanupStartMenu(installType);

                // configure the DB built-in backup scripts used for post installation validation
                this.UpdateDbScriptBatchFiles(this.InstallOptions.ServerBinDir);

                // execute the DB monitor app
                this.RunDbMonitor();
            }
        }

        private DatabaseInstaller.AsmInstallOptions GetAsmInstallMode(bool isUpgrade)
        {
            // An upgrade takes priority: when isUpgrade is true the result is Upgrade even if the
            // export file describes a clean OS upgrade.
            var result = AsmInstallOptions.Clean;
            using (new LogFun())
            {
                if (isUpgrade)
                {
                    result = AsmInstallOptions.Upgrade;
                }
                else if (this.IsCleanOsUpgrade())
                {
                    result = AsmInstallOptions.CleanOsUpgrade;
                }
            }

            return result;
        }

        /// <summary>
        /// The install oracle asm.
        /// </summary>
        /// <param name="feedback">
        /// The feedback.
        /// </param>
        /// <param name="installType">
        /// The install type.
        /// </param>
        ///  <param name="asmInstallOptions">Indicates the type of installation being performed (clean, upgrade, etc)</param>
        private void InstallOracleAsm(IInstallationFeedback feedback, string installType, AsmInstallOptions asmInstallOptions)
        {
            using (new LogFun(installType, asmInstallOptions))
            {
                // Writes DisableDHCPMediaSense as the string "1" under the Tcpip parameters key,
                // for every ASM mode.
                InsulatedAction.Run(
                    string.Empty, 
                    InsulatedWorkReportingOption.None,
                    () => RegistryUtil.WriteValue(
                            RegistryHive.LocalMachine,
                            @"System\CurrentControlSet\Services\Tcpip\Parameters",
                            "DisableDHCPMediaSense",
                            "1"));

                // Every mode except Upgrade adds the IPv4 address and the machine name, separated
                // by a tab, to the hosts file. A failed write is reported and logged but does not
                // stop the install.
                InsulatedAction.RunIf(
                    asmInstallOptions != AsmInstallOptions.Upgrade,
                    Resources.DatabaseActions_DoInstall_UpdateHostFiles,
                    InsulatedWorkReportingOption.None,
                    () =>
                        {
                            // update ASM hosts file to include the IP4 address
                            var hostsTarget = Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");
                            var ip = CustomActionUtils.GetIPv4Address();
                            var computerName = Environment.MachineName;

                            if (!CustomActionUtils.WriteToHosts(hostsTarget, ip + "\t" + computerName))
                            {
                                CustomActionUtils.FailedUpdatHost(Resources.InstallActions_DatabaseOnInstalled_Failed_Update_Hosts);
                                InstallationSummaryLog.WriteLog(Resources.InstallActions_DatabaseOnInstalled_Failed_Update_Hosts);
                            }
                        });

                InsulatedAction.Run(
                    Resources.InstallActions_DatabaseOnInstalled_Extracting_ASM_Media,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                    {
                        // Unpacking the ASM media sets AsmHomeDir, which the CleanOsUpgrade branch
                        // below relies on.
                        this.UnzipASMMedia(feedback, this.InstallOptions.AsmZipFullPath, this.InstallOptions.OracleBaseDir);
                        InstallationSummaryLog.WriteLog("ASM Media unzipped");
                    });

                switch (asmInstallOptions)
                {
                    // Only the Clean mode runs the full configuration; Upgrade does nothing more
                    // here.
                    case AsmInstallOptions.Clean:
                        this.InstallAndConfigureOracleAsm(installType, _dbDefaultSysPwd, false);
                        break;
                    case AsmInstallOptions.Upgrade:
                        // Configure the asm12c Asm. It has already been upgraded.
                        // The mainInstaller configures the existing 11g asm
                        Logger.Debug("ASM already upgraded via batch file - nothing to do");
                        break;
                    case AsmInstallOptions.CleanOsUpgrade:
                        this.InstallAndReconnectOracleAsm(installType);
                        break;
                }
            }
        }

        /// <summary>
        /// Installs and reconnects the Oracle ASM database.
        /// </summary>
        /// <param name="installType">
        ///   The install type.
        /// </param>
        private void InstallAndReconnectOracleAsm(string installType)
        {
            using (new LogFun(installType))
            {
                // Extract the patch we built
                // IKN-324173 Clean OS upgrade tasks to restore the database on a 12C workgroup installation
                InsulatedAction.Run(
                    Resources.DatabaseInstaller_Unzip_database_export_file,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                    {
                        this.InstallOptions.CachedOraConfigFileLocation = Path.Combine(Path.GetTempPath(), "UNIFI_UPGRADE");
                        ZipFile.ExtractToDirectory(
                            Path.ChangeExtension(this.InstallOptions.DatabaseImportFile, "zip"),
                            this.InstallOptions.CachedOraConfigFileLocation);
                    });
                
                InsulatedAction.Run(
                    Resources.InstallActions_DatabaseOnInstalled_Configure_ASM_installation,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                    {
                        // Setting the installation directory
                        var oracleBaseDir = this.InstallOptions.OracleBaseDir;
                        // Uses the AsmHomeDir stored by UnzipASMMedia; clone.pl runs with its own
                        // bin folder as the working directory.
                        var asmClonePath = Path.Combine(this.InstallOptions.AsmHomeDir, "clone", "bin");
                        var clonePl = Path.Combine(asmClonePath, "clone.pl");
                        var perlBin = Path.Combine(
                            this.InstallOptions.AsmHomeDir,
                            "perl",
                            "bin",
                            "perl.exe");
                        var cloneCmd =
                            string.Format(
                                "{0} -noconsole ORACLE_HOME={1} ORACLE_BASE={2} ORACLE_HOME_NAME={3} -O -nontw32FoldersActions",
                                clonePl,
                                this.InstallOptions.AsmHomeDir,
                                oracleBaseDir,
                                "ASM12c");

                        string tmpLogString;
                        var rc = ProcessUtils.LaunchAppAndWait(
                            perlBin,
                            asmClonePath,
                            cloneCmd,
                            out tmpLogString);

                        if (rc != 0)
                        {
                            throw new Exception(
                                "ERROR: Failed to configure ASM Setup\r\n" +
                                "LOG: " + tmpLogString);
                        }
                    });

                InsulatedAction.Run(
                    Resources.InstallActions_DatabaseOnInstalled_Config_ASM_Grid,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                    {
                        // No node list update on this path; the ASM bin folder is then put first
                        // on the process PATH for later tools.
                        this.InstallAsmClusterware(false);

                        var currPath = Environment.GetEnvironmentVariable("PATH");
                        currPath = Path.Combine(this.AsmHomeDir, "bin") + ";" + currPath;
                        Logger.Debug("Setting system path to {0}", currPath);
                        Environment.SetEnvironmentVariable("PATH", currPath);
                        InstallationSummaryLog.WriteLog("ASM grid infrastructure configured");
                    });

                InsulatedAction.Run(
                    Resources.DatabaseInstaller_Configuring_cluster_syncronization_service,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () => this.ConfigureClusterware());

                InsulatedAction.Run(
                    Resources.InstallActions_DatabaseOnInstalled_Update_ASM_Listener,
                    InsulatedWorkReportingOption.None,
                    () => this.UpdateAsmListener(false, this.InstallOptions.OracleHomePath));

                InsulatedAction.Run(
                    Resources.DatabaseActions_DoInstall_UpdateOraFiles,
                    InsulatedWorkReportingOption.None,
                    () =>
                    {
                        var naSourcePath = Path.Combine(AsmHomeDir, "NETWORK\\ADMIN\\listener.ora");
                        // The listener timeout is appended before sqlnet.ora in the ASM home is
                        // rewritten.
                        this.WriteToFile(naSourcePath, "INBOUND_CONNECT_TIMEOUT_LISTENER=120", true);
                        this.UpdateSqlNet(AsmHomeDir, installType);
                    });

                InsulatedAction.Run(
                    Resources.DatabaseInstaller_Copying_ASM_config_files,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                        {
                            var sourceFile = Path.Combine(this.InstallOptions.CachedOraConfigFileLocation, "init+ASM.ora");
                            var targetFile = Path.Combine(this.InstallOptions.AsmHomeDir, "database", "init+ASM.ora");

                            Logger.Debug("Removing FRA from init+ASM.ora");
                            var content = File.ReadAllText(sourceFile);
                            // Removes the FRA group wherever it sits in the list: 'DATA','FRA'
                            // loses ",'FRA'", 'FRA','DATA' loses "'FRA',", and a lone 'FRA' is
                            // removed last. The cached file itself is rewritten before it is
                            // copied.
                            content = content.Replace(",'FRA'", string.Empty).Replace("'FRA',", string.Empty).Replace("'FRA'", string.Empty);
                            File.WriteAllText(sourceFile, content);

                            Logger.Debug(
                                "Copying {0} from {1} to {2}",
                                "init+ASM.ora",
                                this.InstallOptions.CachedOraConfigFileLocation,
                                targetFile);
                            File.Copy(
                                sourceFile,
                                targetFile, 
                                true);
                        });

                InsulatedAction.Run(
                    Resources.DatabaseInstaller_Reconnecting_database_storage,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                        {
                            // Reconnects the existing ASM instance +ASM to the new home, sets it
                            // to start automatically, and then starts it.
                            DatabaseUtils.ConnectAsm12c(
                                this.InstallOptions.AsmHomeDir,
                                "ASM",
                                "+ASM",
                                _dbDefaultSysPwd);

                            DatabaseUtils.SetAsmAutoStartMode(
                                this.InstallOptions.AsmHomeDir,
                                "+ASM");

                            DatabaseUtils.StartAsm(this.InstallOptions.AsmHomeDir, string.Empty, string.Empty);
                        });
                
                InsulatedAction.Run(
                    Resources.InstallActions_DatabaseOnInstalled_Start_ASM_Listener,
                    InsulatedWorkReportingOption.ShowPercentage,
                    () =>
                    {
                        this.StartASMListener();
                        InstallationSummaryLog.WriteLog("ASM listener started");
                    });
            }
        }
        #endregion

        #region UpdateManifestFileData

        /// <summary>
        /// The update VF manifest.
        /// </summary>
        public void UpdateManifest()
        {
            try
            {
                // Failures anywhere here, whether in the registrar path, loading or saving, are
                // caught and logged, so a manifest problem never stops the install.
                var installationRegistrar = new InstallationRegistrar();
                if (!string.IsNullOrWhiteSpace(installationRegistrar.IQPath))
                {
                    var dir = new DirectoryInfo(installationRegistrar.IQPath);

                    foreach (var file in dir.GetFiles())
                    {
                        if (!file.Name.EndsWith(".VFManifest", StringComparison.InvariantCultureIgnoreCase))
                        {
                            continue;
                        }

                        var manifest = new VFManifest();
                        manifest.Load(file.FullName, suppressXsdExceptions: true);
                        var installSupportDir = this.InstallSupportDir;
                        // Each call rewrites entries for one manifest folder tag and saves the
                        // file when something changed.
                        this.UpdateManifestFiles(manifest, this.OracleBackupDir, file.FullName, "[BACKUP_DIR]");
                        this.UpdateManifestFiles(manifest, installSupportDir, file.FullName, "[INSTALL_SUPPORT_DIR]");
                        this.UpdateManifestFiles(manifest, Path.Combine(installSupportDir, "DB_Everest"), file.FullName, "[INSTALL_SUPPORT_DIR]\\DB_Everest");

                        // Reloads the file before the IQ folder is updated, so that update starts
                        // from the state just saved.
                        manifest.Load(file.FullName, suppressXsdExceptions: true);
                        this.UpdateManifestFiles(manifest, installationRegistrar.IQPath, file.FullName, @"[INSTALLDIR]\IQ");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Update manifest - FAILED: {0}", ex);
            }
        }

        /// <summary>
        /// The update manifest files.
        /// </summary>
        /// <param name="manifest">
        /// The manifest.
        /// </param>
        /// <param name="sourceDir">
        /// The source dir.
        /// </param>
        /// <param name="fullName">
        /// The full name.
        /// </param>
        /// <param name="folderName">
        /// The folder name.
        /// </param>
        private void UpdateManifestFiles(VFManifest manifest, string sourceDir, string fullName, string folderName)
        {
            var manifestUpdater = new ManifestUpdater();
            // Folder names are matched ignoring case; a manifest without the folder is left
            // untouched.
            VFFolderTestDefinition folder = manifest.Folders.FirstOrDefault(f => f.Name.Equals(folderName, StringComparison.InvariantCultureIgnoreCase));
            if (folder != null)
            {
                var fileUpdated = false;
                // Only these named files and any .VFManifest entries are refreshed, so their
                // recorded details follow the token-replaced content.
                var filesToUpdate = new[] { "Backup.bat", "RestoreDB.bat", "Rmanwarch.bat", "Rmanwoarch.bat", "backupschedule.vbs", "rmanwarch.cmd", "rmanwoarch.cmd", "DBRestoreWKSN.sql", "mvlog.ps1", "backupschedulelv0.vbs", "backupschedulelv1.vbs", "rmanwarchlv0.cmd", "RestoreDBAltLoc.bat", "DBRestoreASM.sql", "SetASMAttr.sql", "Build.bat", "BuildTestData.bat" };
                foreach (VFFileTestDefinition file in folder.Files)
                {
                    // IKN-279985 Changed to replace all manifest files instead of just those configured for
                    // token replacement during setup as .vfmanifest hashs also need to reflect the new content
                    // otherwise validation tests legitimately fail
                    if (filesToUpdate.Contains(file.Name, StringComparer.InvariantCultureIgnoreCase)
                        || file.Name.EndsWith(".VFManifest", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // SourceDir points the updater at the installed copy. ResetItem then
                        // raises the list's change notification for that entry.
                        file.SourceDir = sourceDir;
                        manifestUpdater.UpdateManifestFile(file);
                        folder.Files.ResetItem(folder.Files.IndexOf(file));
                        fileUpdated = true;
                    }
                }

                if (fileUpdated)
                {
                    // The file is saved only when at least one entry changed.
                    manifest.Save(fullName, true);
                }
            }
        }

        #endregion

        #region OraclePropertiesSetup

        /// <summary>
        /// The oracle java runtime.
        /// </summary>
        /// <param name="oraHome">
        /// The ora home.
        /// </param>
        public static void SetOracleJavaRuntime(string oraHome)
        {
            using (new LogFun(oraHome))
            {
                var path = Environment.GetEnvironmentVariable("Path");
                // Prepends <home>\bin and <home>\jdk\jre\bin to this process's PATH;
                // E:\Oracle\Oracle12c gives
                // E:\Oracle\Oracle12c\bin;E:\Oracle\Oracle12c\jdk\jre\bin; followed by the old
                // value.
                path = oraHome + "\\bin;" + oraHome + "\\jdk\\jre\\bin;" + path;
                Environment.SetEnvironmentVariable("Path", path);
            }
        }

        /// <summary>
        /// The scripting host.
        /// </summary>
        public static void SetScriptingHost()
        {
            var registrar = new InstallationRegistrarAdmin();
            // Sets the Windows script host to cscript through the registrar.
            registrar.SetScriptHost("cscript");
        }

        #endregion OraclePropertiesSetup

        /// <summary>
        /// The create instance.
        /// </summary>
        /// <param name="oraHome">
        /// The ora home.
        /// </param>
        /// <param name="dbName">
        /// The db name.
        /// </param>
        /// <param name="sysPwd">
        /// The sys pwd.
        /// </param>
        /// <param name="sid">
        /// The sid.
        /// </param>
        /// <param name="templateFile">
        /// The template file.
        /// </param>
        private void CreateInstance(string oraHome, string dbName, string sysPwd, string sid, string templateFile)
        {
            // dbca runs silently from the clone template with the same password for SYS and
            // SYSTEM. A non-zero exit code throws; non-fatal errors are allowed by
            // continueOnNonFatalErrors.
            var dbcaCmd = Path.Combine(oraHome, @"bin\dbca.bat");
            var dbcaArgs = string.Format(
                " -silent -createDatabase" +
                " -dbsnmppassword DBSNMP_PASSWORD_PLACEHOLDER" +
                " -cloneTemplate -templateName {0}" +
                " -gdbName {1} -sid {2}" +

                // ReSharper restore StringLiteralTypo
                " -sysPassword {3} -systemPassword {3}" +
                " -completionDialog false" +
                " -continueOnNonFatalErrors true",

                // ReSharper restore StringLiteralTypo
                templateFile,
                dbName,
                sid,
                sysPwd);
            var rc = ProcessUtils.LaunchAppAndWait(dbcaCmd, dbcaArgs);
            if (rc != 0)
            {
                throw new Exception("Unable to clone the database. DBCA returned " + rc);
            }
        }

        /// <summary>
        /// Creates the asm instance.
        /// </summary>
        /// <param name="oraHome">The oracle home.</param>
        /// <param name="dbName">Name of the database.</param>
        /// <param name="sysPwd">The system password.</param>
        /// <param name="sid">The system identifier.</param>
        /// <param name="templateFile">The template file.</param>
        /// <param name="groupName">Name of the group.</param>
        /// <exception cref="System.Exception">Unable to clone the database. DBCA returned  + rc</exception>
        private void CreateInstanceASM(string oraHome, string dbName, string sysPwd, string sid, string templateFile, string groupName)
        {
            // The password is registered with LogCensor before it is placed in the argument string
            // that gets launched.
            LogCensor.AddCensorItem(sysPwd);
            var dbcaCmd = Path.Combine(oraHome, @"bin\dbca.bat");
            var dbcaArgs = string.Format(
                " -silent -createDatabase -dbsnmppassword DBSNMP_PASSWORD_PLACEHOLDER -templateName {0}" + // ReSharper restore StringLiteralTypo
                " -gdbName {1} -sid {2}" +
                " -sysPassword {3} -systemPassword {3}" +
                " -completionDialog false" +
                " -continueOnNonFatalErrors true -storageType ASM -diskGroupName {4}",
                templateFile,
                dbName,
                sid,
                sysPwd,
                groupName);

            // ReSharper restore StringLiteralTypo
            dbcaArgs += string.Format(
                " -emconfiguration NONE -asmsnmpPassword {0} -memoryPercentage 40 ",
                sysPwd);
            var rc = ProcessUtils.LaunchAppAndWait(dbcaCmd, dbcaArgs);

            if (rc != 0)
            {
                throw new Exception(
                    "Unable to clone the database. DBCA returned " + rc);
            }
        }

        /// <summary>
        /// Plain settings filled by the caller. AsmHomeDir, OracleHomePath and
        /// CachedOraConfigFileLocation are rewritten by this class during the install.
        /// </summary>
        public class Options
        {
            public string AsmHomeDir;
            /// <summary>
            /// Diskpart disk numbers of the disks to wipe and stamp; list order decides each disk's
            /// ORCLDISKDATA index.
            /// </summary>
            public List<int> AsmDiskList;
            public string DbTmpScriptsDir;
            public string FraLocation;
            public string HttpPort;
            public string OracleBaseDir;
            public string OracleHomePath;
            public string OracleSid;
            public string ServerBinDir;
            public string ServerTcpPort;
            public string DiskGroupName;
            /// <summary>
            /// Text flag; only "true" in any letter case enables import.
            /// </summary>
            public string IsDatabaseImportEnabled;
            /// <summary>
            /// "2" selects archive log mode and weekly backups; any other value leaves archive log
            /// mode off for "WKG" templates.
            /// </summary>
            public string DatabaseBackupType;
            public string OracleDataPath;
            public string SupportDir;
            public string KitDir;
            public string DatabaseImportFile;
            public string AsmZipFullPath;
            public string OracleZipFullPath;
            public string BuildNumber;
            public string ProductName;
            /// <summary>
            /// "TRUE" in any case keeps the default GxP settings; any other non-empty value applies
            /// the non-GxP script.
            /// </summary>
            public string GxP;
            public AsmRedundancy AsmRedundancy;
            /// <summary>
            /// Handed unchanged to DatabaseUtils for extending storage and creating import data
            /// files.
            /// </summary>
            public string DataDrives;
            /// <summary>
            /// Folder holding the cached initUNIFI.ora and init+ASM.ora copies; the clean OS
            /// upgrade path sets it to %TEMP%\UNIFI_UPGRADE.
            /// </summary>
            public string CachedOraConfigFileLocation;
        }
    }
}
