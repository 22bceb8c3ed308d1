/*
 * Serializable records for the pre/post functions attached to an injection: a PrePost holds a list
 * of pre/post pairs, the injection GUID and a task type string, and each pair holds two named
 * functions. Serializable lets instances be copied out of the child domain, and the DataMember
 * names fix the report's element names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace LndDiagnostic.Jobs
{
    [DataContract(Namespace = DiagNS.Job, Name = "prepost")]
    [Serializable]
    public sealed class PrePost
    {
        [DataMember(Name = "functions")]
        public List<PrePostFunctionPair> PrePostFunctions { get; set; }

        [DataMember(Name = "injection")]
        public Guid? InjectionId { get; set; }

        [DataMember(Name = "task-type")]
        public string TaskType { get; set; }
    }

    [DataContract(Namespace = DiagNS.Job, Name = "prepost-function")]
    [Serializable]
    public sealed class PrePostFunction
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Nullable, so an unset runtime stays null rather than zero.
        /// </summary>
        [DataMember(Name = "runtime")]
        public TimeSpan? Runtime { get; set; }
    }

    [DataContract(Namespace = DiagNS.Job, Name = "prepost-function-pair")]
    [Serializable]
    public sealed class PrePostFunctionPair
    {
        [DataMember(Name = "pre")]
        public PrePostFunction Pre { get; set; }

        [DataMember(Name = "post")]
        public PrePostFunction Post { get; set; }
    }
}
