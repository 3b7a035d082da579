// Stand-in for the maker's Ymq message-queue library (not public): outcome of a request.
namespace Ymq
{
    public enum RequestResult
    {
        Succeeded,
        Failed,
        CouldNotSend,
        CouldNotReply
    }
}
