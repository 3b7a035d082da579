/*
 * Sheet count and page groups for one paper size, with its width and height.
 */
using System.Collections.Generic;

namespace SafeQ.Api.SpoolerController.Models
{
    public class PaperFormatDto
    {
        public PaperFormatDto(string paperSize, int width, int height, int sheetCount, IList<PageGroupDto> pageGroups)
        {
            PaperSize = paperSize;
            Width = width;
            Height = height;
            SheetCount = sheetCount;
            PageGroups = pageGroups;
        }

        public string PaperSize { get; }

        public int Width { get; }

        public int Height { get; }

        public int SheetCount { get; }

        public IList<PageGroupDto> PageGroups { get; }

        /// <summary>
        /// Width and height are left out. For example, A4 with 3 sheets and one group of 5 color
        /// pages gives "A4 x 3 sheets: color 5".
        /// </summary>
        public override string ToString()
        {
            return $"{PaperSize} x {SheetCount} sheets: {string.Join(", ", PageGroups)}";
        }
    }
}
