/*
 * Maps each stored item type to the file name suffix it is saved under; JobData is an empty marker
 * type standing for the raw job data.
 */
using System;
using System.Collections.Generic;

namespace Contracts
{
    public static class JobSuffixes
    {
        public class JobData
        {
        }

        public static readonly IReadOnlyDictionary<Type, string> jobItemSuffixes = new Dictionary<Type, string>
        {
            { typeof(JobData), ".job" },
            { typeof(JobInfo), ".jobinfo" },
            { typeof(JobPreview), ".preview" },
            { typeof(ControllerInfo), ".controller" }
        };
    }
}
