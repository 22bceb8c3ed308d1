/*
 * Folds a list of checks of one type so that checks that can be combined end up as one. Each
 * incoming check is offered to every check already kept. It is not added if one of them reports
 * Merged; otherwise it is appended. For A, B, C where B merges into A, the result is A, C. An
 * empty kept list leaves the result at CouldNotMerge, so the first check is always kept. Any
 * element not of PrereqType throws InvalidCastException, which is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using Talrelor.Deployment.Interfaces;
using Talrelor.Deployment.Lib;

namespace Talrelor.Deployment.IQ.Prereq
{
    internal sealed class PrerequisiteMerger
    {
        
        internal static IEnumerable<IPrerequisiteCheck> Merge<PrereqType>(IEnumerable<IPrerequisiteCheck> checklist)
            where PrereqType :IPrerequisiteCheck
        {
            List<IPrerequisiteCheck> newList = new List<IPrerequisiteCheck>();
            try
            {
                foreach (IPrerequisiteCheck check in checklist)
                {
                    PrereqType rhsCheck = (PrereqType)(object)(check);
                    MergeResult mergeResult = MergeResult.CantMerge;
                    foreach (IPrerequisiteCheck mergeTarget in newList)
                    {
                        PrereqType lhsCheck = (PrereqType)(object)(mergeTarget);
                        mergeResult = lhsCheck.Merge(rhsCheck);
                        if (mergeResult == MergeResult.Merged)
                        {
                            break;
                        }
                    }
                    if (mergeResult == MergeResult.CantMerge) newList.Add(rhsCheck);
                }
            }
            catch (InvalidCastException e)
            {
                Logger.Error("Merge requires a homogenous list "+e);
                throw;
            }
            return newList;
        }
    }
}
