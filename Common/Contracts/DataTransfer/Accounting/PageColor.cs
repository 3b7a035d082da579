/*
 * Page color of a group; Unknown is the first value and so the default.
 */
namespace Contracts.DataTransfer.Accounting
{
    public enum PageColor
    {
        Unknown,
        Color,
        Bw
    }
}
