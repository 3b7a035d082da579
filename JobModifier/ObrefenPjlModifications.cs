/*
 * Builds header rewrite rules that put the job title, user name and job id into specific PJL
 * COMMENT and PJL lines, applied in the header up to "@PJL ENTER". When the LPR encoding is not
 * UTF-8, one more rule rewrites the "@PJL JOB" line with a job name passed through that encoding.
 */
using Configuration;
using Contracts;
using System.Collections.Generic;
using System.Text;

namespace JobModifier
{
    class ObrefenPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix
        {
            get { return "@PJL ENTER"; }
        }

        /// <summary>
        /// Never assigned here, so it is always null.
        /// </summary>
        public string StopDoingModificationsAfterThis { get; }

        public ObrefenPjlModifications(PrintRequest printRequest, IReceiveConfiguration receiveConfiguration)
        {
            Modifications = new List<HeaderModification>();

            // Both values are cleaned with PjlValue before they are placed inside quoted PJL
            // values.
            var jobTitle = PjlValue(printRequest.PrintJob.JobTitle);
            var userName = PjlValue(printRequest.User.UserName);

            // These begin and end marker lines are replaced with the same text they matched.
            Modifications.Replace(@"^@PJL COMMENT XRXbegin", "@PJL COMMENT XRXbegin");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+JOB\s+NAME", $"@PJL COMMENT JOB NAME=\"{jobTitle}\";");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+OID_ATT_JOB_NAME", $"@PJL COMMENT OID_ATT_JOB_NAME \"{jobTitle}\";");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+OID_ATT_ACCOUNTING_INFORMATION_AVP\s+""XRX_USERID,", $"@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID,{userName}\";");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+OID_ATT_ACCOUNTING_INFORMATION_AVP\s+""XRX_ACCTID,", $"@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_ACCTID,{printRequest.PrintJob.JobId}\";");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+JOB\s+NAME", $"@PJL COMMENT JOB NAME=\"{jobTitle}\";");
            Modifications.Replace(@"^@PJL\s+COMMENT\s+OID_ATT_ACCOUNTING_INFORMATION\s+""", $"@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION \"{userName}|{printRequest.PrintJob.JobId}\";");
            Modifications.Replace(@"^@PJL COMMENT XRXend", "@PJL COMMENT XRXend");
            Modifications.Replace(@"@PJL\s+XJAUSERNAME", $"@PJL XJAUSERNAME=\"{userName}\"");
            Modifications.Replace(@"@PJL\s+XJAFILENAME", $"@PJL XJAFILENAME=\"{jobTitle}\"");
            Modifications.Replace(@"@PJL\s+XCLIENTJOBID", $"@PJL XCLIENTJOBID=\"{printRequest.PrintJob.JobId}\"");

            Encoding sourceJobEncoding = receiveConfiguration.LprEncoding;
            if (!sourceJobEncoding.Equals(Encoding.UTF8))
            {
                // The title is encoded with the LPR encoding and then converted to UTF-8 bytes and
                // back into a string, so only characters that encoding can hold come through.
                byte[] requestJobNameInUTF8 = Encoding.Convert(sourceJobEncoding, Encoding.UTF8, sourceJobEncoding.GetBytes(printRequest.PrintJob.JobTitle));
                Modifications.Replace(@"@PJL\s+JOB", $"@PJL JOB NAME=\"{PjlValue(Encoding.UTF8.GetString(requestJobNameInUTF8))}\";");
            }
        }

        /// <summary>
        /// Keeps a value from ending a quoted PJL value or breaking the line. For example, My "Doc"
        /// followed by a tab becomes My 'Doc' followed by a space. Null and empty values are
        /// returned unchanged.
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
    }
}
