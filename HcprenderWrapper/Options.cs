/*
 * Builds immutable job settings from exactly ten string arguments. Parse checks the count, then
 * converts each position in a fixed order: job id, job store path, output path, vendor, output
 * type, grayscale, duplex side, copies, punching and stapling. It throws ArgumentException naming
 * the first value that fails. Only when all ten succeed is the private constructor called, so
 * every instance holds fully parsed values.
 */
using System;

namespace HcprenderWrapper
{
    public class Options
    {
        /// <summary>
        /// Names both the input ".job" file and the output ".out" file built by Hcprender.
        /// </summary>
        public readonly Guid JobId;
        public readonly string JobStorePath;
        public readonly string OutputPath;
        public readonly PrinterVendor PrinterVendor;
        public readonly OutputType OutputType;
        public readonly bool Grayscale;
        public readonly DuplexType Side;
        /// <summary>
        /// Any parsed integer is kept, but values of zero or below mean no copy count reaches the
        /// renderer.
        /// </summary>
        public readonly int Copies;
        public readonly SafeQCloudPunching Punching;
        public readonly SafeQCloudStapling Stapling;
        
        /// <summary>
        /// Private, so instances come only from Parse after every field has been converted.
        /// </summary>
        private Options(
            Guid jobId,
            string jobStorePath,
            string outputPath,
            PrinterVendor printerVendor,
            OutputType outputType,
            bool grayscale,
            DuplexType side,
            int copies,
            SafeQCloudPunching punching,
            SafeQCloudStapling stapling
            )
        {
            JobId = jobId;
            JobStorePath = jobStorePath;
            OutputPath = outputPath;
            PrinterVendor = printerVendor;
            OutputType = outputType;
            Grayscale = grayscale;
            Side = side;
            Copies = copies;
            Punching = punching;
            Stapling = stapling;
        }

        public static Options Parse(string[] args)
        {
            // Exactly ten arguments are required; any other count throws before any value is
            // parsed.
            if (args.Length != 10)
            {
                throw new ArgumentException($"Incorrect count of arguments ({args.Length}).");
            }

            // Guid.TryParse accepts several layouts, for example with or without hyphens or
            // braces.
            if (!Guid.TryParse(args[0].Trim(), out Guid jobId))
            {
                throw new ArgumentException($"Failed to parse job guid ({args[0]}).");
            }

            // Paths are only trimmed; nothing checks that they exist.
            var jobsPath = args[1].Trim();
            var outputPath = args[2].Trim();

            // Enum names match case-sensitively, so "VENDOR_HP" parses and "vendor_hp" fails.
            // Numeric text such as "3" is also accepted.
            if (!Enum.TryParse(args[3].Trim(), out PrinterVendor printerVendor))
            {
                throw new ArgumentException($"Failed to parse vendor ({args[3]}).");
            }

            if (!Enum.TryParse(args[4], out OutputType outputType))
            {
                throw new ArgumentException($"Failed to parse output language ({args[4]}).");
            }

            // bool.TryParse accepts "true" or "false" in any letter case, but not "1" or "0".
            if (!bool.TryParse(args[5].Trim(), out bool grayscale))
            {
                throw new ArgumentException($"Failed to parse grayscale ({args[5]}).");
            }

            if (!Enum.TryParse(args[6].Trim(), out DuplexType side))
            {
                throw new ArgumentException($"Failed to parse side ({args[6]}).");
            }

            // Negative and zero counts pass here; only text that is not an int fails.
            if (!int.TryParse(args[7].Trim(), out int copies))
            {
                throw new ArgumentException($"Failed to parse copies ({args[7]}).");
            }

            if (!Enum.TryParse(args[8].Trim(), out SafeQCloudPunching punching))
            {
                throw new ArgumentException($"Failed to parse punching ({args[8]}).");
            }

            if (!Enum.TryParse(args[9].Trim(), out SafeQCloudStapling stapling))
            {
                throw new ArgumentException($"Failed to parse stapling ({args[9]}).");
            }

            return new Options(jobId, jobsPath, outputPath, printerVendor, outputType, grayscale, side, copies, punching, stapling);
        }
    }
}
