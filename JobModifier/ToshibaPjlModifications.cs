/*
 * Builds header rewrite rules that write a length-limited job name and the user name into PJL
 * header lines and the PostScript and XPS prolog headers, applied up to "@PJL ENTER". The job name
 * always ends in "__" plus the job id. A grayscale render-mode rule is added only when black and
 * white output is forced.
 */
using Configuration;
using Contracts;
using System.Collections.Generic;
using System.Text;
using Common;

namespace JobModifier
{
    class ToshibaPjlModifications : IHeaderModificationGroup
    {
        internal const int pjlJobNameMaxlength = 68;

        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix
        {
            get { return "@PJL ENTER"; }
        }

        /// <summary>
        /// Never assigned here, so it is always null.
        /// </summary>
        public string StopDoingModificationsAfterThis { get; }

        public ToshibaPjlModifications(IDeliveryConfiguration deliveryConfiguration, PrintRequest printRequest)
        {
            // For job id 1234, the suffix "__1234" is 6 characters long, so Truncate is given 62
            // for the title and the suffix is added after it.
            var jobNameIdPostfix = $"__{printRequest.PrintJob.JobId}";
            var maxLengthOfJobTitle = pjlJobNameMaxlength - jobNameIdPostfix.Length;
            var jobTitle = PjlValue(printRequest.PrintJob.JobTitle);
            var jobNameFinal = $"{jobTitle.Truncate(maxLengthOfJobTitle)}{jobNameIdPostfix}";
            // The user name is changed only when a replacement is configured and the name contains
            // '@'. For example, "jo@corp" with "_" becomes "jo_corp". The result is then cleaned
            // with PjlValue.
            var usernameLdap = PjlValue(string.IsNullOrEmpty(deliveryConfiguration.LdapAtCharReplacement) || !printRequest.User.UserName.Contains("@") ? printRequest.User.UserName : printRequest.User.UserName.Replace("@", deliveryConfiguration.LdapAtCharReplacement));

            Modifications = new List<HeaderModification>();

            // PJL header
            Modifications.Replace(@"@PJL\s+JOB", $"@PJL JOB NAME=\"{jobNameFinal}\"");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+DSSC\s+PRINT\s+USERLOGIN", $"@PJL COMMENT DSSC PRINT USERLOGIN={usernameLdap}");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+DSSC\s+PRINT\s+NICKNAME", $"@PJL COMMENT DSSC PRINT NICKNAME=\"{usernameLdap}\"");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+DSSC\s+PRINT\s+PRINTMODE", "@PJL COMMENT DSSC PRINT PRINTMODE=NORMAL");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+DSSC\s+PRINT\s+CERTIFIED", "@PJL COMMENT DSSC PRINT CERTIFIED=1");

            // Toshiba Prolog1 (PS renderer) header
            Modifications.Replace(@"^\t<</TSBPrivate\s+\(DSSC\s+PRINT\s+USERLOGIN", $"\t<</XXTSBPrivate (DSSC PRINT USERLOGIN=\"{PsStringValue(usernameLdap)}\") >> setpagedevice\n", false);
            Modifications.Replace(@"^\t<</TSBPrivate\s+\(DSSC\s+JOB\s+NAME", $"\t<</XXTSBPrivate (DSSC JOB NAME=\"{PsStringValue(jobNameFinal)}\") >> setpagedevice\n", false);

            // Toshiba Prolog2 (XPS renderer) header
            Modifications.Replace(@"^@PJL\s+COMMENT\s+ACCOUNTNAME", $"@PJL COMMENT ACCOUNTNAME=\"{usernameLdap}\" ACCOUNTTYPE=\"LDAP\"");

            // Toshiba Prolog1/2 (PS/XPS renderers) header
            Modifications.Replace(@"^@PJL\s+OKIAUXJOBINFO", $"@PJL OKIAUXJOBINFO DATA=\"UserName={usernameLdap}\"");
            // JOBNAME uses the title without truncation and without the id suffix, as job id, then
            // '_', then title.
            Modifications.Replace(@"^@PJL\s+OKIJOBACCOUNTJOB", $"@PJL OKIJOBACCOUNTJOB JOBACCOUNTID={printRequest.PrintJob.JobId} USERID=\"{usernameLdap}\" JOBNAME=\"{printRequest.PrintJob.JobId}_{jobTitle}\"");
            // The matched line is rewritten as a PJL COMMENT with the same keyword.
            Modifications.Replace(@"^@PJL\s+OKIACCESSCONTROL", "@PJL COMMENT OKIACCESSCONTROL");

            if (printRequest.PrintJob.FinishingOptions.ForceBw)
            {
                Modifications.Replace(@"^@PJL\s+COMMENT\s+DSSC\s+PRINT\s+RENDERMODE", "@PJL COMMENT DSSC PRINT RENDERMODE=\"GRAYSCALE\"");
            }
        }

        /// <summary>
        /// Replaces double quotes with single quotes and control characters with spaces, so a value
        /// cannot close a quoted PJL value or start a new line. Null and empty values are returned
        /// unchanged.
        /// </summary>
        private static string PjlValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var builder = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c == '"') builder.Append('\'');
                else if (char.IsControl(c)) builder.Append(' ');
                else builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Backslashes are escaped before the parentheses. If the order were reversed, the
        /// backslashes added for the parentheses would be doubled. For example, "a(b)" becomes
        /// "a\(b\)".
        /// </summary>
        private static string PsStringValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            return value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }
    }
}
