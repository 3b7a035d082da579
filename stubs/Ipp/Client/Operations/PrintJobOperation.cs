// Stand-in for the IPP client library (not public): Print-Job request; the document data follows the message.
using Ipp.Core;

namespace Ipp.Client.Operations
{
    public static class PrintJobOperation
    {
        public static IppMessage CreateIppMessage(string printerUri, string userName, string jobTitle, string documentFormat, string ippVersion)
        {
            var message = IppOperation.CreateRequest(OperationId.PrintJob, printerUri, ippVersion);
            message.OperationAttributes.Add(new IppAttribute(IppTag.Name, "requesting-user-name", userName));
            message.OperationAttributes.Add(new IppAttribute(IppTag.Name, "job-name", jobTitle));
            message.OperationAttributes.Add(new IppAttribute(IppTag.MimeMediaType, "document-format", documentFormat));
            return message;
        }
    }
}
