/*
 * Sets the PostScript copy count in two places when a count is given. With no finishing options or
 * no count, the list stays empty.
 */
using System;
using System.Collections.Generic;
using Contracts;
namespace JobModifier
{
	public class EpsonPsModifications : IHeaderModificationGroup
	{
		public List<HeaderModification> Modifications { get; }

		public string InsertionLinePrefix => "%%EndSetup";

		public string StopDoingModificationsAfterThis { get; }

		public EpsonPsModifications(PrintRequest request)
		{
			Modifications = new List<HeaderModification>();
			FinishingOptions finishingOptions = request.PrintJob.FinishingOptions;
			if (!(finishingOptions?.CopiesCount).HasValue)
			{
				return;
			}
			int? copiesCount = finishingOptions.CopiesCount;
			// Both entries pass false, so they only rewrite lines that already exist. For 3
			// copies, each matched line becomes NumCopies 3 or 3  /languagelevel ..., and its
			// trailing text is replaced.
			Modifications.Replace("NumCopies \\d+", $"NumCopies {copiesCount}", false);
			Modifications.Replace("\\d+\\s\\s/languagelevel where \\{pop languagelevel\\}\\{1\\} ifelse", copiesCount.ToString() + "  /languagelevel where {pop languagelevel}{1} ifelse", false);
		}
	}
}
