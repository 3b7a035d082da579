/*
 * Shared HTTP string constants; here, the gzip encoding name.
 */
namespace Common
{
    public static class HttpConstants
    {
        public const string GZip = "gzip";
    }
}
