/*
 * Identifies a job by GUID, title and user name; all three are fixed at construction.
 */
using System;

namespace Contracts
{
    public class JobTicket
    {
        /// <summary>
        /// A public readonly field rather than a property, so it is read with field access.
        /// </summary>
        public readonly Guid JobGuid;

        public JobTicket(Guid jobGuid, string jobTitle, string userName)
        {
            JobGuid = jobGuid;
            JobTitle = jobTitle;
            UserName = userName;
        }

        public string JobTitle { get; }

        public string UserName { get; }

        public override string ToString()
        {
            return $"JobGuid [{JobGuid}], title [{JobTitle}], user [{UserName}]";
        }
    }
}
