/*
 * How a job reaches a printer; Unknown is the first value and so the default.
 */
namespace Contracts
{
    public enum DeliveryMethod
    {
        Unknown,
        Raw,
        Lpr,
        Ipp,
        Ipps
    }
}
