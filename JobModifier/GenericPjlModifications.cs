/*
 * Builds header rewrite rules from the job's finishing options: each PJL find/replace pair becomes
 * one rule, applied in the PJL header up to the "@PJL ENTER" line.
 */
using Contracts;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JobModifier
{
    class GenericPjlModifications : IHeaderModificationGroup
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

        public GenericPjlModifications(PrintRequest request)
        {
            Modifications = new List<HeaderModification>();

            foreach (PjlReplace pjlReplace in request.PrintJob.FinishingOptions.PjlReplace)
            {
                // Escaping makes the find text match literally. For example, a find text of "A.B"
                // becomes ".*A\.B", which matches that text anywhere in a line. The
                // AddWhenNotFound flag is passed through as given.
                Modifications.Replace($".*{Regex.Escape(pjlReplace.Find)}", pjlReplace.Replace, pjlReplace.AddWhenNotFound);
            }
        }
    }
}
