/*
 * Maps a PaperFormat to the API transfer object. The size is split into name, width and height,
 * and each page group becomes its color name and count.
 */
using System.Linq;
using SafeQ.Api.SpoolerController.Models;

namespace Contracts.DataTransfer.Accounting
{
    public static class PaperFormatExtensions
    {
        public static PaperFormatDto ToDto(this PaperFormat paperFormat)
        {
            // The color goes out as its enum name, for example "Bw", and ColorCoverage is not
            // sent.
            return new PaperFormatDto(paperFormat.Size.Name, paperFormat.Size.Width, paperFormat.Size.Height, paperFormat.SheetCount,
                paperFormat.PageGroups.Select(pageGroup => new PageGroupDto(pageGroup.Color.ToString(), pageGroup.Count)).ToList());
        }
    }
}
