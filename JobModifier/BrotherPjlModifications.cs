/*
 * Writes the user's name into both the PJL USERNAME and LOGINUSER settings, with double quotes and
 * control characters stripped and the value wrapped in quotes; each line is added when it is
 * missing.
 */
using Contracts;
using JobModifier;
using System.Collections.Generic;

namespace JobModifier
{
    internal class BrotherPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix => "@PJL ENTER";

        public string StopDoingModificationsAfterThis { get; }

        public BrotherPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            Modifications.ReplaceQuotedValue("USERNAME", printRequest.User.UserName);
            Modifications.ReplaceQuotedValue("LOGINUSER", printRequest.User.UserName);
        }
    }
}
