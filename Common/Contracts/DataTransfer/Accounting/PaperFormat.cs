/*
 * Paper size plus the number of sheets printed on it and the page groups on those sheets.
 */
using System.Collections.Generic;

namespace Contracts.DataTransfer.Accounting
{
    public class PaperFormat
    {
        public PaperFormat(PaperSize size, int sheetCount, List<PageGroup> pageGroups)
        {
            Size = size;
            SheetCount = sheetCount;
            PageGroups = pageGroups;
        }

        public PaperSize Size { get; }

        public int SheetCount { get; set; }

        public List<PageGroup> PageGroups { get; }

        /// <summary>
        /// For example, "A4 x 2 sheets: Color 1, Bw 3", joining the page groups' own text.
        /// </summary>
        public override string ToString()
        {
            return $"{Size} x {SheetCount} sheets: {string.Join(", ", PageGroups)}";
        }
    }
}
