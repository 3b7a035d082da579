/*
 * Sets HOLD to OFF and writes the user name into USERNAME and into two forms of COMMENT line. The
 * full title goes into the DOCNAME comment. JOBNAME instead gets a title shortened so that, with a
 * __ and job id suffix, it aims at 78 characters.
 */
namespace JobModifier
{
    using System.Collections.Generic;
    using Common;
    using Contracts;

    internal class SamsungPjlModifications : IHeaderModificationGroup
    {
        internal const int pjlJobNameMaxlength = 78;
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix { get; } = "@PJL ENTER";

        public string StopDoingModificationsAfterThis { get; }

        public SamsungPjlModifications(PrintRequest printRequest)
        {
            // The suffix length sets the title budget. If JobId prints as 12345, the suffix
            // __12345 is 7 characters, so Truncate is given 71.
            string jobIdText = "__" + printRequest.PrintJob.JobId.ToString();
            int allowedTitleLength = pjlJobNameMaxlength - jobIdText.Length;
            string jobName = printRequest.PrintJob.JobTitle.Truncate(allowedTitleLength) + jobIdText;

            Modifications = new List<HeaderModification>();
            Modifications.ReplaceValue("HOLD", "OFF", true);
            Modifications.ReplaceQuotedValue("USERNAME", printRequest.User.UserName, true);
            Modifications.ReplaceQuotedValue("JOBNAME", jobName, true);
            // These ^-anchored patterns rewrite whole COMMENT lines. The values placed between the
            // quotes first go through ToQuotedText.
            Modifications.Replace("^@PJL\\s+SET\\s+COMMENT\\s+DOCNAME\\s*=", $"@PJL SET COMMENT DOCNAME=\"{HeaderModificationExtensions.ToQuotedText(printRequest.PrintJob.JobTitle)}\"", true);
            Modifications.Replace("^@PJL\\s+SET\\s+COMMENT\\s+USERNAME\\s*=", $"@PJL SET COMMENT USERNAME=\"{HeaderModificationExtensions.ToQuotedText(printRequest.User.UserName)}\"", true);
            Modifications.Replace("^@PJL\\s+SET\\s+COMMENT\\s+\"Username:", $"@PJL SET COMMENT \"Username: {HeaderModificationExtensions.ToQuotedText(printRequest.User.UserName)}\"", true);
        }
    }
}
