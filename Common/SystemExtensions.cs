using System;
using System.Text;

namespace Common
{
    public static class SystemExtensions
    {
        public static string Truncate(this string value, int maxLength)
        {
            // Null, and strings already within maxLength, are returned unchanged.
            return value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Shortens the value to at most maxByteCount bytes in the encoding without splitting a character.
        /// </summary>
        public static string Truncate(this string value, int maxByteCount, Encoding encoding)
        {
            if (value == null)
            {
                return null;
            }
            // Start at no more than maxByteCount chars, because every char takes at least one
            // byte.
            var length = Math.Min(value.Length, maxByteCount);
            // Back off one char at a time: never end on a high surrogate mid-string, and stop once
            // the byte count fits. For example, "aé" in UTF-8 with maxByteCount 2 gives "a".
            while (length > 0 &&
                   (length < value.Length && char.IsHighSurrogate(value[length - 1]) ||
                    encoding.GetByteCount(value.Substring(0, length)) > maxByteCount))
            {
                length--;
            }
            return value.Substring(0, length);
        }
    }
}
