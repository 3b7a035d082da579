// Stand-in for the IPP client library (not public): status code helpers.
namespace Ipp.Core.Extensions
{
    public static class IppStatusCodeExtensions
    {
        public static bool IsSuccessful(this IppStatusCode statusCode)
        {
            return (ushort)statusCode <= 0x00FF;
        }
    }
}
