/*
 * Rewrites three accounting comment lines in the PostScript header with the user name and the job
 * id. Each pattern is anchored with ^, and each line is added when it is missing.
 * InsertionLinePrefix is %%XRXend and StopDoingModificationsAfterThis is %%BeginProlog.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts;
namespace JobModifier
{
	public class ObrefenPsModifications : IHeaderModificationGroup
	{
		public List<HeaderModification> Modifications { get; }

		public string InsertionLinePrefix => "%%XRXend";

		public string StopDoingModificationsAfterThis => "%%BeginProlog";

		public ObrefenPsModifications(PrintRequest printRequest)
		{
			Modifications = new List<HeaderModification>();
			Modifications.Replace("^%%OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID,", "%%OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_USERID," + ToHeaderText(printRequest.User.UserName));
			Modifications.Replace("^%%OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_ACCTID,", $"%%OID_ATT_ACCOUNTING_INFORMATION_AVP \"XRX_ACCTID,{printRequest.PrintJob.JobId}");
			// Combined form: user alice and job 42 give %%OID_ATT_ACCOUNTING_INFORMATION
			// "alice|42".
			Modifications.Replace("^%%OID_ATT_ACCOUNTING_INFORMATION \"", $"%%OID_ATT_ACCOUNTING_INFORMATION \"{ToHeaderText(printRequest.User.UserName)}|{printRequest.PrintJob.JobId}\"");
		}

		private static string ToHeaderText(string value)
		{
			return value == null ? null : new string(value.Where(c => c != '"' && !char.IsControl(c)).ToArray());
		}
	}
}
