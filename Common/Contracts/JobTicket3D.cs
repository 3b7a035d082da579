/*
 * A job ticket for 3D jobs that adds nothing to the base ticket but its type.
 */
using System;

namespace Contracts
{
    public class JobTicket3D : JobTicket
    {
        public JobTicket3D(Guid jobGuid, string jobTitle, string userName)
            : base(jobGuid, jobTitle, userName)
        {
        }
    }
}
