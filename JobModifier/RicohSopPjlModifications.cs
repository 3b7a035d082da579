/*
 * Sets AUTHENTICATIONUSERNAME to the user name and job id joined by a pipe, for example
 * "alice|42", and sets USERCODE to "0". Both are quoted and added when missing.
 */
using System.Collections.Generic;
using Contracts;
namespace JobModifier
{
	public class RicohSopPjlModifications : IHeaderModificationGroup
	{
		public List<HeaderModification> Modifications { get; }

		public string InsertionLinePrefix => "@PJL ENTER";

		public string StopDoingModificationsAfterThis { get; }

		public RicohSopPjlModifications(PrintRequest printRequest)
		{
			Modifications = new List<HeaderModification>();
			Modifications.ReplaceQuotedValue("AUTHENTICATIONUSERNAME", $"{printRequest.User.UserName}|{printRequest.PrintJob.JobId}");
			Modifications.ReplaceQuotedValue("USERCODE", "0");
		}
	}
}
