/*
 * Copies SET variable lines from an existing batch file into a new one. The source is scanned
 * first, and each variable's full line is stored under its upper-cased name. The target is then
 * rebuilt line by line: each SET line whose variable is in that map is replaced by the stored
 * source line, and all other lines are kept. The target file is written only when some line
 * actually changed, and variables that appear only in the source are not added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Resources;

namespace Talrelor.Deployment.Core
{
    public static class TextFileUtils
    {
        /// <summary>
        /// Matches the variable name that follows a leading SET and comes before the equals sign,
        /// ignoring case: for "set DATA_DIR = C:\data" the match is DATA_DIR.
        /// </summary>
        private const String regexForSetBatchCommand = @"(?i)(?<=^\s*set )\S+(?=\s?=\s?)";
        public static void MigrateBatchSettings(String sourceFile, String targetFile)
        {
            using (new LogFun(sourceFile, targetFile))
            {
                Logger.Debug("Migrating existing settings for file: " + Path.GetFileName(targetFile));

                // Read in source file
                Dictionary<String, String> userSettings = new Dictionary<String, String>();

                if (!File.Exists(Path.GetFullPath(sourceFile)))
                    throw new FileNotFoundException(sourceFile);
                // A missing target raises FileLoadException and a missing source
                // FileNotFoundException, both before anything is read.
                if (!File.Exists(Path.GetFullPath(targetFile)))
                    throw new FileLoadException(targetFile);

                String sourceFileContents = File.ReadAllText(Path.GetFullPath(sourceFile));
                StringReader sr = new StringReader(sourceFileContents);
                String line;

                while ((line = sr.ReadLine()) != null)
                {
                    Match m = Regex.Match(line, regexForSetBatchCommand);
                    Console.WriteLine(m.Value);
                    // Source lines are matched untrimmed, since the lookbehind already allows
                    // leading whitespace. A variable set more than once keeps its last line.
                    if (m.Success) userSettings[m.Value.ToUpper()] = line;

                }
                if (userSettings.Count == 0)
                {
                    Logger.Debug("No variables were found in file...  target file will not be re-written.");
                    return;
                }

                String logText = "The following variables were found in the source file:";
                foreach (var kvp in userSettings)
                    logText += "\r\n\t" + kvp.Value;
                Logger.Debug(logText);

                String targetFileContents = File.ReadAllText(Path.GetFullPath(targetFile));
                sr = new StringReader(targetFileContents);
                StringWriter outputText = new StringWriter(new StringBuilder());

                bool modified = false;
                while ((line = sr.ReadLine()) != null)
                {
                    Match m = Regex.Match(line.Trim(), regexForSetBatchCommand);
                    if (m.Success && userSettings.ContainsKey(m.Value.ToUpper()))
                    {
                        var newValue = userSettings[m.Value.ToUpper()];
                        // The whole source line, with its own spacing and indentation, replaces
                        // the target line; a line that is already identical leaves modified false.
                        if (!newValue.Equals(line)) modified = true;
                        outputText.WriteLine(newValue);
                        Logger.Debug("Setting variable: " + m.Value);
                    }
                    else outputText.WriteLine(line);
                }
                if (modified)
                {
                    // Each line ends in Environment.NewLine, including the last one, even if the
                    // target file had no final line break.
                    File.WriteAllText(targetFile, outputText.ToString());
                    Logger.Debug("Updates written to target file: " + targetFile);
                }
                else
                {
                    Logger.Debug("No changes needed to be written to target file: " + targetFile);
                }
            }
        }
    }
}
