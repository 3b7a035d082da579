/*
 * Identifies the request and job a progress update belongs to, with a text form showing both.
 */
using System;

namespace Contracts
{
    public class PrintProgress
    {
        public PrintProgress(string requestId, Guid jobGuid)
        {
            RequestId = requestId;
            JobGuid = jobGuid;
        }

        public string RequestId { get; }

        public Guid JobGuid { get; }

        public override string ToString()
        {
            return $"RequestId [{RequestId}], JobGuid [{JobGuid}]";
        }
    }
}
