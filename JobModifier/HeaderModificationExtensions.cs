/*
 * Extension helpers that turn PJL setting names into HeaderModification entries. Other helpers add
 * whole groups to a request's list only when the job's languages call for them. Every
 * Replace-based entry matches from its pattern to the end of the line and substitutes a complete
 * line ending in a newline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Contracts;
namespace JobModifier
{
	internal static class HeaderModificationExtensions
	{
		public static void Replace(this List<HeaderModification> modifications, string pattern, string substitution, bool addWhenNotFoundBeforeInsertionLine = true, bool isMultiline = false)
		{
			// Example: ReplaceValue("DUPLEX", "OFF") yields the pattern
			// .*@PJL\s+SET\s+DUPLEX\s*=.*\n and the substitution @PJL SET DUPLEX=OFF\n.
			modifications.Add(new HeaderModification(pattern + ".*\n", substitution + "\n", addWhenNotFoundBeforeInsertionLine, isMultiline));
		}

		public static void ReplaceQuotedValue(this List<HeaderModification> modifications, string variableName, string newValue, bool addWhenNotFoundBeforeInsertionLine = true)
		{
			Replace(modifications, ".*@PJL\\s+SET\\s+" + variableName + "\\s*=", "@PJL SET " + variableName + "=" + "\"" + ToQuotedText(newValue) + "\"", addWhenNotFoundBeforeInsertionLine);
		}

		/// <summary>
		/// A null value stays null, and concatenating it produces an empty quoted value, SET
		/// NAME="".
		/// </summary>
		public static string ToQuotedText(string value)
		{
			return value == null ? null : new string(value.Where(c => c != '"' && !char.IsControl(c)).ToArray());
		}

		public static void ReplaceValue(this List<HeaderModification> modifications, string variableName, string newValue, bool addWhenNotFoundBeforeInsertionLine = true)
		{
			Replace(modifications, ".*@PJL\\s+SET\\s+" + variableName + "\\s*=", "@PJL SET " + variableName + "=" + newValue, addWhenNotFoundBeforeInsertionLine);
		}

		public static void ReplaceProcessingGroupByType(this List<HeaderModification> modifications, string pattern, string replacement, bool addWhenNotFoundBeforeInsertionLine = true)
		{
			Replace(modifications, pattern, replacement, addWhenNotFoundBeforeInsertionLine, isMultiline: true);
		}

		public static void Add(this List<HeaderModification> modifications, string substitution)
		{
			// Creates a pattern-less entry: the text plus a newline, with the add-when-not-found
			// flag set.
			modifications.Add(new HeaderModification(null, substitution + "\n", true));
		}

		public static void Remove(this List<HeaderModification> modifications, string headerName)
		{
			// The substitution becomes a lone newline, so a matched line is left blank rather than
			// removed. When there is no match, nothing is added.
			Replace(modifications, ".*@PJL\\s+SET\\s+" + headerName, string.Empty, addWhenNotFoundBeforeInsertionLine: false);
		}

		/// <summary>
		/// The group has already been built at this point, so its constructor has run even if this
		/// check drops it.
		/// </summary>
		public static void AddPjlModification(this List<IHeaderModificationGroup> modifications, PrintRequest request, IHeaderModificationGroup modificationGroup)
		{
			if (request.JobWillContainPjl())
			{
				modifications.Add(modificationGroup);
			}
		}

		public static void AddPostScriptModification(this List<IHeaderModificationGroup> modifications, PrintRequest request, IHeaderModificationGroup modificationGroup)
		{
			if (request.PrintJob.JobLanguages.Contains(JobLanguage.PostScript))
			{
				modifications.Add(modificationGroup);
			}
		}
	}
}
