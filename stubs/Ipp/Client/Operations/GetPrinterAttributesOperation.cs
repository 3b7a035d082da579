// Stand-in for the IPP client library (not public): Get-Printer-Attributes request for state, capabilities and queue.
using Ipp.Core;

namespace Ipp.Client.Operations
{
    public static class GetPrinterAttributesOperation
    {
        public static IppMessage CreateIppMessage(string printerUri, string ippVersion)
        {
            var message = IppOperation.CreateRequest(OperationId.GetPrinterAttributes, printerUri, ippVersion);
            message.OperationAttributes.Add(new IppAttribute(IppTag.Keyword, "requested-attributes",
                "operations-supported", "color-supported", "output-mode-supported", "print-color-mode-supported",
                "printer-state", "printer-is-accepting-jobs", "queued-job-count"));
            return message;
        }
    }
}
