/*
 * Fills the PJL job name, three JOBATTR entries and the COMMENT DNAME line from the job title, the
 * user name and the job id. Title and user text lose double quotes and control characters, and the
 * title is passed through Truncate with the printer's job encoding.
 * StopDoingModificationsAfterThis is %!PS.
 */
using Contracts;
using System.Collections.Generic;
using System.Linq;
using CommonSystemExtensions = Common.SystemExtensions;
namespace JobModifier
{
    internal class FujiObrefenPjlModifications : IHeaderModificationGroup
    {
        internal const int pjlJobNameMaxByteCount = 64;
        internal const int jobAttrTitleMaxByteCount = 32;

        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "@PJL ENTER";

        public string StopDoingModificationsAfterThis => "%!PS";

        public FujiObrefenPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            // The title is truncated to 64 before ReplaceQuotedValue strips quotes, so a title
            // that contains quotes can end up shorter than the limit.
            Modifications.ReplaceQuotedValue("JOBNAME", CommonSystemExtensions.Truncate(printRequest.PrintJob.JobTitle, pjlJobNameMaxByteCount, printRequest.Printer.JobEncoding));

            // Here the order is reversed: quotes are stripped first, the text is then truncated to
            // 32, and the closing quote is appended after truncation.
            Modifications.ReplaceValue("JOBATTR=\"@ACNA", CommonSystemExtensions.Truncate(ToPjlText(printRequest.PrintJob.JobTitle), jobAttrTitleMaxByteCount, printRequest.Printer.JobEncoding) + "\"");
            Modifications.ReplaceValue("JOBATTR=\"@JOAU", ToPjlText(printRequest.User.UserName) + "\"");
            Modifications.ReplaceValue("JOBATTR=\"@DAID", $"{printRequest.PrintJob.JobId}\"");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+DNAME", "@PJL COMMENT DNAME=" + "\"" + ToPjlText(printRequest.PrintJob.JobTitle) + "\"");
        }

        private static string ToPjlText(string value)
        {
            return value == null ? null : new string(value.Where(c => c != '"' && !char.IsControl(c)).ToArray());
        }
    }
}
