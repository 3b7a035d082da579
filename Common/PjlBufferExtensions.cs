using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Common
{
    /// <summary>
    /// Reading the PJL header and the XCPT ticket at the start of a job's data.
    /// </summary>
    public static class PjlBufferExtensions
    {
        /// <summary>
        /// The Universal Exit Language command (ESC %-12345X) that starts a PJL job.
        /// </summary>
        private const string pjlStart = "\x1b%-12345X";
        private const string xcptLinePrefix = "@PJL XCPT";
        private const string xcptEnd = "</xpif>";

        /// <summary>
        /// Throws when index plus length runs past the end of data.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            var result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }

        public static bool StartsWithPjlStart(this byte[] buffer)
        {
            return StartsWith(buffer, 0, pjlStart);
        }

        /// <summary>
        /// Puts the first PJL command after the PJL start on a line of its own ("UEL@PJL JOB" becomes "UEL@PJL\n@PJL JOB"),
        /// so that replacing that command's line keeps the PJL start. Returns the first length bytes, changed or not.
        /// </summary>
        public static byte[] EnsureFirstPjlCommandOnSeparateLine(this byte[] buffer, int length)
        {
            var pjl = pjlStart + "@PJL";
            // Nine bytes of the PJL start plus "@PJL" put the command at position 13.
            var commandPosition = pjl.Length;
            // Unchanged if the buffer is too short, lacks the PJL start with @PJL, or the command
            // already starts a new line. length must not exceed buffer.Length.
            if (length <= commandPosition || !StartsWith(buffer, 0, pjl) || buffer[commandPosition] == '\r' || buffer[commandPosition] == '\n')
            {
                return buffer.SubArray(0, length);
            }

            var separator = Encoding.ASCII.GetBytes("\n@PJL");
            // The result is five bytes longer than length: 100 bytes become 105.
            var result = new byte[length + separator.Length];
            Array.Copy(buffer, result, commandPosition);
            Array.Copy(separator, 0, result, commandPosition, separator.Length);
            // The rest of the first length bytes follows the inserted "\n@PJL", so the original
            // command text is kept after it.
            Array.Copy(buffer, commandPosition, result, commandPosition + separator.Length, length - commandPosition);
            return result;
        }

        /// <summary>
        /// The lines from the first "@PJL XCPT" line to the one that closes the ticket (or to the last XCPT line).
        /// </summary>
        public static XcptRange FindXcpt(this byte[] buffer)
        {
            // Lines end after '\n'; a last line without one ends at the buffer end.
            var position = 0;
            var start = -1;
            var end = 0;
            while (position < buffer.Length)
            {
                var lineEnd = Array.IndexOf(buffer, (byte)'\n', position);
                lineEnd = lineEnd < 0 ? buffer.Length : lineEnd + 1;
                // Non-XCPT lines before the first XCPT line are skipped; the first one after the
                // block ends the search.
                if (!StartsWith(buffer, position, xcptLinePrefix))
                {
                    if (start >= 0)
                    {
                        break;
                    }
                }
                else
                {
                    start = start < 0 ? position : start;
                    // end is exclusive and takes in the line's '\n'.
                    end = lineEnd;
                    // ASCII decoding is enough to find the ASCII closing tag; the line containing
                    // it ends the range.
                    if (Encoding.ASCII.GetString(buffer, position, lineEnd - position).Contains(xcptEnd))
                    {
                        break;
                    }
                }

                position = lineEnd;
            }

            // Without an XCPT line the range is (0, 0), which GetXcptFromBuffer reads as no
            // ticket.
            return start < 0 ? new XcptRange(0, 0) : new XcptRange(start, end);
        }

        public static XcptInJob GetXcptFromBuffer(this byte[] buffer, XcptRange range)
        {
            // An empty range gives an empty ticket marked as not wrapped.
            if (range.EndPosition <= range.StartPosition)
            {
                return new XcptInJob(string.Empty, wrapped: false);
            }

            var lines = Encoding.UTF8.GetString(buffer, range.StartPosition, range.EndPosition - range.StartPosition);
            // Multiline makes ^ match at each line start: "@PJL XCPT <xpif>" becomes "<xpif>",
            // with one optional space removed.
            return new XcptInJob(Regex.Replace(lines, "^" + xcptLinePrefix + " ?", string.Empty, RegexOptions.Multiline), wrapped: true);
        }

        public static int PositionOfSecondPjlLine(this byte[] buffer)
        {
            var lineEnd = Array.IndexOf(buffer, (byte)'\n');
            // Position after the first '\n', or the buffer length if there is none.
            return lineEnd < 0 ? buffer.Length : lineEnd + 1;
        }

        private static bool StartsWith(byte[] buffer, int position, string text)
        {
            // Bounds are checked first, so a short buffer gives false instead of an index error.
            if (buffer.Length - position < text.Length)
            {
                return false;
            }

            for (var i = 0; i < text.Length; i++)
            {
                // Compares each byte with a char, so text must be single-byte ASCII.
                if (buffer[position + i] != text[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
