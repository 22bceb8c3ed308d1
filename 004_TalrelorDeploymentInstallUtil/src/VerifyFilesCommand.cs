/*
 * Implements the VerifyFiles command, dispatching on the second unnamed argument. The options are:
 * run file verification or prerequisite checks through VerifyFilesAdmin, update manifests for a
 * hotfix, encrypt or decrypt a file with Crypto, convert a manifest to a text catalog, print a
 * file's checksum, or refresh manifest entries from a hotfix file. IsCommandLineOptionsValid fixes
 * how many unnamed arguments each option needs, and DoCommand reads those positions directly.
 * DoCommand returns -1 only for an unknown option or an exception, and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Talrelor.Deployment.IQ;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;
using Talrelor.Lib;

namespace Talrelor.Deployment.InstallUtil
{
    class VerifyFilesCommand : IInstallUtilCommand
    {
        private enum Option
        {
            Undefined,
            Run,
            RunPrerequisiteTests,
            UpdateManifests,
            Decrypt,
            Encrypt,
            GenerateCatalog,
            CheckSum,
            UpdateFiles
        }
        /// <summary>
        /// Writes the decrypted text beside the input, so results.xml produces
        /// results.xml.decrypted.txt. The input file is left unchanged.
        /// </summary>
        private void DecryptFile(string fileName)
        {
            using (var file = File.OpenText(fileName))
            {
                var decryptedContents = Crypto.Decrypt(file.ReadToEnd());
                File.WriteAllText(fileName + ".decrypted.txt", decryptedContents);
            }
        }
        /// <summary>
        /// Same pattern in reverse: the encrypted text goes to the input name plus
        /// ".encrypted.txt".
        /// </summary>
        private void EncryptFile(string fileName)
        {
            using (var file = File.OpenText(fileName))
            {
                var encryptedContents = Crypto.Encrypt(file.ReadToEnd());
                File.WriteAllText(fileName + ".encrypted.txt", encryptedContents);
            }
        }

        /// <summary>
        /// Matches the second unnamed argument against the option names, ignoring case; unknown
        /// text gives Undefined.
        /// </summary>
        Option GetOption(Args args)
        {
            if (args.UnnamedArgs.Count < 2)
                return Option.Undefined;

            var arg = args.UnnamedArgs[1];

            try
            {
                var option = (Option)Enum.Parse(typeof(Option), arg, true);
                return Enum.IsDefined(typeof(Option), option) ? option : Option.Undefined;
            }
            catch (System.ArgumentException)
            {
                return Option.Undefined;
            }
        }
        /// <summary>
        /// Applies a hotfix description to every .VFManifest file in the IQ folder. For each folder
        /// and file the hotfix names, the matching manifest entry is refreshed through
        /// ManifestUpdater, and the manifest is saved if anything matched. A missing hotfix file
        /// only shows a message box and returns.
        /// </summary>
        private void UpdatedFiles(string fileName)
        {
            if (!File.Exists(fileName))
            {
                MessageBox.Show($"Cannot find file {fileName}");
                return;
            }
            var xmlDoc = XDocument.Load(fileName);
            var ns = Constants.DeploymentXmlNamespace;
            // Only the first hotfix element is used. A document with none makes First throw, which
            // DoCommand logs and turns into -1.
            var hotfixElements = xmlDoc.Descendants(ns + "hotfix").ToList();

            var hotfix = new VFManifestHotfix(hotfixElements.First());
            var iqAdmin = new InstallationQualification();
            // Without an IQ path there are no manifests to update, so the method returns without a
            // message.
            if (string.IsNullOrWhiteSpace(iqAdmin.InstallDataReader.IQPath))
                return;
            var iqFolder = new DirectoryInfo(iqAdmin.InstallDataReader.IQPath);
            foreach (var file in iqFolder.GetFiles())
                if (file.Name.EndsWith(".VFManifest", StringComparison.InvariantCultureIgnoreCase))
                {
                    var VFManifest = new VFManifest();
                    VFManifest.Load(file.FullName, true);
                    var mu = new ManifestUpdater();
                    mu.Progress += updater_Progress;
                    var hasChange = false;

                    foreach (var manifestFolder in hotfix.FoldersToUpdate)
                    {
                        // Folder and file names are matched ignoring case. Hotfix entries with no
                        // counterpart in this manifest are skipped.
                        var manifestToUpdateFolder = VFManifest.Folders.FirstOrDefault(f => f.Name.Equals(manifestFolder.Name, StringComparison.InvariantCultureIgnoreCase));
                        if (manifestToUpdateFolder != null)
                        {
                            foreach (var manifestFile in manifestFolder.Files)
                            {
                                var manifestFileToUpdate = manifestToUpdateFolder.Files.FirstOrDefault(f => f.Name.Equals(manifestFile.Name, StringComparison.InvariantCultureIgnoreCase));
                                if (manifestFileToUpdate != null)
                                {
                                    manifestFileToUpdate.SourceDir = manifestFolder.Name;
                                    mu.UpdateManifestFile(manifestFileToUpdate);
                                    manifestToUpdateFolder.Files.ResetItem(manifestToUpdateFolder.Files.IndexOf(manifestFileToUpdate));
                                    hasChange = true;
                                }
                            }
                        }
                    }
                    if (hasChange)
                        VFManifest.Save(file.FullName, true);
                    //then also update the iq manifest
                    VFManifest.Load(file.FullName, true);
                    // The manifest is reloaded from disk after the save. Its entries for
                    // .VFManifest files under the IQ folder are then refreshed, because those
                    // manifest files may just have been rewritten. The manifest is saved again
                    // after each such entry.
                    var iqFolderItem = VFManifest.Folders.FirstOrDefault(f => f.Name.Equals(@"[INSTALLDIR]\IQ", StringComparison.InvariantCultureIgnoreCase));
                    if (iqFolderItem != null)
                    {
                        foreach (var manifestFile in iqFolderItem.Files)
                        {
                            if (manifestFile.Name.EndsWith(".VFManifest", StringComparison.InvariantCultureIgnoreCase))
                            {
                                manifestFile.SourceDir = iqFolderItem.Name;
                                mu.UpdateManifestFile(manifestFile);
                                iqFolderItem.Files.ResetItem(iqFolderItem.Files.IndexOf(manifestFile));

                                VFManifest.Save(file.FullName, true);
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Progress messages from ManifestUpdater go straight to the console.
        /// </summary>
        void updater_Progress(object sender, Interfaces.ProgressEventArgs e)
        {
            Console.WriteLine(e.Message);
        }

        public string Name
        {
            get { return "VerifyFiles"; }
        }

        public int DoCommand(Args args)
        {
            try
            {
                var vfAdmin = new VerifyFilesAdmin();

                switch (GetOption(args))
                {
                    case Option.Undefined:
                        return -1;
                    case Option.Run:
                        // Named arguments affect only whether results are saved encrypted. With
                        // none given, SaveResultsDecrypted keeps its default of false.
                        if (args.NamedArgs.Count > 0)
                        {
                            var encrypt = true;
                            string encryptValue;
                            if (args.NamedArgs.TryGetValue("ENCRYPT", out encryptValue) && !bool.TryParse(encryptValue, out encrypt))
                                encrypt = true;

                            vfAdmin.SaveResultsDecrypted = !encrypt; //if encrypt => !SaveResultsDecrypted
                        }

                       // The exit code is 0 after a completed run, whatever the failed-item count;
                       // RunVerifyFiles logs that count as passed of tested.
                       var results = vfAdmin.RunVerifyFiles("Launched via Talrelor.Deployment.InstallUtil");
                        return 0;
                    case Option.RunPrerequisiteTests:
                       // The third argument is the prerequisite XML file. Silent is false, so
                       // warnings are shown in the interactive window.
                       var passed = vfAdmin.RunPrerequisiteChecks("Launched via Talrelor.Deployment.InstallUtil", args.UnnamedArgs[2], false);
                       return 0;
                    case Option.UpdateManifests:
                        // The third and fourth arguments are the hotfix file and the hotfix id, as
                        // in the usage text.
                        vfAdmin.UpdateManifests("Launched via Talrelor.Deployment.InstallUtil", args.UnnamedArgs[2], args.UnnamedArgs[3]);
                        return 0;
                    case Option.Decrypt:
                        DecryptFile(args.UnnamedArgs[2]);                        
                        return 0;
                    case Option.Encrypt:
                        EncryptFile(args.UnnamedArgs[2]);
                        return 0;
                    case Option.GenerateCatalog:
                        // The catalog is written next to the manifest, so app.VFManifest produces
                        // app.catalog.txt.
                        ManifestConverter.ConvertManifestToCatalog(args.UnnamedArgs[2],Path.ChangeExtension(args.UnnamedArgs[2], "catalog") + ".txt");
                        return 0;
                    case Option.CheckSum:
                        var fileName = args.UnnamedArgs[2];
                        var hash = InstallationQualification.GetHashValue(fileName, fileName);
                        Console.WriteLine("CheckSum='{0}'", hash);
                        return 0;
                    case Option.UpdateFiles:
                        var hotfixFileName = args.UnnamedArgs[2];
                        UpdatedFiles(hotfixFileName);
                        return 0;
                    default:
                        throw new ArgumentOutOfRangeException();

                }
            }
            catch (Exception e)
            {
                Logger.ReportException("ERROR: Verify File execution has FAILED.", e);
                return -1;
            }
        }

        public bool IsCommandLineOptionsValid(Args args)
        {
            // Every option needs two to four unnamed arguments: the command name, the option, then
            // up to two values.
            if (args.UnnamedArgs.Count < 2 || args.UnnamedArgs.Count > 4)
                return false;

            switch (GetOption(args))
            {
                case Option.Undefined:
                    return false;
                case Option.Run:
                    // run takes no further unnamed argument; its ENCRYPT setting comes from the
                    // named arguments.
                    return args.UnnamedArgs.Count == 2;
                case Option.RunPrerequisiteTests:
                    if (args.UnnamedArgs.Count != 3)
                        return false;
                    break;
                // Each of these options takes exactly one file name as the third argument.
                case Option.Decrypt:
                case Option.Encrypt:
                case Option.CheckSum:
                case Option.UpdateFiles:
                    if (args.UnnamedArgs.Count != 3)
                        return false;
                    break;
                case Option.UpdateManifests:
                    // UpdateManifests needs both the hotfix file and the hotfix id.
                    return args.UnnamedArgs.Count == 4;
                case Option.GenerateCatalog:
                    if (args.UnnamedArgs.Count != 3)
                        return false;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();

            }
            return true;
        }

        public void DisplayUsage()
        {
            Console.WriteLine("The syntax of this command is:");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " run");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " UpdateManifests Hotfix.xml hotfixId");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " RunPrerequisiteTests prereq.xml");
            Console.WriteLine("  Talrelor.Deployment.InstallUtil " + Name + " UpdateFiles Hotfix.xml");
        }
    }
}
