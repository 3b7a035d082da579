/*
 * Accounting data for a job: a list of paper formats, each with a size, a sheet count and page
 * groups. FromPrintJobProperties builds it from print job properties, and ToString gives a
 * one-line summary.
 */
using System.Collections.Generic;
using System.Linq;

namespace Contracts.DataTransfer.Accounting
{
    public class AccountingInformation
    {
        public AccountingInformation(List<PaperFormat> paperFormats)
        {
            PaperFormats = paperFormats;
        }

        public List<PaperFormat> PaperFormats { get; set; }

        public static AccountingInformation FromPrintJobProperties(PrintJobProperties printJobProperties)
        {
            // Missing formats give an empty list; new PaperFormat and PageGroup objects are built,
            // while sizes and coverages are passed through unchanged.
            var paperFormats = (printJobProperties.PaperFormats ?? new List<PaperFormat>())
                .Select(format => new PaperFormat(format.Size, format.SheetCount,
                    format.PageGroups.Select(group => new PageGroup(group.Color, group.Count, group.ColorCoverage)).ToList()))
                .ToList();
            return new AccountingInformation(paperFormats);
        }

        public override string ToString()
        {
            // For example, "PaperFormats [A4 x 2 sheets: Color 1, Bw 3]".
            return $"PaperFormats [{string.Join(", ", PaperFormats)}]";
        }
    }
}
