/*
 * System tags a printer can carry; only Monochrome is defined.
 */
namespace Contracts
{
    public enum Tag
    {
        Monochrome
    }
}
