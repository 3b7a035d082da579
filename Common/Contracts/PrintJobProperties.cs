/*
 * Printing properties of a job: duplex, color, copy count and paper formats.
 */
using System.Collections.Generic;
using Contracts.DataTransfer.Accounting;

namespace Contracts
{
    public class PrintJobProperties
    {
        public bool IsDuplex { get; set; }

        public bool IsColor { get; set; }

        public int CopiesCount { get; set; }

        public List<PaperFormat> PaperFormats { get; set; }

        public override string ToString()
        {
            // A null format list prints as empty; otherwise each format's own text is joined with
            // commas.
            var paperFormats = PaperFormats == null ? "" : string.Join(", ", PaperFormats);
            return $"Duplex [{IsDuplex}], color [{IsColor}], copies [{CopiesCount}], paper formats [{paperFormats}]";
        }
    }
}
