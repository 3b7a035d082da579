/*
 * Unit tests of AccountingInformation's rules for copies, blank pages, printed page counts,
 * finishing options and forced monochrome. The helpers build A4 paper formats from page groups
 * with zero colour coverage. Describe joins each format's text with " | ", so each expected string
 * spells out the paper size, sheet count and page groups of every format.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.DataTransfer.Accounting;
using Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The accounting rules SpoolerService applies to a printed job before it sends the accounted job to the Controller.
    /// </summary>
    public class ServicesAccountingTests
    {
        [Fact]
        public void Copies_RepeatTheSheets_AndBlankPagesAreNotAccounted()
        {
            // Worked case: two copies turn the one format into two identical formats of 2 sheets,
            // and removing blank pages drops the Unknown group of 1 page from each, leaving Color
            // 3 twice.
            var accounting = Accounting(Format(2, Group(PageColor.Color, 3), Group(PageColor.Unknown, 1)));

            accounting.ApplyNumberOfCopies(2);
            accounting.RemoveBlankPages();

            Assert.Equal("A4 x 2 sheets: Color 3 | A4 x 2 sheets: Color 3", Describe(accounting));
        }

        [Fact]
        public void PrintedPageCount_AboveTheExpected_AddsTheExtraPagesAsA4InTheJobsColourAndSides()
        {
            var accounting = Accounting(Format(3, Group(PageColor.Color, 3)));

            // Worked case: 3 pages are expected and 8 are printed, so 5 extra pages go into a new
            // A4 format. They are Bw because IsColor is false, and they take 3 sheets because 5
            // duplex pages need ceil(5 / 2) sheets.
            accounting.ApplyPrintedPageCount(8, new PrintJobProperties { IsDuplex = true, IsColor = false });

            Assert.Equal("A4 x 3 sheets: Color 3 | A4 x 3 sheets: Bw 5", Describe(accounting));
        }

        [Fact]
        public void PrintedPageCount_BelowTheExpected_AccountsOnlyThePrintedPages()
        {
            var accounting = Accounting(Format(4, Group(PageColor.Color, 2), Group(PageColor.Bw, 2)), Format(3, Group(PageColor.Bw, 3)));

            // Worked case: 7 pages are expected (4 + 3) and 5 are printed. The first format keeps
            // its 4 pages, and the second keeps only 1 Bw page on 1 simplex sheet.
            accounting.ApplyPrintedPageCount(5, new PrintJobProperties { IsDuplex = false });

            Assert.Equal("A4 x 4 sheets: Color 2, Bw 2 | A4 x 1 sheets: Bw 1", Describe(accounting));
        }

        [Fact]
        public void FinishingOptionsAndMonochromePrinting_SetSidesAndColour_ThenPagesAreGroupedByColour()
        {
            var properties = new PrintJobProperties { PaperFormats = new List<PaperFormat> { Format(5, Group(PageColor.Color, 2), Group(PageColor.Bw, 1), Group(PageColor.Color, 2)) } };

            // Duplex puts 5 pages on 3 sheets, and grouping by colour merges Color 2 and Color 2
            // into Color 4 beside Bw 1. Simplex with ForceBw keeps 5 sheets and turns each group
            // Bw without merging them.
            var duplex = AccountingInformation.FromPrintJobProperties(properties).ApplyFinishingOptions(new FinishingOptions { Side = SideFinishingOption.DuplexTopBottom });
            duplex.GroupPagesByColor();
            var simplexBw = AccountingInformation.FromPrintJobProperties(properties).ApplyFinishingOptions(new FinishingOptions { Side = SideFinishingOption.Simplex, ForceBw = true });
            var printedMonochrome = AccountingInformation.FromPrintJobProperties(properties).ForceBw();
            // After ForceBw, grouping by colour yields an empty Color group of 0 and a single Bw
            // group of 5.
            printedMonochrome.GroupPagesByColor();

            Assert.Equal("A4 x 3 sheets: Color 4, Bw 1", Describe(duplex));
            Assert.Equal("A4 x 5 sheets: Bw 2, Bw 1, Bw 2", Describe(simplexBw));
            Assert.Equal("A4 x 5 sheets: Color 0, Bw 5", Describe(printedMonochrome));
            var dto = duplex.PaperFormats.Single().ToDto();
            // The DTO carries A4 as 210 × 297 (millimetres for A4) with the 3 duplex sheets, and
            // the page groups follow in the same order.
            Assert.Equal(("A4", 210, 297, 3), (dto.PaperSize, dto.Width, dto.Height, dto.SheetCount));
            Assert.Equal(new[] { "Color 4", "Bw 1" }, dto.PageGroups.Select(group => $"{group.Color} {group.Count}"));
        }

        private static AccountingInformation Accounting(params PaperFormat[] formats) => new AccountingInformation(formats.ToList());

        private static PaperFormat Format(int sheetCount, params PageGroup[] groups) => new PaperFormat(PaperSize.A4(), sheetCount, groups.ToList());

        private static PageGroup Group(PageColor color, int count) => new PageGroup(color, count, new ColorCoverage(0, 0, 0, 0, 0, 0));

        private static string Describe(AccountingInformation accounting) => string.Join(" | ", accounting.PaperFormats);
    }
}
