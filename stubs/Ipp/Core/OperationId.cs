// Stand-in for the IPP client library (not public): IPP operation ids (RFC 8011).
namespace Ipp.Core
{
    public enum OperationId : short
    {
        PrintJob = 0x0002,
        CreateJob = 0x0005,
        SendDocument = 0x0006,
        CancelJob = 0x0008,
        GetJobAttributes = 0x0009,
        GetPrinterAttributes = 0x000B
    }
}
