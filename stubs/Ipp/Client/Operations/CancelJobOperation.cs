// Stand-in for the IPP client library (not public): Cancel-Job request.
using Ipp.Core;

namespace Ipp.Client.Operations
{
    public static class CancelJobOperation
    {
        public static IppMessage CreateIppMessage(string printerUri, int jobId, string userName, string ippVersion)
        {
            var message = IppOperation.CreateRequest(OperationId.CancelJob, printerUri, ippVersion);
            message.OperationAttributes.Add(new IppAttribute(IppTag.Integer, "job-id", jobId));
            message.OperationAttributes.Add(new IppAttribute(IppTag.Name, "requesting-user-name", userName));
            return message;
        }
    }
}
