// Stand-in for the maker's Ymq message-queue library (not public): server that peers connect to by name.
using System;
using System.Threading.Tasks;

namespace Ymq
{
    public interface IServer
    {
        bool Start();
        void Stop();
        Task<bool> TrySend<TMessage>(string peer, string service, TMessage data);
        Task<Request<TReply>> TryRequest<TRequest, TReply>(string peer, string service, TRequest data, TimeSpan timeout);
    }
}
