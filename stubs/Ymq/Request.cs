// Stand-in for the maker's Ymq message-queue library (not public): result of a request and its reply
// (default unless Succeeded).
namespace Ymq
{
    public class Request<TReply>
    {
        internal Request(RequestResult result, TReply reply = default)
        {
            Result = result;
            Reply = reply;
        }

        public RequestResult Result { get; }

        public TReply Reply { get; }
    }
}
