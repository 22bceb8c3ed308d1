/*
 * Verifies an installation by loading each installed component's manifest and merging the folder,
 * file and prerequisite definitions into one collection keyed by unexpanded path, matched ignoring
 * case. It then tests each file for existence, timestamp and hash, and each folder for a checksum.
 * Manifest paths carry bracketed variables that resolve through expanders registered globally
 * whenever InstallDataReader is set, so a reader must be in place before any expansion.
 * RunVerifyFiles drives a run: read machine and database details, merge, analyze, summarize, save
 * an encrypted result file under a unique timestamped name, then report a metric. UpdateManifests
 * applies hotfix lists and rewrites the manifests, and RunISSVF can append folder results fetched
 * from a connected server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.IQ.Internal;
using Talrelor.Deployment.IQ.Prereq;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;
using InstallationRegistrar = Talrelor.Deployment.Core.InstallationRegistrar;
using WmiHelper = Talrelor.Deployment.Core.WmiHelper;
using MachineInfo = Talrelor.Deployment.Core.MachineInfo;
using DatabaseUtils = Talrelor.Deployment.Core.DatabaseUtils;

using Expander = Talrelor.Deployment.IQ.Internal.VarExpander.Expander;
using Resource = Talrelor.Deployment.IQ.Properties.Resource;
using Talrelor.Lib;
using Talrelor.Lib.Xml;
using Talrelor.Lib.Logging.Metrics;

namespace Talrelor.Deployment.IQ {
	/// <summary>
	/// Manages all IQ operations.
	/// </summary>
	public class InstallationQualification : IInstallationQualification {
		#region attritbutes
		/// <summary>
		/// GenerateHash and HotfixManifest test file names against this same extension text, and
		/// result files are both named and searched with the result extension.
		/// </summary>
		internal const string ManifestFileExtension = "VFManifest";
		internal const string ResultFileExtension = "VFResult";
		/// <summary>
		/// Source of install paths, database settings and installed items; replacing it
		/// re-registers the path variables, and both FindManifests overloads replace it with a
		/// fresh registrar on every call.
		/// </summary>
		private IInstallDataReader _dataReader;
		/// <summary>
		/// Backing delegates for the three events; they are null until a handler is added and are
		/// changed only through the compare-and-swap add and remove accessors.
		/// </summary>
		private FileTestedEventHandler fileTested;
		private FileFailedEventHandler fileFailed;
		private ProgressEventHandler progress;
		private bool saveResultsDecrypted = false;
		private string _performer;
		private string _deviceLocation;
		private string _aSDeviceLocation;
		private static Expander backup_dir = null;
		private static Expander backup_dir_x86 = null;
		private static readonly SelralinTimeSpan DateTimeTolerance = new SelralinTimeSpan(0, 0, 2);

		/// <summary>
		/// QA team wishes to decrypt VFResult, VFManifest files during testing
		/// </summary>
		internal static bool EncryptionEnabled { get; set; } = true;

		/// <summary>
		/// Maps the raw install display names found in manifests to resource text for the results;
		/// a name not listed here is shown unchanged.
		/// </summary>
		private readonly Dictionary<string, string> _installedItemsMapping = new Dictionary<string, string> {
		            {"Talrelor UNIFI Workstation", Resource.InstalledItemMapping_Workstation},
		            {"Talrelor UNIFI Application Server", Resource.InstalledItemMapping_AppServer},
		            {"Talrelor UNIFI LND", Resource.InstalledItemMapping_LND},
		            {"Talrelor UNIFI Client", Resource.InstalledItemMapping_Client}
		        };

		#endregion
		#region constructor
		/// <summary>
		/// Sets the reader through the property rather than the field, so the path variables are
		/// registered from the start; Performer holds the system performer text until a caller sets
		/// it.
		/// </summary>
		public InstallationQualification() {
			InstallDataReader = new InstallationRegistrar();
			Performer = Resource.SystemPerformer;
		}
		#endregion
		#region properties

		/// <summary>
		/// Gets or sets class that will be used to read the install data.  This is
		/// an extensibility point that is rarely used, except by our unit tests.
		/// The default value is InstallationRegistrar class.
		/// </summary>
		internal IInstallDataReader InstallDataReader {
			get { return _dataReader; }
			// Each lambda below reads InstallDataReader when it runs, not when it is registered,
			// so expansions follow later reader changes; VarExpander.Vars is static, so these
			// entries are shared by every instance and the last instance to set a reader owns
			// them.
			set {
				_dataReader = value;
				///[INSTALLDIR] variable
				VarExpander.Vars["INSTALLDIR"] = new Expander(() => {
					string installDir = InstallDataReader.InstallDir;
					// TrimEnd removes every trailing separator, so D:\App\ becomes D:\App and a
					// path joined after the variable gets exactly one separator; a bare root such
					// as C:\ becomes C:.
					if (installDir.EndsWith(Path.DirectorySeparatorChar.ToString())) installDir = installDir.TrimEnd(Path.DirectorySeparatorChar);
					return installDir;
				});

                ///[INSTALL_SUPPORT_DIR]
                VarExpander.Vars["INSTALL_SUPPORT_DIR"] = new Expander(() => {
					string installDir = InstallDataReader.InstallDir;
					// An empty install dir gives an empty expansion instead of a root lookup on an
					// empty path; the variables below follow the same rule.
					if (string.IsNullOrEmpty(installDir)) return string.Empty;
					// Only the drive root of the install dir is kept, so D:\App\Sub gives a fixed
					// subfolder under D:\ wherever the product itself sits on that drive.
					return Path.Combine(Path.GetPathRoot(installDir), "Talrelor\\oracle\\InstallSupport");
				});

                ///[INSTALLDIR_X86] variable
                VarExpander.Vars["INSTALLDIR_X86"] = new Expander(() => {
					string installDir = InstallDataReader.InstallDir;
					if (string.IsNullOrEmpty(installDir)) return string.Empty;

					// On a 64-bit machine the 32-bit program files folder is used; on a 32-bit
					// machine the only one is used.
					string programfilesPath = SelralinEnvironment.Is64BitMachine
						? Environment.GetEnvironmentVariable("PROGRAMFILES(X86)")
						: Environment.GetEnvironmentVariable("PROGRAMFILES");

					string result = Path.Combine(programfilesPath, @"Talrelor\UNIFI");

                    //Override drive letter if INSTALLDIR is different than default
                    if (!Path.GetPathRoot(result).Equals(Path.GetPathRoot(installDir)))
                    {
                        // Example: with PROGRAMFILES(X86) at C:\Program Files (x86) and INSTALLDIR
                        // at D:\App, the roots C:\ and D:\ differ, so the result moves to
                        // D:\Program Files (x86)\... and keeps the rest of its path.
                        result = result.Replace(Path.GetPathRoot(result), Path.GetPathRoot(installDir));
                    }

					return result;
				});

                    ///[BACKUP_DIR] variable
                    VarExpander.Vars["BACKUP_DIR"] = new Expander(() => {
					string installDir = InstallDataReader.InstallDir;
					if (string.IsNullOrEmpty(installDir)) return string.Empty;


					// Same drive-root rule as INSTALL_SUPPORT_DIR, with a fixed scripts subfolder
					// under the install drive.
					return Path.Combine(Path.GetPathRoot(installDir), @"Talrelor\oracle\scripts\BackupRecoveryScripts");
				});

				  ///[DB_TMP_SCRIPTS] variable
				  VarExpander.Vars["DB_TMP_SCRIPTS"] = new Expander(() => {
					string installDir = InstallDataReader.InstallDir;
					if (string.IsNullOrEmpty(installDir)) return string.Empty;


					// Also rooted at the install drive, not at the install dir itself.
					return Path.Combine(Path.GetPathRoot(installDir), @"Talrelor\tmp\scripts");
				});

                ///[AVT_INSTALLDIR] variable
                VarExpander.Vars["AVT_INSTALLDIR"] = new Expander(() => {
					// Read directly from the machine registry, not from the install reader; a
					// missing value, or one that is not a string (the as cast then gives null),
					// expands to empty.
					string installDir =
						RegistryUtil.ReadValue(RegistryHive.LocalMachine, @"SOFTWARE\Talrelor\UNIFI",
						                       "AVT_INSTALLDIR", string.Empty) as string;

					if (string.IsNullOrEmpty(installDir)) return string.Empty;

					return installDir;
				});

				VarExpander.Vars["TESTEXECUTE_INSTALLDIR"] = new Expander(() => {
                    // A fixed absolute path that ignores both the reader and the install drive.
                    string installDir = @"C:\Program Files (x86)\Automated QA\TestExecute 8";
                    return installDir;
				});
			}
		}

		/// <summary>
		/// Gets or sets a public property to control whether command line utility should save the
		/// results as encrypted (false) or not (true). Notion of being encrypted
		/// comes from Everest Verify Files - US2 - Support Standard Algorithm
		/// </summary>
		internal bool SaveResultsDecrypted {
			// When true, GenerateMergedManifest, LoadManifests and SaveResultsFile also write
			// unencrypted -plain copies beside each manifest or result they handle.
			get { return saveResultsDecrypted; }
			set { saveResultsDecrypted = value; }
		}
		#endregion
		#region methods

		/// <summary>
		/// Finds and tests the installed files.
		/// </summary>
		/// <param name="reasonMessage">message to save with the results</param>
		/// <param name="manifests">Ist containing fully qualified manifests file paths.</param>
		/// returns results
		public VFResult ExecuteVerifyFilesAnalysis(string reasonMessage, List<string> manifests) {
			// A null or empty manifests list makes RunVerifyFiles find the installed manifests
			// itself; either way a result file is saved and a metric reported before this returns.
			return RunVerifyFiles(reasonMessage, manifests);
		}

		/// <summary>
		/// Finds the IQ manifests.
		/// </summary>
		/// <returns>List containing fully qualified manifests file paths.</returns>
		public List<string> FindManifests() {
			// Returns only manifests that exist on disk, named <InstallName>.VFManifest in IQPath;
			// a null item list gives an empty list, and missing files are logged and skipped, so
			// the count can be lower than the number of installed items.
			var result = new List<string>();

			// Replacing the reader re-registers every path variable against a fresh registry read,
			// so install changes since the last call are picked up.
			InstallDataReader = new InstallationRegistrar();
			List<InstalledItem> installedTypes = InstallDataReader.InstalledItems;
			if (installedTypes != null) {
				Logger.Debug("Found {0} installations to verify:", installedTypes.Count);
				foreach (InstalledItem item in installedTypes) {
					Logger.Debug("    {0}", item.DisplayName);
				}

				foreach (InstalledItem item in installedTypes) {

					string fileName = string.Format("{0}.{1}", item.InstallName, ManifestFileExtension);
					string fullPath = Path.Combine(InstallDataReader.IQPath, fileName);

					if (!File.Exists(fullPath)) {
						Logger.Error("ERROR: Manifest file not found: " + fullPath);
						continue;
					}

					result.Add(fullPath);
				}
			}

			return result;
		}

		/// <param name="names">List containing file names.</param>
		/// returns List containing fully qualified manifest file paths.
		public List<string> GetManifestsFullName(List<string> names) {
			var result = new List<string>();

			foreach (var name in names) {
				// Names are taken relative to IQPath; Path.Combine returns the second path
				// unchanged when it is rooted, so a full path passes through as is.
				var filePath = Path.Combine(InstallDataReader.IQPath, name);
				
				if (!File.Exists(filePath)) {
					Logger.Error("ERROR: Manifest file not found: " + filePath);
					continue;
				}

				result.Add(filePath);
			}

			return result;
		}

		/// <summary>
		/// Reads the hotfix list file, decrypting it when EncryptionEnabled is set, and applies
		/// each hotfix to the manifests it targets. Each application saves at once through
		/// HotfixManifest, so a manifest hit by several hotfixes is rewritten several times, in
		/// list order.
		/// </summary>
		public void UpdateManifests(string reasonMessage, string filename, string hotfixId) {

			var manifestFiles = this.FindManifests();
			var manifests = LoadManifests(manifestFiles);
			var hotfixList = new VFManifestHotfixList(filename, EncryptionEnabled);
			VFManifest manifest;
			foreach (var hotfix in hotfixList.HotfixList) {
				var hotfixTarget = hotfix.InstallName;
				if (!String.IsNullOrEmpty(hotfixTarget)) {
					// The target match ignores case; SingleOrDefault throws if two installed
					// manifests share an install name ignoring case, and a target with no manifest
					// is logged and skipped.
					manifest = manifests.SingleOrDefault(m =>
							m.InstallName.ToLowerInvariant() == hotfixTarget.ToLowerInvariant());

					if (manifest == null) {
						Logger.Info("No {0} manifest found, hotfix not applied", hotfixTarget);
						continue;
					}
					else {
						HotfixManifest(manifest, hotfix);
					}
				}
				else {

					IEnumerable<VFManifest> appliesTo;
					// Without a named target, a specific hotfix goes to every manifest whose
					// install type equals its manifest kind, and a general hotfix goes to all
					// manifests.
					if (hotfix.IsSpecificHotfix) appliesTo = manifests.Where(m => m.InstallType == hotfix.ManifestKind) ?? Enumerable.Empty<VFManifest>();
					else appliesTo = manifests;

					foreach (var m in appliesTo)
						HotfixManifest(m, hotfix);
				}
			}
		}

		/// <summary>
		/// Returns the calculated hash value for a file.
		/// </summary>
		/// <param name="fileName">The relative path for the file.</param>
		/// <param name="fullPath">The absolute path for the file.</param>
		/// <returns>The hash value, or null if hash value cannot be generated for the file.</returns>
		internal static string GetHashValue(string fileName, string fullPath) {
			// Example: for a manifest file with no [INSTALLDIR]\IQ folder entry, GenerateHash
			// gives null, so this returns null instead of a hash string.
			Crc crc = GenerateHash(fileName, fullPath);

			return crc == null ? null : crc.ToString();
		}

		private static VFFileResult AnalyzeFile(string folder, VFFileTestDefinition testDef) {
			// The name is expanded before joining, so result.Name holds the resolved name, and
			// PerformTest rebuilds the same full path from it.
			string name = VarExpander.ExpandVars(testDef.Name);
			string fullPath = Path.Combine(folder, name);
			VFFileResult result = new VFFileResult();
			result.Name = name;
			result.InstallNames = testDef.InstallNames;
			result.TestsRequested = testDef.TestType;

			// Existence is tested first; for a missing file the result returns with Missing status
			// and without version, timestamp or hash data.
			if ((testDef.TestType & VFFileTestType.FileExists) == VFFileTestType.FileExists) {

				if (!PerformTest(VFFileTestType.FileExists, folder, testDef, result)) return result;
			}

			//Do some housekeeping stuff
			result.Version = FileVersionInfo.GetVersionInfo(fullPath).FileVersion;
			// Version and last-write time are recorded for every file that gets this far, whether
			// or not the date or hash tests were requested.
			FileInfo localFileInfo = new FileInfo(fullPath);
			// The UTC last-write time goes through file-time form, the same conversion PerformTest
			// uses, so both hold the same instant.
			result.ModifiedDttm = SelralinDateTime.FromFileTimeUtc(localFileInfo.LastWriteTimeUtc.ToFileTimeUtc());

			// The date and hash tests run independently when requested, and each sets its own
			// flags on the result.
			if ((testDef.TestType & VFFileTestType.ModifiedDttm) == VFFileTestType.ModifiedDttm)
				PerformTest(VFFileTestType.ModifiedDttm, folder, testDef, result);

			if ((testDef.TestType & VFFileTestType.HashCompare) == VFFileTestType.HashCompare)
				PerformTest(VFFileTestType.HashCompare, folder, testDef, result);

			return result;
		}

		/// <summary>
		/// Writes the decrypted text beside the source as &lt;name&gt;.decrypted.txt, overwriting
		/// any earlier copy; the source file is left untouched.
		/// </summary>
		private static void DecryptFile(string fileName) {
			using (StreamReader sr = File.OpenText(fileName)) {
				string decrypted = Crypto.Decrypt(sr.ReadToEnd());
				File.WriteAllText(fileName + ".decrypted.txt", decrypted);
			}
		}

		/// <summary>
		/// Generates the hash value for a given file.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="fullPath">The full path.</param>
		/// <returns></returns>
		private static Crc GenerateHash(string fileName, string fullPath) {
			// Nested verify files result does not change and we cannot tell in the future whether it was generated on 
			// install or during hotfix. So we will remove its entry from manifest file.
			if (fileName.EndsWith("." + ManifestFileExtension, StringComparison.InvariantCultureIgnoreCase)) {
				// A nested manifest is hashed in parsed form so that removing its IQ folder entry
				// keeps the hash stable; when no such entry exists, control falls through and null
				// is returned.
				var manifest = new VFManifest(fullPath, EncryptionEnabled);

				VFFolderTestDefinition folderVFResult = manifest.Folders.FirstOrDefault(f => f.Name.Equals(@"[INSTALLDIR]\IQ", StringComparison.InvariantCultureIgnoreCase));
				if (folderVFResult != null) {
					manifest.Folders.Remove(folderVFResult);
					// The hash covers the XML as ToXml writes it, not the stored file bytes, so it
					// depends on manifest content rather than on how the file is stored.
					return Crc.GenerateFromString(manifest.ToXml());
				}
			}
			else {
				// Every other file is hashed from its contents at fullPath.
				return Crc.Generate(fullPath);
			}

			return null;
		}

		/// <summary>
		/// Merges the Folder tests/data from a manifest object into a master collection object.
		/// </summary>
		/// <param name="mergedManifest">Master merged manifest object.</param>
		/// <param name="manifest">Manifest object to be merged.</param>
		private static void MergeFolders(MergedManifestCollection mergedManifest, VFManifest manifest) {
			string mergedFolderName;
			FolderInfo info;
			foreach (VFFolderTestDefinition folder in manifest.Folders) {
				// The dictionary uses the default case-sensitive comparer, so folder names are
				// matched ignoring case by scanning the keys; the first manifest's spelling
				// becomes the key.
				mergedFolderName = mergedManifest.Keys.FirstOrDefault(f => f.Equals(folder.Name, StringComparison.InvariantCultureIgnoreCase));
				// One FolderInfo per manifest keeps that manifest's stored folder hash, so
				// AnalyzeMergedManifest can check a shared folder once for each owner.
				info = new FolderInfo {InstallName = manifest.InstallName, HashValue = folder.HashValue, Status = folder.Status};

				if (mergedFolderName == null) {
					mergedFolderName = folder.Name;
					mergedManifest[mergedFolderName] = new MergedFolderCollection();
					mergedManifest[mergedFolderName].Info = new List<FolderInfo> {info};
				}
				else {
					mergedManifest[mergedFolderName].Info.Add(info);
				}

				// Example: if two manifests both list a.dll under [INSTALLDIR]\bin, the first
				// definition stays in the collection with both install names in InstallNames, and
				// the second, including its hash and test flags, is dropped.
				foreach (VFFileTestDefinition file in folder.Files) {
					string mergedFileName = mergedManifest[mergedFolderName].Keys.FirstOrDefault(f => f.Equals(file.Name, StringComparison.InvariantCultureIgnoreCase));

					// If the file entry doesn't exist in this manifest object, create it
					if (mergedFileName == null) {
						mergedFileName = file.Name;

						// Add this installname to the installnames collection
						file.InstallNames.Add(manifest.InstallName);
						mergedManifest[mergedFolderName][mergedFileName] = file;
					}
					else {
						// File already exists but is in another manifest.
						// Add the installname to the installnames collection and drop this file's object
						VFFileTestDefinition existingFile = mergedManifest[mergedFolderName][mergedFileName];
						existingFile.InstallNames.Add(manifest.InstallName);
					}
				}

				// Sort list?
				List<VFFileTestDefinition> sortedFiles = folder.Files.OrderBy(file => file.Name).ToList();
				folder.Files = new BindingList<VFFileTestDefinition>(sortedFiles);
			}

			// Sort list?
			List<VFFolderTestDefinition> sortedFolders = manifest.Folders.OrderBy(folder => folder.Name).ToList();
			// Folders are reordered the same way once all of them have been merged.
			manifest.Folders = new BindingList<VFFolderTestDefinition>(sortedFolders);
		}

		/// <summary>
		/// Merges the Prerequisites from a manifest object into a master collection object.
		/// </summary>
		/// <param name="mergedManifest">Master merged manifest object.</param>
		/// <param name="manifest">Manifest object to be merged.</param>
		private static void MergePrerequisites(MergedManifestCollection mergedManifest, VFManifest manifest) {
			XNamespace ns = Constants.DeploymentXmlNamespace;
			XElement mergedPrereqs = new XElement(ns + "Prerequisites");
			List<IPrerequisiteCheck> mergedChecks = new List<IPrerequisiteCheck>();

			if (manifest.PrerequisiteChecks == null) return;

			// The first manifest that brings prerequisites is taken as is; each later manifest is
			// combined with what has been merged so far.
			if (mergedManifest.PrerequisiteChecks != null) {
				// XElement uses reference equality, so Union keeps every check element from both
				// sides, even ones with equal content.
				IEnumerable<XElement> checks = manifest.PrerequisiteChecks.Elements(ns + "check").Union(mergedManifest.PrerequisiteChecks.Elements(ns + "check"));
				// Every check element must carry a name attribute, since Value is read without a
				// null test.
				IEnumerable<string> checkNames = checks.Select(p => p.Attribute("name").Value);

				IPrerequisiteCheck manifestCheck;
				IEnumerable<IPrerequisiteCheck> prereqs;
				// For each distinct name, a fresh check merges all parsed checkers of that name,
				// and the outcomes are unioned into the list; for example, two manifests that each
				// have a check named disk lead to one Merge call over both elements.
				foreach (string name in checkNames.Distinct()) {
					manifestCheck = PrereqRunner.CreatePrerequisiteCheck(name);
					prereqs = (from p in checks
						where p.Attribute("name").Value == name
						select PrereqRunner.GetPrequisiteChecker(name, p));

					mergedChecks = mergedChecks.Union(manifestCheck.Merge(prereqs)).ToList();
				}

				// The rebuilt element holds only merged checks, each written back through ToXml,
				// grouped by name in the order names were first seen.
				mergedPrereqs.Add(from p in mergedChecks
								  select p.ToXml());
			}
			else {
				// When nothing was merged before, the manifest's element becomes
				// the merged value by reference.
				mergedPrereqs = manifest.PrerequisiteChecks;
			}

			mergedManifest.PrerequisiteChecks = mergedPrereqs;
		}

		/// <summary>
		/// Performs the specified test against the file.
		/// </summary>
		/// <param name="testType">Type of test to perform.</param>
		/// <param name="folder">The folder.</param>
		/// <param name="testDef">The test def.</param>
		/// <param name="result">The result.</param>
		/// <returns>true if the test passed, false otherwise.</returns>
		/// <exception cref="ArgumentException">For modified date time or hash tests, if the manifest test data does
		/// not include the comparison value.</exception>
		private static bool PerformTest(VFFileTestType testType, string folder, VFFileTestDefinition testDef, VFFileResult result) {
			// Uses the expanded result.Name rather than testDef.Name, so the path matches the one
			// AnalyzeFile used.
			string fullPath = Path.Combine(folder, result.Name);
			// Performed is flagged before the outcome is known and Passed only at the end, which
			// is how GetTestResult tells Skipped, Failed and Passed apart.
			result.TestsPerformed |= testType;

			switch (testType) {
				case VFFileTestType.FileExists:
					if (!File.Exists(fullPath)) {
						result.Status = VFFileResult.FileStatus.NotFound;
						return false;
					}
					break;

				case VFFileTestType.HashCompare:
					if (testDef.HashValue == null)
						throw new ArgumentException("Hash value is null within manifest for file: " + fullPath);

					// Parses the stored value and hashes the file now; GenerateHash gets the
					// unexpanded manifest name, which it only checks for the manifest extension.
					Crc expectedHash = Crc.Parse(testDef.HashValue);
					Crc actualHash = GenerateHash(testDef.Name, fullPath);
					// A null actual hash leaves result.HashValue unset and is compared as null
					// against the expected value.
					if (actualHash != null)
						result.HashValue = actualHash.ToString();
					if (actualHash != expectedHash) {
						result.Status = VFFileResult.FileStatus.Changed;
						return false;
					}
					break;

				case VFFileTestType.ModifiedDttm:
					if (testDef.ModDttm == null)
						throw new ArgumentException("Modified date time value is null within manifest for file: " + fullPath);

					FileInfo localFileInfo = new FileInfo(fullPath);
					SelralinDateTime localTime = SelralinDateTime.FromFileTimeUtc(localFileInfo.LastWriteTimeUtc.ToFileTimeUtc());
					var diff = Math.Abs((localTime - testDef.ModDttm).Ticks);
	
					// Only the expected time is stored here; AnalyzeFile has already stored the
					// actual time.
					result.ExpectedDttm = testDef.ModDttm;
					if (diff > DateTimeTolerance.Ticks) {
						result.Status = VFFileResult.FileStatus.Changed;
						return false;
					}
					break;
			}

			result.TestsPassed |= testType;

			return true;
		}

		/// <summary>
		/// Reports the verify files metric.
		/// </summary>
		/// <param name="elapsed">TimeSpan from start to end of Verify Files analysis.</param>
		/// <param name="results">Verify Files result object.</param>
		private static void ReportVerifyFilesMetric(TimeSpan elapsed, VFResult results) {
			// LogFun is disposed on every path, and the catch keeps any metric error, such as a
			// failed decrypt or a missing result file, from changing the run's outcome.
			using (var logFun = new LogFun()) {

				try {
					var metric = new Metric();
					// Elapsed time is stored in ticks of 100 ns, so 2.5 seconds is 25,000,000.
					metric.ElapsedTime = elapsed.Ticks;
					metric.LogArea = Constants.LogArea;
					metric.SubArea = "IQ";
					metric.Name = ResultFileExtension;
					// Success reflects the final status, after GenerateSummaryAndSave recounted
					// the files.
					metric.Success = results.Status == VFStatus.Pass;

					// Decrypt Verify Files Results before attaching
					var decryptedFile = results.Filename + ".decrypted.txt";
					DecryptFile(results.Filename);
					metric.AddAttachment(decryptedFile);
					// The plain copy is deleted right after it is attached, so on success only the
					// encrypted result stays on disk; if AddAttachment throws, the copy remains.
					File.Delete(decryptedFile); // Clean up

					// Report the metric
					MetricsLoggerFactory.Report(metric);
				}
				catch (Exception ex) {
					Logger.Debug("Failed to report metric: " + ex);
				}
			}  // end: using(LogFun...
		} 

		/// <summary>
		/// Calculates the results of the verify files analysis.
		/// </summary>
		/// <param name="mergedManifest">The manifests to analyze.</param>
		/// <param name="results">The results.</param>
		private void AnalyzeMergedManifest(MergedManifestCollection mergedManifest, VFResult results) {
			// Prerequisites run before any file test, and their summaries go into the results
			// whatever the file outcome.
			XElement prereqChecks = mergedManifest.PrerequisiteChecks;
			if (prereqChecks != null) {
				IEnumerable<PrereqCheckSummary> checkResults = PrereqRunner.RunAllChecks(prereqChecks);
				results.PrereqResults = checkResults.ToList();
			}

			// A fresh registrar supplies the base installation type stamped on every folder
			// result.
			InstallationRegistrar dataReader = new InstallationRegistrar();
			string installationType = dataReader.BaseType;

			foreach (var folder in mergedManifest) {
				// Folders with no file entries produce no folder result at all.
				if (folder.Value != null && folder.Value.Count == 0) {
					continue;
				}

				VFFolderResult folderResult = new VFFolderResult();
				// Keys hold variables such as [INSTALLDIR]; they are expanded here, at analysis
				// time, with the current reader.
				string folderName = VarExpander.ExpandVars(folder.Key);
				folderResult.Name = folderName;
				folderResult.Type = installationType;
				bool testSuccess = true;
				foreach (var file in folder.Value.Values) {
					VFFileResult fileResult = AnalyzeFile(folderName, file);

					// Handlers run synchronously on this thread for every file, before any failure
					// handling.
					if (fileTested != null) fileTested(this, new FileTestedEventArgs(fileResult, folderResult.Name));

					if (fileResult.Status != VFFileResult.FileStatus.Pass) {
						testSuccess = false;

						if (fileFailed != null) {
							// Any failure other than a hash mismatch is reported to handlers as
							// Missing.
							FileFailedEventArgs.ErrorReason reason = FileFailedEventArgs.ErrorReason.FileNotFound;
							if (fileResult.Status == VFFileResult.FileStatus.Changed)
								reason = FileFailedEventArgs.ErrorReason.HashValueMismatch;

							fileFailed(this, new FileFailedEventArgs(reason, fileResult.Name, null));
						}
					}

					folderResult.Files.Add(fileResult);
				}

				// Checksums are computed only when every file in the folder passed; otherwise the
				// folder is marked HashValDoesNotMatch without one.
				if (testSuccess) {
					// A folder owned by one manifest is checked against its single stored hash; an
					// empty stored hash becomes null, so it matches only when the computed
					// checksum is null too.
					if (folder.Value.Info != null && folder.Value.Info.Count == 1) {
						Crc folderHash = ManifestUtil.GetFolderCheckSum(folderResult);
						Crc expectedFolderHash = string.IsNullOrEmpty(folder.Value.Info[0].HashValue)
							? null
							: Crc.Parse(folder.Value.Info[0].HashValue);

						if (folderHash != null)
							folderResult.HashValue = folderHash.ToString();
						if (folderHash != expectedFolderHash)
							folderResult.Status = VFFileResult.FileStatus.Changed;
					}
					else {
						// A shared folder is checked once per owning install, each checksum
						// limited to that install's files; the first mismatch marks the folder and
						// ends the loop.
						string mergedHashValue = string.Empty;
						foreach (var item in folder.Value.Info) {
							Crc actualFolderHash = ManifestUtil.GetFolderCheckSum(folderResult, item.InstallName);
							Crc expectedFolderHash = string.IsNullOrEmpty(item.HashValue) ? null : Crc.Parse(item.HashValue);

							if (actualFolderHash != null) {
								folderResult.HashValue = actualFolderHash.ToString();
								mergedHashValue += actualFolderHash.ToString();
							}

							if (actualFolderHash != expectedFolderHash) {
								folderResult.Status = VFFileResult.FileStatus.Changed;
								break;
							}
						}

						if (folderResult.Status == VFFileResult.FileStatus.Pass) {
							// Example: per-install checksums h1 and h2 give a folder hash equal to
							// the CRC of the string h1+h2, which replaces the last per-install
							// value set in the loop.
							Crc mergedHash = Crc.GenerateFromString(mergedHashValue);
							if (mergedHash != null)
								folderResult.HashValue = mergedHash.ToString();
						}
					}

					//We don't verify hash value or modified time of help files because these file are not updated for the hotfixes.
					if (folderName.EndsWith(@"Server\web\help"))
						folderResult.Status = VFFileResult.FileStatus.Pass;
				}
				else
					folderResult.Status = VFFileResult.FileStatus.Changed;

				results.Results.Add(folderResult);
			}
		}

		/// <summary>
		/// Finds the manifests based on the install type specified.
		/// </summary>
		/// <param name="type">The install type.</param>
		/// <returns>List of fully qualified paths to the manifests.</returns>
		private List<string> FindManifests(InstallType type, out List<string> names) {
			// Unlike the public overload, names lists every expected manifest file name even when
			// the file is missing, while the returned list holds only existing paths; RunISSVF
			// uses only the names.
			var result = new List<string>();
			names = new List<string>();

			InstallDataReader = new InstallationRegistrar();
			// Only installed items of the requested install type are kept.
			var installedTypes = InstallDataReader.InstalledItems.Where(x=>x.InstallType==type);

			if (installedTypes != null) {
				Logger.Debug("Found {0} installations to verify:", installedTypes.Count());
				foreach (InstalledItem item in installedTypes) {
					Logger.Debug("    {0}", item.DisplayName);
				}

				foreach (InstalledItem item in installedTypes) {

					string fileName = string.Format("{0}.{1}", item.InstallName, ManifestFileExtension);
					string fullPath = Path.Combine(InstallDataReader.IQPath, fileName);
					names.Add(fileName);

					if (!File.Exists(fullPath)) {
						Logger.Error("ERROR: Manifest file not found: " + fullPath);
						continue;
					}

					result.Add(fullPath);
				}
			}

			return result;
		}

		/// <summary>
		/// Merges the manifests listed.
		/// </summary>
		/// <param name="manifestFiles">List containing fully qualified manifests file paths</param>
		/// <param name="result">Verify Files result object.</param>
		/// <returns></returns>
		private MergedManifestCollection GenerateMergedManifest(List<string> manifestFiles, VFResult result) {
			// Loads the caller's paths, decrypting when EncryptionEnabled is set, records each
			// manifest in InstalledItemsTable with its display name and version, then merges
			// prerequisites and folders, in list order.
			MergedManifestCollection mergedManifest = new MergedManifestCollection();
			VFManifest currentManifest;
			string installdisplay;
			foreach (string filepath in manifestFiles) {
				currentManifest = new VFManifest(filepath, EncryptionEnabled);
				// Known raw display names are mapped to resource text; any other name is used
				// unchanged.
				installdisplay = _installedItemsMapping.ContainsKey(currentManifest.InstallNameDisplay) ?
				                 _installedItemsMapping[currentManifest.InstallNameDisplay] :
				                 currentManifest.InstallNameDisplay;
				result.InstalledItemsTable.Add(currentManifest.InstallName,
				                               new Tuple<string, string>(installdisplay, currentManifest.VersionNumber));

				if (saveResultsDecrypted) {
					//Save plain version of actual manifest to a file for the sake of future Assert in running Automation tests
					currentManifest.Save((filepath + "-plain"), false); 
					currentManifest.Filename = filepath; //Save method changes the Filename property to include '-plain' prefix
				}
				
				MergePrerequisites(mergedManifest, currentManifest);
				MergeFolders(mergedManifest, currentManifest);
			}

			return mergedManifest;
		}

		/// <summary>
		/// Loads the manifests and merges all the data they contain into one collection object.
		/// </summary>
		/// <param name="results">The Verify Files result object.</param>
		/// <returns>A collection object containing the merged data from all manifests.</returns>
		private MergedManifestCollection GenerateMergedManifest(VFResult results) {
			// Finds manifests through FindManifests, which also replaces the reader, then loads
			// and merges them exactly as the list-based overload does.
			MergedManifestCollection mergedManifest = new MergedManifestCollection();

			List<string> manifestFiles = FindManifests();
			string installdisplay;
			foreach (string filepath in manifestFiles) {
				var manifest = new VFManifest(filepath, EncryptionEnabled);
				installdisplay = _installedItemsMapping.ContainsKey(manifest.InstallNameDisplay) ?
				                 _installedItemsMapping[manifest.InstallNameDisplay] :
				                 manifest.InstallNameDisplay;
				results.InstalledItemsTable.Add(manifest.InstallName, new Tuple<string, string>(installdisplay, manifest.VersionNumber));
				if (saveResultsDecrypted) {
					//Save plain version of actual manifest to a file for the sake of future Assert in running Automation tests
					manifest.Save((filepath + "-plain"), false);
					manifest.Filename = filepath; //Save method changes the Filename property to include '-plain' prefix
				}

				MergePrerequisites(mergedManifest, manifest);
				MergeFolders(mergedManifest, manifest);
			}

			return mergedManifest;
		}

		/// <summary>
		/// Generates file name for the results file.
		/// </summary>
		/// <param name="date">The date and time of the results.</param>
		/// <returns>The file name where the results file should be stored.</returns>
		private string GenerateResultFilename(SelralinDateTime date) {
			// With an empty IQPath the result would be written relative to the working directory,
			// so it is rejected up front.
			if (string.IsNullOrEmpty(InstallDataReader.IQPath)) throw new InvalidDataException("Could not find path to IQ result files.  Verify InstallDir is set correctly.");

			// Example: on machine LAB01 at 09:05 the stem is LAB01_, then the four-digit year and
			// two-digit month and day, then _0905.
			string file = string.Format("{0}_{1:d4}{2:d2}{3:d2}_{4:d2}{5:d2}", Environment.MachineName, date.Year, date.Month, date.Day, date.Hour, date.Minute);
			file = Path.Combine(InstallDataReader.IQPath, file);
			string newFile = file;
			int ndx = 0;
			// If that name is taken, the suffixes (0), (1) and so on are tried on the original
			// stem until a free .VFResult name is found, so reports from the same minute never
			// overwrite each other.
			while (File.Exists(string.Format("{0}.{1}", newFile, ResultFileExtension))) {
				newFile = string.Format("{0}({1})", file, ndx++);
			}

			return string.Format("{0}.{1}", newFile, ResultFileExtension);
		}

		/// <summary>
		/// Generates the summary and save the results object to the local disk.
		/// </summary>
		/// <param name="results">The results object.</param>
		private void GenerateSummaryAndSave(VFResult results) {
			// A run already marked Failed keeps its summary; otherwise the status is recomputed
			// from file counts alone.
			if (results.Status != VFStatus.Error) {
				int fileCount = 0;
				int fileCountPassed = 0;
				int folderCount = 0;
				int folderCountPassed = 0;

				folderCount = results.Results.Count;
				folderCountPassed = results.Results.Count(folder => folder.Status == VFFileResult.FileStatus.Pass);
				Logger.Debug("{0} of {1} folders passed", folderCountPassed, folderCount);
				// Folder checksum mismatches are logged here but do not change the status.
				if (folderCount != folderCountPassed) {
					foreach (var failedFolder in results.Results.Where(folder => folder.Status != VFFileResult.FileStatus.Pass)) {
						Logger.Debug("Checksum mismatch on folder {0}", failedFolder.Name);
					}
				}

				foreach (VFFolderResult folder in results.Results) {
					fileCount += folder.Files.Count;
					fileCountPassed += folder.Files.Count(file => file.Status == VFFileResult.FileStatus.Pass);
				}

				// Example: 118 of 120 files passing gives Failed with counts 118 and 120; a run
				// with no files counts 0 of 0 and gives Success.
				if (fileCountPassed == fileCount) {
					results.Status = VFStatus.Pass;
					results.Summary = string.Format(Resource.ExecuteVerifyFilesAnalysis_SuccessStatus, fileCountPassed, fileCount);
					results.Recommendations = Resource.VFResult_Recommendation_Success;
				}
				else {
					results.Status = VFStatus.Error;
					results.Summary = string.Format(Resource.ExecuteVerifyFilesAnalysis_ErrorStatus, fileCountPassed, fileCount);
					results.Recommendations = Resource.VFResult_Recommendation_Error + Environment.NewLine + Resource.VFResult_Recommendation_SupplText;
				}
			}

			// The results are saved whatever the status, and the progress event fires once, with
			// the summary, after the save.
			SaveResultsFile(results);

			if (progress != null) progress(this, new ProgressEventArgs(1, results.Summary, 1));
		}

		/// <summary>
		/// Reads Database configuration data from registry
		/// </summary>
		/// <returns>
		/// <see cref="VFDatabaseInfo"/>
		/// </returns>
		private VFDatabaseInfo GetDatabaseInfo() {
			VFDatabaseInfo databaseInfo = new VFDatabaseInfo();
			databaseInfo.IsLocal = InstallDataReader.DbIsLocal;

			// For a remote database only IsLocal is filled in; name, type, storage path and
			// version stay unset.
			if (databaseInfo.IsLocal) {
				databaseInfo.DbName = InstallDataReader.DbName;
				databaseInfo.DbType = InstallDataReader.DbType;
				databaseInfo.StorageLocation = InstallDataReader.DbHomePath;
				databaseInfo.OracleVersion = DatabaseUtils.GetOracleVersion();
			}

			return databaseInfo;
		}

		private void HotfixManifest(VFManifest manifest, VFManifestHotfix hotfix) {

			// The hotfix is saved and the manifest reloaded from its own file before the IQ folder
			// entries are refreshed, so those entries are checked against the files as they now
			// stand.
			manifest.Hotfix(hotfix);
			manifest.Save(EncryptionEnabled);
			var filename = manifest.Filename;
			manifest.Load(filename, EncryptionEnabled);
			ManifestUpdater updater = new ManifestUpdater();

			VFFolderTestDefinition folder =
				   manifest.Folders.FirstOrDefault(f => f.Name.Equals(@"[INSTALLDIR]\IQ", StringComparison.InvariantCultureIgnoreCase));
			if (folder != null) {
				bool changesDetected = false;
				foreach (var file in folder.Files) {
					if (file.Name.EndsWith(".VFManifest", StringComparison.InvariantCultureIgnoreCase)) {
						// Each nested manifest entry is pointed at IQPath, so ManifestUpdater
						// works on the manifest files in this install's IQ folder.
						file.SourceDir = InstallDataReader.IQPath;
						updater.UpdateManifestFile(file);

						// Refresh control entries?
						folder.Files.ResetItem(folder.Files.IndexOf(file));

						changesDetected = true;
					}
				}

				// The second save happens only when the IQ folder held at least one nested
				// manifest entry.
				if (changesDetected)
					manifest.Save(filename, EncryptionEnabled);
			}
		}

		/// <summary>
		/// Detects whether MSMQ is installed
		/// </summary>
		/// <returns>boolean</returns>
		private bool IsMSMQInstalled() {
			// Returns true only when the MSMQ service key exists and the .NET 3.5 setup key has an
			// SP value of 1 or more; a missing key or value, or a SecurityException while opening
			// keys, gives false.
			const string msmqSubString = @"SYSTEM\CurrentControlSet\Services\MSMQ";
			const string dotnetSubString = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";
			const string spValueName = "SP";

			using (RegistryKey rootKey = Registry.LocalMachine) {
				try {
					using (RegistryKey msmqRegKey = rootKey.OpenSubKey(msmqSubString, false)) {
						if (msmqRegKey != null) {
							using (RegistryKey netRegKey = rootKey.OpenSubKey(dotnetSubString, false)) {
								if (netRegKey == null) return false;

								object sValue = netRegKey.GetValue(spValueName);
								if (sValue != null) {
									string spValue = Convert.ToString(sValue);
									// SP is normally a DWORD; Convert.ToInt32 also accepts a
									// numeric string and throws on anything else.
									return Convert.ToInt32(sValue) >= 1;
								}
								Logger.Warn("Value {0}\\{1}\\{2} does not exist", rootKey, dotnetSubString, spValueName);

								return false;
							}
						}
						else {
							Logger.Error("MSMQ is not installed (registry check  {0}\\{1})", rootKey, msmqSubString);
							return false;
						}
					}
				}
				catch (System.Security.SecurityException ex) {
					Logger.Warn("Key {0}\\{1} is not accessible. {2}", rootKey, msmqSubString, ex.ToString());
					return false;
				}
			}
		}

		/// <summary>
		/// Loads all the manifest data into a list object.
		/// </summary>
		/// <param name="manifestFiles">List containing fully qualified manifests file paths</param>
		/// <returns>A list object containing all the manifest data.</returns>
		private List<VFManifest> LoadManifests(List<string> manifestFiles) {
			// Loads without merging, one object per file in input order, so each manifest keeps
			// its own Filename for the saves in HotfixManifest.
			var manifests = new List<VFManifest>();
			foreach (var filepath in manifestFiles) {
				var manifest = new VFManifest(filepath, EncryptionEnabled);
				if (saveResultsDecrypted) {
					//Save plain version of actual manifest to a file for the sake of future Assert in running Automation tests
					manifest.Save(filepath + "-plain", false);
					manifest.Filename = filepath; //Save method changes the Filename property to include '-plain' prefix	
				}
				
				manifests.Add(manifest);
			}

			return manifests;
		}

		/// <summary>
		/// Loads the result data from a file.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <returns>A result object of type VerifyFilesResult</returns>
		/// <exception cref="InvalidDataException">When the specified file is not a valid result file.</exception>
		private VFResult LoadResultFile(string filename) {
			// Any failure while reading or decrypting, not only a format error, is rethrown as
			// InvalidDataException with the original as inner exception.
			try {
				VFResult results = new VFResult(filename, EncryptionEnabled);
				return results;
			}
			catch (Exception ex) {
				throw new InvalidDataException(string.Format("Invalid Verify Files Result file format: {0}", filename), ex);
			}
		}

		/// <summary>
		/// Reads installation related info and returns it as object
		/// </summary>
		/// <returns></returns>
		private VFInstallationInfo ReadInstallationInfo() {
			// GetDeviceMetaData reads the database info itself as well, so the database details
			// are gathered twice per run.
			return new VFInstallationInfo {
				                              DeviceInfo = GetDeviceMetaData(), DatabaseInfo = GetDatabaseInfo()
			                              };
		}

		/// <summary>
		/// Executes verify files from InstallShield
		/// </summary>
		/// <param name="reasonMessage"></param>
		private void RunISSVF(string reasonMessage) {
			// The local run has already saved its own result file and reported its metric before
			// the server part begins.
			VFResult results = RunVerifyFiles(reasonMessage, null);

			InstallationRegistrar dataReader = new InstallationRegistrar();
			// Everything after the local run happens only on an LND server; elsewhere the local
			// result file is the only output.
			if (dataReader.IsLNDServer) {
				VFASInstallationInfo asInfo = new VFASInstallationInfo();
				asInfo.DeviceLocation = ASDeviceLocation;

				// Get open file names and save them so IService knows which manifests to look at.
				List<string> openFilenames;
				// Only the expected manifest names are sent to the server; the local paths this
				// returns are ignored.
				FindManifests(InstallType.InstrumentDriver, out openFilenames);
				// With no instrument-device manifests the server is not called, and asInfo carries
				// only the device location.
				if (openFilenames.Count > 0) {
					try {
						IDeploymentRepository repository = Factory.CreateRepositoryChannel;
						VFResult repositoryResult = repository.RunVerifyFiles(reasonMessage, openFilenames);
						asInfo.InstalledItemsTable = repositoryResult.InstalledItemsTable;
						results.Results.AddRange(repositoryResult.Results);
					}
					finally {
						// The channel is closed even when the remote call throws; that exception
						// then leaves RunISSVF and the combined results are not saved.
						Factory.CloseIQChannel();
					}
				}

				results.ASInstallationInfo = asInfo;
				// Saving again with the same ReportDttm recounts the files, now including the
				// server's results, and takes a (0)-suffixed name if the first save used that
				// minute's plain name.
				GenerateSummaryAndSave(results);
			}
		}

		/// <summary>
		/// Runs all verify files tests.
		/// </summary>
		/// <param name="reasonMessage">The reason verify files is running.</param>
		/// <returns>A result object containing the results.</returns>
		private VFResult RunVerifyFiles(string reasonMessage, List<string> manifests) {
			// The start time is used only for the metric's elapsed value.
			DateTime start = DateTime.Now;
			// Status starts as Success, so GenerateSummaryAndSave recounts the files unless a step
			// below marks the run Failed.
			VFResult results = new VFResult {
				                                Performer = Performer,
				                                ReportDttm = SelralinDateTime.Now,
				                                Reason = reasonMessage,
				                                ReportId = Guid.NewGuid(),
				                                Status = VFStatus.Pass,
				                                DeviceLocation = DeviceLocation
			                                };

			try {
				results.InstallationInfo = ReadInstallationInfo();
				MergedManifestCollection mergedManifest = null;
				// Missing manifest files and missing keys are handled here with a short error
				// summary; analysis is then skipped because the status is Failed.
				try {
					if ((manifests == null) || (manifests.Count == 0))
						mergedManifest = GenerateMergedManifest(results);
					else
						mergedManifest = GenerateMergedManifest(manifests, results);
				}
				catch (FileNotFoundException ex) {
					results.Status = VFStatus.Error;
					results.Summary = Resource.VFResult_Summary_Error;
					Logger.Error(string.Format("ERROR: Could not find manifest file: {0}.", ex.FileName));
				}
				catch (KeyNotFoundException ex) {
					results.Status = VFStatus.Error;
					results.Summary = Resource.VFResult_Summary_Error;
					Logger.Error(ex.Message);
				}

				if (results.Status != VFStatus.Error) {
					AnalyzeMergedManifest(mergedManifest, results);
				}
			}
			catch (Exception ex) {
				results.Status = VFStatus.Error;
				results.Summary = Resource.VFResult_Summary_Error;
				results.Recommendations = Resource.VFResult_Recommendation_Error + Environment.NewLine + Resource.VFResult_Recommendation_SupplText;
				Logger.ReportException("Verify Files Failed: ", ex);
			}

			// Saving and metric reporting run on every path, so even a failed run leaves a result
			// file.
			GenerateSummaryAndSave(results);
			ReportVerifyFilesMetric(DateTime.Now - start, results);

			return results;
		}

		/// <summary>
		/// Saves the results to an xml file.
		/// </summary>
		/// <param name="results">The results to save.</param>
		private void SaveResultsFile(VFResult results) {
			// The name is derived once, so the plain copy sits beside the encrypted file as
			// <name>-plain.
			string filename = GenerateResultFilename(results.ReportDttm);

			//Save plain version of actual results to a file for the sake of future Assert in running Automation tests
		    if (SaveResultsDecrypted) results.Save(filename + "-plain", false);
			results.Save(filename, EncryptionEnabled);
		}

		/// <summary>
		/// Triggered when an Individual file test has completed.
		/// </summary>
		public event FileTestedEventHandler FileTested {
			// Lock-free add: reads the current delegate, builds the combined one and swaps it in
			// only if the field is unchanged; if another thread changed it in between, the loop
			// retries with the new value.
			add {
				FileTestedEventHandler compare;
				FileTestedEventHandler invocationChain;
				do {
					compare = fileTested;

					FileTestedEventHandler combined = (FileTestedEventHandler)Delegate.Combine(compare, value);

					invocationChain = Interlocked.CompareExchange<FileTestedEventHandler>(ref fileTested, combined, compare);
				} while (invocationChain != compare);
			}

			// Same retry loop; removing a handler that was never added leaves the delegate
			// unchanged.
			remove {
				FileTestedEventHandler compare;
				FileTestedEventHandler invocationChain;
				do {
					compare = fileTested;
					FileTestedEventHandler combined = (FileTestedEventHandler)Delegate.Remove(compare, value);

					invocationChain = Interlocked.CompareExchange<FileTestedEventHandler>(ref fileTested, combined, compare);
				} while (invocationChain != compare);
			}
		}

		/// <summary>
		/// Triggered when an Individual file test has failed.
		/// </summary>
		public event FileFailedEventHandler FileFailed {
			// Same compare-and-swap pattern as FileTested, applied to the failure delegate.
			add {
				FileFailedEventHandler compare;
				FileFailedEventHandler invocationChain;
				do {
					compare = fileFailed;

					FileFailedEventHandler combined = (FileFailedEventHandler)Delegate.Combine(compare, value);

					invocationChain = Interlocked.CompareExchange<FileFailedEventHandler>(ref fileFailed, combined, compare);
				} while (invocationChain != compare);
			}

			remove {
				FileFailedEventHandler compare;
				FileFailedEventHandler invocationChain;
				do {
					compare = fileFailed;
					FileFailedEventHandler combined = (FileFailedEventHandler)Delegate.Remove(compare, value);

					invocationChain = Interlocked.CompareExchange<FileFailedEventHandler>(ref fileFailed, combined, compare);
				} while (invocationChain != compare);
			}
		}

		/// <summary>
		/// Triggered when the progress has been made during Manifest verification
		/// </summary>
		public event ProgressEventHandler Progress {
			// Same compare-and-swap pattern as FileTested, applied to the progress delegate.
			add {
				ProgressEventHandler compare;
				ProgressEventHandler invocationChain;
				do {
					compare = progress;

					ProgressEventHandler combined = (ProgressEventHandler)Delegate.Combine(compare, value);

					invocationChain = Interlocked.CompareExchange<ProgressEventHandler>(ref progress, combined, compare);
				} while (invocationChain != compare);
			}

			remove {
				ProgressEventHandler compare;
				ProgressEventHandler invocationChain;
				do {
					compare = progress;
					ProgressEventHandler combined = (ProgressEventHandler)Delegate.Remove(compare, value);

					invocationChain = Interlocked.CompareExchange<ProgressEventHandler>(ref progress, combined, compare);
				} while (invocationChain != compare);
			}
		}

		public Guid DeviceId {
			get { return InstallDataReader.DeviceId; }

		}

		public bool HasVerifyFilesResults {
			get {
				string iqPath = InstallDataReader.IQPath;
				// An empty or missing IQ folder means there are no results, instead of an
				// exception.
				if (string.IsNullOrEmpty(iqPath)) return false;
				if (!Directory.Exists(iqPath)) return false;

				// Counts only encrypted result files; -plain copies do not match, because the
				// three-character prefix match of the search pattern applies only to extensions of
				// exactly three characters.
				string[] results = Directory.GetFiles(iqPath, "*." + ResultFileExtension);

				return results.Length > 0;
			}	
		}

		public string Performer {
			get { return _performer; }
			set { _performer = value; }
		}

		public string DeviceLocation {
			get { return _deviceLocation; }
			set { _deviceLocation = value; }
		}

		public string ASDeviceLocation {
			get { return _aSDeviceLocation; }
			set { _aSDeviceLocation = value; }
		}

		/// <summary>
		/// Clean up previous test results
		/// </summary>
		public void DeleteVerifyFilesResults() {
			// IQPath must exist; unlike HasVerifyFilesResults, nothing is checked before
			// Directory.GetFiles.
			string[] results = Directory.GetFiles(InstallDataReader.IQPath, "*." + ResultFileExtension);
			foreach (string item in results) {
				Logger.Info("Deleting Verify Files result: " + item);
				File.Delete(item);
			}

			// The -plain copies need their own pass, because the first pattern matches only the
			// exact extension.
			results = Directory.GetFiles(InstallDataReader.IQPath, "*.VFResult-plain");
			foreach (string item in results) {
				Logger.Info("Deleting Verify Files plain result: " + item);
				File.Delete(item);
			}
		}

		/// <summary>
		/// Finds and tests the installed files.
		/// </summary>
		/// <param name="reasonMessage">message to save with the results</param>
		public void ExecuteVerifyFilesAnalysis(string reasonMessage) {
			RunVerifyFiles(reasonMessage, null);
		}

		public void ExecuteISSVerifyFilesAnalysis(string reasonMessage) {
			// The translator culture is switched to the thread's current culture for the run and
			// set back afterwards, so result text is produced in that culture.
			string translatorCurrentCulture = Translator.CurrentCultureName;

			Translator.SetCulture(CultureInfo.CurrentCulture.Name);
			try {
				RunISSVF(reasonMessage);
			}
			finally {
				Translator.SetCulture(translatorCurrentCulture);
			}
		}

		/// <summary>
		/// Retrieves all the meta data for the device being used.
		/// </summary>
		/// <returns></returns>
		public DeviceMetaData GetDeviceMetaData() {
			DeviceMetaData metaData = new DeviceMetaData();
			metaData.UNIFIHotFixes = InstallDataReader.Hotfixes;
			metaData.EverestVersion = InstallDataReader.Version;
			metaData.DateTime = SelralinDateTime.Now;
			metaData.DeviceID = InstallDataReader.DeviceId;
			metaData.DeviceTypeID = InstallDataReader.DeviceTypeId;
			metaData.ServicePrefix = InstallDataReader.ServicePrefix;
			metaData.TimeZone = SelralinDateTime.Now.FormatTZOnly(new SelralinDateTime.FormatPolicy(false, false, true));
			WmiHelper.GetMachineDetails(metaData);
			WmiHelper.GetCpuDetails(metaData);
			WmiHelper.GetOperatingSystemDetails(metaData);
			WmiHelper.GetNetworkAdapterInfo(metaData);
			metaData.WindowsUpdates = WmiHelper.GetWindowsUpdates();
			// The serial number is set only when non-empty; otherwise the default is kept.
			if (!string.IsNullOrEmpty(InstallDataReader.SerialNumber)) metaData.SerialNumber = InstallDataReader.SerialNumber;
			metaData.UserName = Environment.UserName;
			// Keeps two components of the runtime version, such as 4.0.
			metaData.CLRVersion = Environment.Version.ToString(2);

			VFDatabaseInfo databaseInfo = GetDatabaseInfo();
			// Database details are stored twice: serialized as XML and, separately, as the version
			// string.
			metaData.OracleInfo = XmlAccessor.SerializeXml(databaseInfo);
			metaData.OracleVersion = databaseInfo.OracleVersion;

			// Free space and browser version are best effort: a failure is logged at debug level
			// and leaves both unset if the drive lookup fails, or only the version if the version
			// lookup fails.
			try {
				metaData.SystemDriveFreeSpace = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)).AvailableFreeSpace;
				metaData.IEVersion = MachineInfo.GetIeVersion();

			}catch (Exception ex) {
				Logger.Debug("Could not load some system information: " + ex.Message);
			}

			metaData.MSMQInstalled = IsMSMQInstalled();

			return metaData;
		}

		/// <summary>
		/// Returns the most recent verify files results found on disk.
		/// </summary>
		/// <returns>The most recent results object.</returns>
		/// <exception cref="InvalidDataException"> When a result file is not a valid result file.</exception>
		public VFResult GetVerifyFilesResults() {
			// Throws FileNotFoundException when the IQ folder holds no result file;
			// Directory.GetFiles throws if the folder itself is missing.
			string[] results = Directory.GetFiles(InstallDataReader.IQPath, "*." + ResultFileExtension);
			if (results.Length == 0) throw new FileNotFoundException("Could not find result files");

			// The default DateTime is the minimum value, so the first file always wins at first; a
			// later file replaces it only with a strictly newer creation time, so ties keep the
			// earlier file in enumeration order.
			DateTime date = new DateTime();
			string result = null;
			foreach (string item in results) {
				FileInfo info = new FileInfo(item);
				if (info.CreationTimeUtc > date) {
					date = info.CreationTimeUtc;
					result = item;
				}
			}

			return LoadResultFile(result);
		}

		/// <summary>
		/// Gets the xml of the most recent verify files results.
		/// </summary>
		/// <returns>String containing the raw xml of the most recent results.</returns>
		public string GetVerifyFilesResultsRaw() {
			VFResult results = GetVerifyFilesResults();
			return results.ToString();
		}

		#endregion
		#region delegates
		public delegate void FileTestedEventHandler(object sender, InstallationQualification.FileTestedEventArgs e);
		#endregion
		//..............................
		#region inner classes

		/// <summary>
		/// Used to pass information about an individual file test to event handlers.
		/// </summary>
		public class FileTestedEventArgs : EventArgs {
			#region attributes
			private readonly string _folder;
			private readonly VFFileResult _result;
			#endregion
			#region enums
			/// <summary>
			/// Values GetTestResult returns after checking, in order, whether a test was requested,
			/// performed and passed.
			/// </summary>
			public enum IndividualTestStatus {
				NotRequested = 0,
				Skipped = 1,
				Passed = 2,
				Failed = 3
			}
			#endregion
			#region constructor
			/// <summary>
			/// Initializes a new instance of the FileTestedEventArgs class.
			/// </summary>
			/// <param name="result">The result.</param>
			/// <param name="folder">The folder.</param>
			public FileTestedEventArgs(VFFileResult result, string folder) {
				_result = result;
				_folder = folder;
			}
			#endregion
			#region properties

			/// <summary>
			/// Gets the actual modified date time.
			/// </summary>
			/// <value>The actual date time.</value>
			public string ActualDttm {
				// Both timestamps come preformatted as strings from the result object.
				get { return _result.ModifiedDttm_String; }
			}

			/// <summary>
			/// Gets the DateTime test result.
			/// </summary>
			/// <value>The date time test result.</value>
			public IndividualTestStatus DateTimeTestResult {
				get { return GetTestResult(VFFileTestType.ModifiedDttm); }
			}

			/// <summary>
			/// Gets the expected modified date time.
			/// </summary>
			/// <value>The expected date time.</value>
			public string ExpectedDttm {
				get { return _result.ExpectedDttm_String; }
			}

			/// <summary>
			/// Gets the file exists test result.
			/// </summary>
			/// <value>The file exists test result.</value>
			public IndividualTestStatus FileExistsTestResult {
				get { return GetTestResult(VFFileTestType.FileExists); }
			}

			/// <summary>
			/// Gets the filename.
			/// </summary>
			/// <value>The filename.</value>
			public string Filename {
				get { return _result.Name; }
			}

			/// <summary>
			/// Gets the foldername.
			/// </summary>
			/// <value>The foldername.</value>
			public string Foldername {
				get { return _folder; }
			}

			/// <summary>
			/// Gets the hash test result.
			/// </summary>
			/// <value>The hash test result.</value>
			public IndividualTestStatus HashTestResult {
				get { return GetTestResult(VFFileTestType.HashCompare); }
			}

			/// <summary>
			/// Gets the status.
			/// </summary>
			/// <value>The status.</value>
			public VFFileResult.FileStatus Status {
				get { return _result.Status; }
			}
			#endregion
			#region methods
			/// <summary>
			/// Determines what the individual test results were.
			/// </summary>
			/// <param name="testType">Type of the test to check.</param>
			/// <returns></returns>
			private IndividualTestStatus GetTestResult(VFFileTestType testType) {
				// Example: with Exists and Hash requested and the file missing, only Exists was
				// performed, so Hash is Skipped and Exists is Failed.
				if ((_result.TestsRequested & testType) != testType) return IndividualTestStatus.NotRequested;
				if ((_result.TestsPerformed & testType) != testType) return IndividualTestStatus.Skipped;
				if ((_result.TestsPassed & testType) != testType) return IndividualTestStatus.Failed;
				return IndividualTestStatus.Passed;
			}
			#endregion
			// -------------------------
		}
		#endregion
		// ..............................
		#region private types
		private class MergedFolderCollection : Dictionary<string, VFFileTestDefinition> {
			/// <summary>
			/// One FolderInfo per manifest that lists this folder, in merge order; the dictionary
			/// keys are unexpanded file names.
			/// </summary>
			public List<FolderInfo> Info { get; set; }
		}

		/// <summary>
		/// Per-manifest record of a folder, used to check the folder checksum once for each owning
		/// install.
		/// </summary>
		private class FolderInfo {
			public string HashValue { get; set; }
			public string InstallName { get; set; }
			public VFFileResult.FileStatus Status { get; set; }
		}
		/// <summary>
		/// Keys are unexpanded folder names as first seen, matched ignoring case by MergeFolders;
		/// PrerequisiteChecks holds the merged check element, or null if no manifest so far had
		/// one.
		/// </summary>
		private class MergedManifestCollection : Dictionary<string, MergedFolderCollection> {
			public XElement PrerequisiteChecks { get; set; }
		}

		#endregion
	}
}
