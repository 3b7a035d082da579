using System;
using System.Text;

namespace Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Round-trips with Base64Decode through UTF-8; a null value throws ArgumentNullException.
        /// </summary>
        public static string Base64Encode(this string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value));

        public static string Base64Decode(this string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }
}
