// Stand-in for the IPP client library (not public): Send-Document request (the only and last document); the document data follows the message.
using Ipp.Core;

namespace Ipp.Client.Operations
{
    public static class SendDocumentOperation
    {
        public static IppMessage CreateIppMessage(string printerUri, string userName, string jobTitle, string documentFormat, int jobId, string ippVersion)
        {
            var message = IppOperation.CreateRequest(OperationId.SendDocument, printerUri, ippVersion);
            message.OperationAttributes.Add(new IppAttribute(IppTag.Integer, "job-id", jobId));
            message.OperationAttributes.Add(new IppAttribute(IppTag.Name, "requesting-user-name", userName));
            message.OperationAttributes.Add(new IppAttribute(IppTag.Name, "document-name", jobTitle));
            message.OperationAttributes.Add(new IppAttribute(IppTag.MimeMediaType, "document-format", documentFormat));
            message.OperationAttributes.Add(new IppAttribute(IppTag.Boolean, "last-document", true));
            return message;
        }
    }
}
