/*
 * Adjusts a job's accounting data, a list of paper formats each holding page groups with a color
 * and count, so that it matches what was actually printed and the options requested.
 * ApplyPrintedPageCount compares the page total from the data with the printed count: it appends a
 * single-group format for any surplus, or trims the formats down to the printed count when fewer
 * pages came out. The other public extensions change sheet counts for simplex or duplex, turn
 * colored groups black-and-white, drop Unknown-colored groups, merge groups per color, and repeat
 * the formats once per copy. Most of them reassign PaperFormats on the object they were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Contracts;
using Contracts.DataTransfer.Accounting;
using NLog;
using static Contracts.ColorCoverage;

namespace Services
{
    public static class AccountingInformationExtension
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the same instance it receives, changed only when the printed count differs from
        /// the expected total; an exact match returns it untouched.
        /// </summary>
        public static AccountingInformation ApplyPrintedPageCount(this AccountingInformation accountingInformation,
            int printedPageCount, PrintJobProperties printJobProperties)
        {
            // Expected count is the sum of every page group's Count across all paper formats, so
            // sheet counts play no part here.
            var expectedPageCount = GetExpectedPrintedPageCount(accountingInformation);
            logger.Debug($"Expected pageCount [{expectedPageCount}] vs printed pageCount [{printedPageCount}].");
            
            if (expectedPageCount == printedPageCount)
                return accountingInformation;
            
            // More pages printed than expected: the surplus is added on top of the existing
            // formats, which stay as they are.
            if (expectedPageCount < printedPageCount)
                return AccountAdditionallyPrintedPages(accountingInformation, printedPageCount, expectedPageCount, printJobProperties);
            
            logger.Debug($"Number of pages to be accounted [{printedPageCount}] is more than the size of a job. Accounting partially.");
            
            // Fewer pages printed than expected: the formats are cut down so that they hold
            // exactly printedPageCount pages.
            return AccountIncompletelyPrintedPages(accountingInformation, printedPageCount, printJobProperties);
        }

        private static int GetExpectedPrintedPageCount(AccountingInformation accountingInformation)
        {
            return accountingInformation.PaperFormats.SelectMany(sheet => sheet.PageGroups).Sum(page => page.Count);

        }

        private static AccountingInformation AccountAdditionallyPrintedPages(this AccountingInformation
                accountingInformation, int printedPageCount,
            int expectedPageCount,
            PrintJobProperties printJobProperties)
        {
            logger.Warn(
                $"Printed page count [{printedPageCount}] is bigger than total expected number of printed pages [{expectedPageCount}]. Accounting all according to print job properties");

            // Example: 10 pages expected and 13 printed give 3 extra pages; with a duplex job that
            // is ceil(3 / 2) = 2 sheets, and the new group is Color or Bw from the job's IsColor
            // flag.
            var pagesToAccount = printedPageCount - expectedPageCount;
            var paperFormat = SinglePageGroup(GetSheetCount(pagesToAccount, printJobProperties.IsDuplex),
                pagesToAccount, GetPageColor(printJobProperties.IsColor));

            AddPaperFormat(accountingInformation, paperFormat);
            
            return accountingInformation;
        }

        /// <summary>
        /// Duplex puts two pages on a sheet and rounds up, so 5 pages give 3 sheets; simplex uses
        /// one sheet per page.
        /// </summary>
        private static int GetSheetCount(int pageCount, bool isDuplex) => isDuplex ? (int)Math.Ceiling(pageCount / 2.0) : pageCount;

        /// <summary>
        /// Surplus pages get an A4 format with a single page group whose color coverage is all
        /// zero, since nothing is known about their content.
        /// </summary>
        private static PaperFormat SinglePageGroup(int sheetCount, int pageCount, PageColor pageColor)
        {
            return new PaperFormat(PaperSize.A4(), sheetCount, new List<PageGroup>()
            {
                new PageGroup(pageColor, pageCount, new ColorCoverage(0, 0, 0, 0, 0, 0))
            });
        }

        private static void AddPaperFormat(this AccountingInformation accountingInformation, PaperFormat additionalPages)
        {
            // The formats are copied into a new list, extended and assigned back, so the stored
            // collection is replaced rather than added to in place.
            var accountingInformationPaperDimensions = accountingInformation.PaperFormats.ToList();
            accountingInformationPaperDimensions.Add(additionalPages);
            accountingInformation.PaperFormats = accountingInformationPaperDimensions;
        }

        private static PageColor GetPageColor(bool isColor) => isColor ? PageColor.Color : PageColor.Bw;

        private static AccountingInformation AccountIncompletelyPrintedPages(
            this AccountingInformation accountingInformation,
            int pagesLeftToAccount, PrintJobProperties printJobProperties)
        {
            // Collects the formats, whole or trimmed, that together make up the printed count;
            // they replace the original formats at the end.
            List<PaperFormat> accountableSheets = new List<PaperFormat>();
            
            // Each format is taken whole while it fits into the remaining count, and the first one
            // that does not fit is trimmed to the remainder, so the remaining count never goes
            // below zero.
            while (pagesLeftToAccount > 0)
            {
                foreach (var sheet in accountingInformation.PaperFormats)
                {
                    pagesLeftToAccount -= ProcessAccountableSheet(sheet, pagesLeftToAccount, accountableSheets, printJobProperties);
                }
            }
            
            accountingInformation.PaperFormats = accountableSheets;

            return accountingInformation;
        }

        private static int ProcessAccountableSheet(this PaperFormat sheet, int pagesToAccount, List<PaperFormat> accountableSheets, PrintJobProperties printJobProperties)
        {
            // A format is first tried whole; only when its page total exceeds the remaining count
            // is it split group by group.
            if (sheet.TryAccountWholeSheet(pagesToAccount, accountableSheets, out var accountedPages))
            {
                return accountedPages;
            }
            
            return sheet.PartiallyAccount(pagesToAccount, accountableSheets, printJobProperties);
        }

        private static bool TryAccountWholeSheet(this PaperFormat sheet, int pagesToAccount, List<PaperFormat> accountableSheets, out int accountedPages)
        {
            // Whole-format check uses the page total of its groups; a total equal to the remaining
            // count still counts as fitting.
            int sheetPageCount = sheet.PageGroups.Sum(page => page.Count);
            
            if (sheetPageCount > pagesToAccount)
            {
                logger.Debug($"Number of pages in this sheet [{sheetPageCount}] is bigger than number of pages " +
                             $"that should be accounted [{pagesToAccount}].");
                accountedPages = 0;
                return false;
            }
            
            logger.Debug($"Accounting full set of sheets with cout of pages [{sheetPageCount}].");
            accountableSheets.Add(sheet);
            accountedPages = sheetPageCount;
            return true;
        }

        private static int PartiallyAccount(this PaperFormat sheet, int pagesToAccount, List<PaperFormat> accountableSheets, PrintJobProperties printJobProperties)
        {
            // Builds a trimmed format from the leading groups of this one until the remaining
            // count is used up. Example: groups of 2 and 4 with 3 pages left take the 2-page group
            // whole and a 1-page copy of the second, which gives 3 pages.
            List<PageGroup> accountablePages = new List<PageGroup>();
            int pagesToAccountInThisSheet = 0;

            foreach (var page in sheet.PageGroups)
            {
                var accountedPages = page.ProcessAccountablePage(pagesToAccount, accountablePages);
                
                pagesToAccountInThisSheet += accountedPages;
                pagesToAccount -= accountedPages;
                
                if (pagesToAccount <= 0)
                {
                    break;
                }
            }
            
            logger.Debug($"Accounting partial set of sheets with cout of pages [{pagesToAccountInThisSheet}].");

            // The trimmed format keeps the original paper size, but its sheet count is worked out
            // again from the pages it kept and the job's duplex flag, so 3 kept pages on a duplex
            // job give 2 sheets.
            PaperFormat sheetToAccount = new PaperFormat(sheet.Size, 
                GetSheetCount(pagesToAccountInThisSheet, printJobProperties.IsDuplex), accountablePages);
            accountableSheets.Add(sheetToAccount);
            
            return pagesToAccountInThisSheet;
        }

        private static int ProcessAccountablePage(this PageGroup page, int pagesToAccount, List<PageGroup> accountablePages)
        {
            if (page.TryAccountWholePage(pagesToAccount, accountablePages, out var accountedPages))
            {
                return accountedPages;
            }
            
            return page.PartiallyAccount(pagesToAccount, accountablePages);
        }

        private static bool TryAccountWholePage(this PageGroup page, int pagesToAccount, List<PageGroup> accountablePages, out int accountedPages)
        {
            // A group that fits is added as the same object; only a group larger than the
            // remainder is replaced by a smaller copy.
            if (page.Count > pagesToAccount)
            {
                logger.Debug($"Number of pages [{page.Count}] is bigger than number of pages " +
                             $"that should be accounted [{pagesToAccount}].");
                accountedPages = 0;
                return false;
            }
                    
            logger.Debug($"Accounting full set of pages with count [{page.Count}].");
            accountablePages.Add(page);
                    
            accountedPages = page.Count;
            return true;
        }

        private static int PartiallyAccount(this PageGroup page, int pagesToAccount, List<PageGroup> accountablePages)
        {
            logger.Debug($"Accounting partial set of pages [{pagesToAccount}].");

            // Partial group keeps the original color and color coverage and has only its count cut
            // to the pages still left.
            var pageToAccount = new PageGroup(page.Color, pagesToAccount, page.ColorCoverage);
            accountablePages.Add(pageToAccount);
            return pagesToAccount;
        }

        /// <summary>
        /// Sides are applied before color; both steps work on a copied list of the same format
        /// objects, and that list is then assigned back.
        /// </summary>
        public static AccountingInformation ApplyFinishingOptions(this AccountingInformation accountingInformation, FinishingOptions finishingOptions)
        {
            logger.Debug($"Applying finishing options to accountingInformation [{finishingOptions}].");

            var paperFormatList = accountingInformation.PaperFormats.ToList();
            ApplySides(finishingOptions, paperFormatList);
            ApplyColor(finishingOptions, paperFormatList);
            accountingInformation.PaperFormats = paperFormatList;
            return accountingInformation;
        }

        public static AccountingInformation ForceBw(this AccountingInformation accountingInformation)
        {
            var paperFormatList = accountingInformation.PaperFormats.ToList();
            ForceBw(paperFormatList);
            accountingInformation.PaperFormats = paperFormatList;
            return accountingInformation;
        }

        internal static void ApplySides(FinishingOptions finishingOptions, List<PaperFormat> sheetsList)
        {
            if (finishingOptions.Side.IsDuplex())
            {
                logger.Debug("Applying finishing options request for duplex printing.");
                // Duplex sets each format's sheet count from its page total, rounded up by halves,
                // so 7 pages become 4 sheets; if the side is neither duplex nor simplex, sheet
                // counts stay as they are.
                sheetsList.ForEach(x => x.SheetCount = (int)Math.Ceiling(x.PageGroups.Sum(page => page.Count) / 2.0));
            }

            if (finishingOptions.Side.IsSimplex())
            {
                logger.Debug("Applying finishing options request for simplex printing.");
                sheetsList.ForEach(sheet => sheet.SheetCount = sheet.PageGroups.Sum(page => page.Count));
            }
        }

        internal static void ApplyColor(FinishingOptions finishingOptions,
            List<PaperFormat> sheetsList)
        {
            if (finishingOptions.ForceBw)
                ForceBw(sheetsList);
        }

        internal static void ForceBw(List<PaperFormat> sheetsList)
        {
            logger.Debug("Making all pages monochrome.");
            // Colors are changed on the existing PageGroup objects, so any other reference to
            // these groups sees the change as well; groups that are not Color are left alone.
            foreach (var page in sheetsList.SelectMany(sheet => sheet.PageGroups))
            {
                if (page.Color == PageColor.Color)
                    page.Color = PageColor.Bw;
            }
        }

        public static void RemoveBlankPages(this AccountingInformation accountingInformation)
        {
            foreach (var sheet in accountingInformation.PaperFormats)
            {
                // Only groups whose color is Unknown are removed; the format's sheet count is not
                // changed.
                sheet.PageGroups.RemoveAll(p => p.Color == PageColor.Unknown);
            }
        }

        /// <summary>
        /// Rebuilds every format with exactly two groups, Color first and Bw second; each has the
        /// summed count, or zero when the format has none of that color. Unknown-colored groups are
        /// left out.
        /// </summary>
        public static void GroupPagesByColor(this AccountingInformation accountingInformation)
        {
            var accountableSheetList = new List<PaperFormat>();
            foreach (var sheet in accountingInformation.PaperFormats)
            {
                var enumerableColored = sheet.PageGroups.Where(p => p.Color == PageColor.Color);
                var enumerableMono = sheet.PageGroups.Where(p => p.Color == PageColor.Bw);

                var color = new PageGroup(PageColor.Color, 0, new ColorCoverage(0, 0, 0, 0, 0, 0));
                var mono = new PageGroup(PageColor.Bw, 0, new ColorCoverage(0, 0, 0, 0, 0, 0));

                // When there is just one group of a color, Aggregate returns that group itself, so
                // its own color coverage is kept; the coverage is set to zero only when two or
                // more groups are merged.
                if (enumerableColored.Any())
                    color = enumerableColored.Aggregate((x, y) =>
                        new PageGroup(PageColor.Color, x.Count + y.Count, new ColorCoverage(0, 0, 0, 0, 0, 0)));

                if (enumerableMono.Any())
                    mono = enumerableMono.Aggregate((x, y) =>
                        new PageGroup(PageColor.Bw, x.Count + y.Count, new ColorCoverage(0, 0, 0, 0, 0, 0)));

                var pageGroups = new List<PageGroup> { color, mono };
                accountableSheetList.Add(new PaperFormat(sheet.Size, sheet.SheetCount, pageGroups));
            }

            accountingInformation.PaperFormats = accountableSheetList;
        }

        public static void ApplyNumberOfCopies(this AccountingInformation accountingInformation, int copiesCount)
        {
            // Zero, one or a negative count leaves the formats as they are.
            if (copiesCount <= 1)
                return;
            
            var original = accountingInformation.PaperFormats.ToList();
            var copies = new List<PaperFormat>();
            // Copies repeat the same format objects instead of cloning them: 3 copies of [A, B]
            // give [A, B, A, B, A, B].
            for (int i = 0; i < copiesCount; i++)
            {
                copies.AddRange(original);
            }

            accountingInformation.PaperFormats = copies;
        }
    }
}
