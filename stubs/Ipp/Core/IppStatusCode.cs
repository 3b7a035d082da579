// Stand-in for the IPP client library (not public): IPP status codes (RFC 8011); the others pass through as numbers.
namespace Ipp.Core
{
    public enum IppStatusCode : short
    {
        SuccessfulOk = 0x0000
    }
}
