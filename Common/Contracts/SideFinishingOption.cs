/*
 * Sides to print on: simplex or one of two duplex bindings, with extension tests for the two
 * groups.
 */
namespace Contracts
{
    public enum SideFinishingOption
    {
        Undefined = None,
        None = 0,
        Simplex = 1,
        DuplexTopBottom = 2,
        TwoSidedLongEdge = DuplexTopBottom,
        DuplexLeftRight = 3,
        TwoSidedShortEdge = DuplexLeftRight
    }

    public static class SideFinishingOptionExtensions
    {
        /// <summary>
        /// Both duplex values count, under either name; None and Undefined are neither duplex nor
        /// simplex.
        /// </summary>
        public static bool IsDuplex(this SideFinishingOption side)
        {
            return side == SideFinishingOption.DuplexTopBottom || side == SideFinishingOption.DuplexLeftRight;
        }

        public static bool IsSimplex(this SideFinishingOption side)
        {
            return side == SideFinishingOption.Simplex;
        }
    }
}
