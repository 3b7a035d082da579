/*
 * Rewrites the PJL JOB line and the JobAcct1 job attribute using the job id, the title and the
 * user name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
namespace JobModifier
{
	public class EpsonPjlModifications : IHeaderModificationGroup
	{
		public string InsertionLinePrefix => "@PJL ENTER";

		public string StopDoingModificationsAfterThis { get; }

		public List<HeaderModification> Modifications { get; }

		public EpsonPjlModifications(PrintRequest request)
		{
			Modifications = new List<HeaderModification>();
			// Replaces the whole JOB line. For example, job 42 titled Report "v2" becomes @PJL JOB
			// NAME="42__Report v2".
			Modifications.Replace("@PJL\\s+JOB", $"@PJL JOB NAME=\"{request.PrintJob.JobId}__{ToPjlText(request.PrintJob.JobTitle)}\"");
			Modifications.ReplaceValue("JOBATTR=\"JobAcct1", ToPjlText(request.User.UserName) + "\"");
		}

		private static string ToPjlText(string value)
		{
			return value == null ? null : new string(value.Where(c => c != '"' && !char.IsControl(c)).ToArray());
		}
	}
}
