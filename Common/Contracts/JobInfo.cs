/*
 * Mutable description of a received job: identity, title, size, detected languages, 3D and
 * parsable flags, finishing options, print properties and the owning user name.
 */
using System;
using System.Collections.Generic;

namespace Contracts
{
    public class JobInfo
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public long Size { get; set; }

        public bool IsParsable { get; set; }

        public bool Is3DJob { get; set; }

        public IEnumerable<JobLanguage> JobLanguages { get; set; }

        public FinishingOptions FinishingOptions { get; set; }

        public PrintJobProperties Properties { get; set; }

        public string SafeQUserName { get; set; }

        public override string ToString()
        {
            // A null language list prints as empty, and null FinishingOptions or Properties also
            // print as empty text because string interpolation turns null into an empty string.
            var languages = JobLanguages == null ? "" : string.Join(", ", JobLanguages);
            return $"Id [{Id}], title [{Title}], size [{Size}], parsable [{IsParsable}], 3D [{Is3DJob}], languages [{languages}], " +
                   $"finishing options [{FinishingOptions}], properties [{Properties}], SafeQ user [{SafeQUserName}]";
        }
    }
}
