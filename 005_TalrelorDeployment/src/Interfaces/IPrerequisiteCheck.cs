/*
 * A prerequisite check is built from an XElement, written back with ToXml, and run with Check,
 * optionally at a given log level, giving Pass, Warn or Fail. Merge combines it with another
 * check, returning CantMerge when the two must stay separate, or it reduces a whole list of
 * checks.
 */
using System.Xml.Linq;
using System.Collections.Generic;

namespace Talrelor.Deployment.Interfaces
{
    public enum Severity
    {
        Fail,
        Warn
    }

    public enum MergeResult
    {
        CantMerge,
        Merged
    }

    public interface IPrerequisiteCheck
    {
        void Build(XElement param);
        PrereqCheckResult Check();
        PrereqCheckResult Check(Talrelor.Deployment.Lib.LogLevel loglevel);
        string Description { get; }
        Severity Severity { get; set; }
        MergeResult Merge(IPrerequisiteCheck other);
        IEnumerable<IPrerequisiteCheck> Merge(IEnumerable<IPrerequisiteCheck> checklist);
        XElement ToXml();
        string Name { get; }
    }
}
