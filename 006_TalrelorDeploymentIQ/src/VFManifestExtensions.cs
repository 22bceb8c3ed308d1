/*
 * Applies a hotfix to a manifest in a fixed order: folder and file removals, then file
 * replacements, then additions, then prerequisite removals and additions, and finally the hotfix
 * id is recorded in Updates. Folders are edited in a working list, which is assigned back as a new
 * BindingList at the end. Because removals run first, a file that is both removed and updated is
 * logged as not found during the update step.
 */
using System.ComponentModel;
using System.Linq;
using System;
using System.Collections.Generic;
using Talrelor.Deployment.Models;
using Talrelor.Deployment.Lib;
using System.Xml.Linq;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.IQ.Prereq;

namespace Talrelor.Deployment.IQ
{
    public static class VFManifestExtensions
    {
        public static void Hotfix(this VFManifest manifest, VFManifestHotfix hotfix)

        {
            // A List copy allows RemoveAll and Add. File edits still reach the same folder
            // objects, and Folders itself is replaced at the end.
            var folders = manifest.Folders.ToList();

            Logger.Info("Applying hotfix {0} to  manifest {1}", hotfix.Id_String, manifest.Filename);
            
            foreach (var hotfixFolder in hotfix.FoldersToRemove)
            {
                // A removal entry with no files means the whole folder goes, and every folder
                // whose name matches ignoring case is dropped.
                if (hotfixFolder.Files.Count == 0)
                {
                    Logger.Info("Removing from manifest folder "+hotfixFolder.Name);
                    folders.RemoveAll(fldr => fldr.Name.ToLowerInvariant() == hotfixFolder.Name.ToLowerInvariant());
                    continue;
                }

                var currentFolder = folders.FirstOrDefault(fldr => fldr.Name.ToLowerInvariant() == hotfixFolder.Name.ToLowerInvariant());
                if (currentFolder != null)
                {
                    List<VFFileTestDefinition> CurrentFiles = currentFolder.Files.ToList();

                    foreach (var hotfixFile in hotfixFolder.Files)
                    {
                        Logger.Info(string.Format("Removing hotfixFile {0} from {1}", hotfixFile.Name, hotfixFolder.Name));
                        CurrentFiles.RemoveAll(tf => tf.Name.ToLowerInvariant() == hotfixFile.Name.ToLowerInvariant());
                    }
                    // Names match ignoring case, and a name that is not present removes nothing,
                    // although the removal is still logged.
                    currentFolder.Files = new BindingList<VFFileTestDefinition>(CurrentFiles);
                }
                else
                {
                    Logger.Info("Folder not found in manifest "+hotfixFolder.Name);
                }

            }
           
            foreach (var hotfixFolder in hotfix.FoldersToUpdate)
            {
                for (int i = 0; i < folders.Count; i++)
                {
                    if (folders[i].Name.ToLowerInvariant() == hotfixFolder.Name.ToLowerInvariant())
                    {
                        Logger.Info("Updating folder "+hotfixFolder.Name);
                        // An update entry with files replaces each matching file at its original
                        // position, which keeps the file order. An entry with no files empties the
                        // folder but keeps it.
                        if (hotfixFolder.Files.Count > 0)
                        {
                            foreach (var hotfixFile in hotfixFolder.Files)
                            {
                                Logger.Info(string.Format("Updating hotfixFile {0} in {1}", hotfixFile.Name, hotfixFolder.Name));
                                var index = folders[i].Files.FirstOrDefault(x => x.Name.ToLowerInvariant() == hotfixFile.Name.ToLowerInvariant());
                                if (index != null)
                                {
                                    int pos = folders[i].Files.IndexOf(index);
                                    folders[i].Files.RemoveAt(pos);
                                    folders[i].Files.Insert(pos, hotfixFile);
                                }
                                else Logger.Info(string.Format("Update failed hotfixFile {0}  not found in {1}", hotfixFile.Name, hotfixFolder.Name));
                            }

                        }
                        else
                        {
                            folders[i].Files.Clear();
                        }
						
						// Only the first folder with a matching name is updated.
						break;
                    }
                }

            }
			
			 


            foreach (var hotfixFolder in hotfix.FoldersToAdd)
            {
                // Like the steps above, this lookup compares folder names ignoring case, so
                // a name that differs only in case adds its files to the existing folder.
                var currentFolder = folders.FirstOrDefault(fldr => fldr.Name.ToLowerInvariant() == hotfixFolder.Name.ToLowerInvariant());
                if (currentFolder != null)
                {
                    Logger.Info(string.Format("Adding {0} files to folder {1}", hotfixFolder.Files.Count, hotfixFolder.Name));
                    foreach (var hotfixFile in hotfixFolder.Files)
                    {
                        var existing = currentFolder.Files.FirstOrDefault(x => x.Name.ToLowerInvariant() == hotfixFile.Name.ToLowerInvariant());
                        // A file that is already present keeps its existing entry; the hotfix copy
                        // is only logged and not inserted.
                        if (existing != null)
                        {
                            Logger.Info(string.Format("File {0} exists, treating as update", hotfixFile.Name));
                        }
                        else
                        {
                            Logger.Info(string.Format("Adding {0}  to folder {1}", hotfixFile.Name, hotfixFolder.Name));
                            currentFolder.Files.Add(hotfixFile);
                        }
                    }
                }
                else
                {
                    Logger.Info(string.Format("Adding new folder {0} with {1} files ", hotfixFolder.Name, hotfixFolder.Files.Count));
                    folders.Add(hotfixFolder);
                }
            }

            manifest.Folders = new BindingList<Models.VFFolderTestDefinition>(folders.ToList());
            // Checks are handled as objects built from the check elements and then serialized
            // back, so the manifest's Prerequisites element is rebuilt in full.
            var prerequisiteChecks = BuildPrereqListFromXML(manifest.PrerequisiteChecks);
            foreach (var prereqToRemove in BuildPrereqListFromXML(hotfix.PrereqsToRemove))
            {
                Logger.Info(string.Format("Removing prereq {0} - {1} ", prereqToRemove.Name, prereqToRemove.Severity));
                // A check is removed only when both Name and Severity match; a check with the same
                // name but another severity stays.
                prerequisiteChecks.RemoveAll(mfp => mfp.Name == prereqToRemove.Name && mfp.Severity == prereqToRemove.Severity);
            }

            XName xn = Constants.DeploymentXmlNamespace + "Prerequisites";
            // Added checks are appended after the remaining ones, with no test for duplicates.
            prerequisiteChecks = prerequisiteChecks.Concat(BuildPrereqListFromXML(hotfix.PrereqsToAdd)).ToList();
            manifest.PrerequisiteChecks = new XElement(xn, prerequisiteChecks.Select(p => p.ToXml()));

            manifest.Updates.Add(hotfix.Id_String);
        }

        /// <summary>
        /// Only direct check children in the deployment namespace are read, and PrereqRunner picks
        /// the checker for each from its name attribute and the element itself.
        /// </summary>
        private static List<IPrerequisiteCheck> BuildPrereqListFromXML(XElement prerequisites)
        {
            return prerequisites.Elements(Constants.DeploymentXmlNamespace + "check")
                                .Select(p => PrereqRunner.GetPrequisiteChecker((string)p.Attribute("name"), p)).ToList();
        }
    }
}
