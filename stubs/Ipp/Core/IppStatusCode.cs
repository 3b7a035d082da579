// Stand-in for the IPP client library (not public): IPP status codes (RFC 8011); other values pass through as numbers.
namespace Ipp.Core
{
    public enum IppStatusCode : short
    {
        SuccessfulOk = 0x0000,
        SuccessfulOkIgnoredOrSubstitutedAttributes = 0x0001,
        SuccessfulOkConflictingAttributes = 0x0002,
        ClientErrorBadRequest = 0x0400,
        ClientErrorForbidden = 0x0401,
        ClientErrorNotPossible = 0x0404,
        ClientErrorNotFound = 0x0406,
        ClientErrorDocumentFormatNotSupported = 0x040A,
        ServerErrorInternalError = 0x0500,
        ServerErrorOperationNotSupported = 0x0501,
        ServerErrorBusy = 0x0507
    }
}
