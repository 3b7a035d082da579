// Stand-in for the IPP client library (not public): Create-Job request.
using Ipp.Core;

namespace Ipp.Client.Operations
{
    public static class CreateJobOperation
    {
        public static IppMessage CreateIppMessage(string printerUri, string userName, string ippVersion)
        {
            var message = IppOperation.CreateRequest(OperationId.CreateJob, printerUri, ippVersion);
            message.OperationAttributes.Add(new IppAttribute(IppTag.Name, "requesting-user-name", userName));
            return message;
        }
    }
}
