/*
 * A job as handed to printing: identity, title, originating spooler, finishing options and vendor
 * values, plus job languages that Apply fills in after construction.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Contracts
{
    public class PrintJob
    {
        public PrintJob(long jobId, Guid jobGuid, string jobTitle, Guid originalSpooler, FinishingOptions finishingOptions,
            VendorSpecifics vendorSpecifics)
        {
            JobId = jobId;
            JobGuid = jobGuid;
            JobTitle = jobTitle;
            OriginalSpooler = originalSpooler;
            FinishingOptions = finishingOptions;
            VendorSpecifics = vendorSpecifics;
        }

        public long JobId { get; }

        public Guid JobGuid { get; }

        public string JobTitle { get; }

        public Guid OriginalSpooler { get; }

        public FinishingOptions FinishingOptions { get; }

        public VendorSpecifics VendorSpecifics { get; }

        /// <summary>
        /// JsonProperty lets Json.NET set this private setter when deserializing, since the
        /// constructor takes no languages; it starts as an empty array.
        /// </summary>
        [JsonProperty]
        public IEnumerable<JobLanguage> JobLanguages { get; private set; } = new JobLanguage[0];

        public void Apply(JobInfo jobInfo)
        {
            // Takes the JobInfo's language sequence itself, which may be null; other JobInfo
            // fields are ignored.
            JobLanguages = jobInfo.JobLanguages;
        }

        public override string ToString()
        {
            return $"JobId [{JobId}], JobGuid [{JobGuid}], title [{JobTitle}], original spooler [{OriginalSpooler}], " +
                   $"finishing options [{FinishingOptions}]";
        }
    }
}
