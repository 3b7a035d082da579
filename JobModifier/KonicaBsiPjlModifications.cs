/*
 * Builds this group's header modifications once, in the constructor. USERNAME and LOGINUSER both
 * receive the requesting user's login name, and QTY is set to 1. Modifications exposes the
 * resulting list to the IHeaderModificationGroup consumer.
 */
namespace JobModifier
{
    using System.Collections.Generic;
    using Contracts;

    public class KonicaBsiPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }

        public string InsertionLinePrefix { get; } = "@PJL ENTER";

        public string StopDoingModificationsAfterThis { get; }

        public KonicaBsiPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            Modifications.ReplaceQuotedValue("USERNAME", printRequest.User.UserName, true);
            Modifications.ReplaceQuotedValue("LOGINUSER", printRequest.User.UserName, true);
            Modifications.ReplaceValue("QTY", "1", true);
        }
    }
}
