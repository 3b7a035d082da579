// Stand-in for the IPP client library (not public): Get-Job-Attributes request for the job's state and impressions.
using Ipp.Core;

namespace Ipp.Client.Operations
{
    public static class GetJobAttributesOperation
    {
        public static IppMessage CreateIppMessage(string printerUri, int jobId, string userName, string ippVersion)
        {
            var message = IppOperation.CreateRequest(OperationId.GetJobAttributes, printerUri, ippVersion);
            message.OperationAttributes.Add(new IppAttribute(IppTag.Integer, "job-id", jobId));
            message.OperationAttributes.Add(new IppAttribute(IppTag.Name, "requesting-user-name", userName));
            message.OperationAttributes.Add(new IppAttribute(IppTag.Keyword, "requested-attributes",
                "job-state", "job-impressions", "job-impressions-completed"));
            return message;
        }
    }
}
