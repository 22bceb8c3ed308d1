/*
 * Reads a list of prerequisite checks and runs each one, returning one summary per check in
 * manifest order. RunPrereqChecks first reads the protected manifest. On any exception it loads
 * the plain XML file instead and takes the first Prerequisites element from it. RunAllChecks then
 * handles each check element in turn. It finds the implementation whose type name matches the
 * element's name attribute, builds it from the element and runs it. A severity attribute can turn
 * a failure into a warning before the result is counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.IQ.Exceptions;
using Talrelor.Deployment.Lib;
using Talrelor.Deployment.Models;


namespace Talrelor.Deployment.IQ.Prereq
{
    /// <summary>
    /// Runs the prerequisite checks listed in a prerequisite manifest
    /// </summary>
    public class PrereqRunner
    {
        private const string PREREQUISITES_ELEMENT = "Prerequisites";
        private static string DEFAULT_PREREQ_FILENAME = "IQPrerequisites.xml";
        private static string severityParamName = "severity";
        /// <summary>
        /// Run all prerequisite checks contained in the XDocument 
        /// </summary>
        public static IEnumerable<PrereqCheckSummary> RunAllChecks(XElement prereqs, LogLevel loglevel = LogLevel.Debug)
        {
            // Failures get no counter of their own; their number is checkCount minus passCount
            // minus warnCount.
            uint passCount = 0;
            uint warnCount = 0;
            uint checkCount = 0;

            List<PrereqCheckSummary> results = new List<PrereqCheckSummary>();

            var ns = Constants.DeploymentXmlNamespace;


            // Only direct children named check in the deployment namespace are run. Each must
            // carry a name attribute, or reading it throws a NullReferenceException.
            foreach (XElement check in prereqs.Elements(ns + "check"))
            {
                var checkname = check.Attribute("name").Value;
                Logger.Debug(string.Format("Running {0}", checkname));

                // generate an IPrerequisiteCheck
                IPrerequisiteCheck prerequisite = GetPrequisiteChecker(checkname, check);
                PrereqCheckResult result = prerequisite.Check(loglevel);
                // see whether prereq is set to just warn or to fail
                result = ApplySeverity(check, result);

                // tally Pass/Fail/Warnings
                switch (result)
                {
                    case PrereqCheckResult.Pass:
                        passCount++;
                        break;
                    case PrereqCheckResult.Warn:
                        warnCount++;
                        break;
                    case PrereqCheckResult.Fail:
                        break;
                }

                var prereqResult = new PrereqCheckSummary(checkname, result, prerequisite.Description);
                results.Add(prereqResult);
                checkCount++;
            }
            // For five checks with three passes and one warning, this logs "(3 of 5) Prerequisites
            // passed, 1 warnings".
            Logger.Write(loglevel, string.Format("({0} of {1}) Prerequisites passed, {2} warnings ", passCount, checkCount, warnCount));
            return results.AsEnumerable();
        }
        /// <summary>
        /// Reads encrypted manifest, and runs prereqs 
        /// </summary>
        public static IEnumerable<PrereqCheckSummary> RunPrereqChecks(string reason, string prereqFile, LogLevel loglevel)
        {
            IEnumerable<PrereqCheckSummary> results = Enumerable.Empty<PrereqCheckSummary>();
            var prereqFileName = string.IsNullOrEmpty(prereqFile) ? PrereqRunner.DEFAULT_PREREQ_FILENAME : prereqFile;
            XElement prereqNode = null;

            try
            {
                VFManifest verifManifest = new VFManifest(prereqFileName, true);
                prereqNode = verifManifest.PrerequisiteChecks;
            }
            catch (Exception)
            {
                // log warning, read exposed prereq file
                Logger.Warn("Failed to read encrypted manifest");
                // Any failure of the protected read lands here. An exception from loading the
                // plain file is not caught and leaves this method.
                XDocument prereqManifest = XDocument.Load(prereqFileName);

                XNamespace ns = Constants.DeploymentXmlNamespace;
                var prereqs = prereqManifest.Descendants(ns + PrereqRunner.PREREQUISITES_ELEMENT);
                if (prereqs != null) prereqNode = prereqs.FirstOrDefault();
            }
            // With no Prerequisites element, the empty sequence is returned and no check runs.
            if (prereqNode != null) results = RunAllChecks(prereqNode, loglevel);
            return results;
        }
        /// <summary>
        /// Create an instance of an type that implements IPrerequisiteCheck from its name
        /// </summary>
        internal static IPrerequisiteCheck CreatePrerequisiteCheck(string name)
        {
            // Searches only this assembly. Type names are compared without namespace and ignoring
            // case, so a type DiskCheck matches the name "diskcheck", and the first match in
            // GetTypes order wins.
            // Where a type cannot load (the WPF window and converters under Mono, which has no
            // PresentationFramework), the checks are taken from the types that did load.
            Type[] types;
            try { types = Assembly.GetExecutingAssembly().GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                var checkTypeInterfaces = type.GetInterfaces();
                if (checkTypeInterfaces.Contains(typeof(IPrerequisiteCheck)))
                {
                    if (type.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Activator.CreateInstance needs a public parameterless constructor on the
                        // matched type.
                        return (IPrerequisiteCheck)Activator.CreateInstance(type);
                    }
                }
            }
            // An unknown name ends the whole run, since RunAllChecks does not catch this.
            throw new PrerequisiteFailure(string.Format("Prerequisite type '{0}' does not exist", name));
        }

        internal static IPrerequisiteCheck GetPrequisiteChecker(string checkName, XElement checkParameters)
        {
            IPrerequisiteCheck prereqCheckInstance = CreatePrerequisiteCheck(checkName);
            // Build runs before the instance is returned, so Check sees the element's parameters.
            prereqCheckInstance.Build(checkParameters);
            return prereqCheckInstance;
        }
        private static PrereqCheckResult ApplySeverity(XElement prereq, PrereqCheckResult result)
        {
            XAttribute severity = prereq.Attribute(severityParamName);
            Severity prereqSeverity = Severity.Fail;
            if (severity != null)
            {
                // Matched ignoring case, so "Warn" and "WARN" both count; a missing attribute or
                // any other value keeps Fail.
                if (severity.Value.ToLower().CompareTo("warn") == 0) prereqSeverity = Severity.Warn;
            }
            // Only Fail changes; Pass and Warn pass through unchanged under either severity.
            if (prereqSeverity == Severity.Warn && result == PrereqCheckResult.Fail) result = PrereqCheckResult.Warn;
            return result;
        }
    }
}
