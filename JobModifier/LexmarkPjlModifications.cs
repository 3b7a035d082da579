/*
 * Builds the header changes in the constructor. The user name is passed through ToQuotedText once
 * and reused in three places: the ^-anchored rewrite of the LJOBINFO USERID line, which also
 * writes a fixed HOSTID, and the USERID and USERNAME values. JOBNAME takes the job id rather than
 * the title. ForceBw adds LCOLORMODEL BLACK.
 */
namespace JobModifier
{
    using System.Collections.Generic;
    using Contracts;

    internal class LexmarkPjlModifications : IHeaderModificationGroup
    {
        public const int JobTitleMaxlength = 50;

        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix { get; } = "@PJL ENTER";

        public string StopDoingModificationsAfterThis { get; }

        public LexmarkPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            var userName = HeaderModificationExtensions.ToQuotedText(printRequest.User.UserName);
            this.Modifications.Replace("^@PJL\\s+LJOBINFO\\s+USERID", $"@PJL LJOBINFO USERID = \"{userName}\" HOSTID = \"SafeQ\"", true);
            this.Modifications.ReplaceQuotedValue("USERID", userName, true);
            this.Modifications.ReplaceQuotedValue("USERNAME", userName, true);            
            Modifications.ReplaceQuotedValue("JOBNAME", printRequest.PrintJob.JobId.ToString(), true);

            if (printRequest.PrintJob.FinishingOptions.ForceBw)
            {
                Modifications.ReplaceValue("LCOLORMODEL", "BLACK", true);
            }
        }
    }
}
