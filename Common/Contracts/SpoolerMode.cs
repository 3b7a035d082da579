/*
 * Whether a spooler runs in client or server mode.
 */
namespace Contracts
{
    public enum SpoolerMode
    {
        Client,
        Server
    }
}
