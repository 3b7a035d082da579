/*
 * Mutable set of finishing choices for a print job, from side and color to stapling and page
 * range. ToString lists them on one line.
 */
using System.Collections.Generic;

namespace Contracts
{
    public class FinishingOptions
    {
        public SideFinishingOption Side { get; set; }

        public bool ForceBw { get; set; }

        /// <summary>
        /// Null means the copy count was not set.
        /// </summary>
        public int? CopiesCount { get; set; }

        public Binding Binding { get; set; }

        public Punching Punching { get; set; }

        public Stapling Stapling { get; set; }

        public Folding Folding { get; set; }

        public Watermark Watermark { get; set; }

        /// <summary>
        /// Starts as a new PageRange, so it is never null unless set to null.
        /// </summary>
        public PageRange PageRange { get; set; } = new PageRange();

        public bool ForceBasic { get; set; }

        public IEnumerable<PjlReplace> PjlReplace { get; set; }

        /// <summary>
        /// PjlReplace is not included in the output.
        /// </summary>
        public override string ToString()
        {
            return $"Side [{Side}], ForceBw [{ForceBw}], CopiesCount [{CopiesCount}], Binding [{Binding}], Punching [{Punching}], " +
                   $"Stapling [{Stapling}], Folding [{Folding}], Watermark [{Watermark}], PageRange [{PageRange}], ForceBasic [{ForceBasic}]";
        }
    }
}
