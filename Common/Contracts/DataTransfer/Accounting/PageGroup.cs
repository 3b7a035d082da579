/*
 * A run of pages sharing one PageColor, with its page count and color coverage.
 */
namespace Contracts.DataTransfer.Accounting
{
    public class PageGroup
    {
        public PageGroup(PageColor color, int count, ColorCoverage colorCoverage)
        {
            Color = color;
            Count = count;
            ColorCoverage = colorCoverage;
        }

        public PageColor Color { get; set; }

        public int Count { get; }

        public ColorCoverage ColorCoverage { get; }

        /// <summary>
        /// For example, "Bw 3"; the coverage is left out.
        /// </summary>
        public override string ToString()
        {
            return $"{Color} {Count}";
        }
    }
}
