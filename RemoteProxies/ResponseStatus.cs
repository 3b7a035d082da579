/*
 * Outcome codes of a remote call; UserServer throws on anything but Succeeded.
 */
namespace RemoteProxies
{
    public enum ResponseStatus
    {
        Failed = 400,
        CouldNotSend = 503,
        CouldNotReply = 408,
        Succeeded = 200
    }
}
