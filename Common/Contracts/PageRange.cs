/*
 * A page range whose ends may each be missing.
 */
namespace Contracts
{
    public class PageRange
    {
        public int? First { get; set; }

        public int? Last { get; set; }

        /// <summary>
        /// Missing ends print as empty, e.g. First 3 and Last null give "3-".
        /// </summary>
        public override string ToString()
        {
            return $"{First}-{Last}";
        }
    }
}
