// Stand-in for the maker's Ymq message-queue library (not public): link to one server.
using System;
using System.Threading.Tasks;

namespace Ymq
{
    public interface IClient
    {
        string ServerAddress { get; }
        Task<bool> Connect();
        void Disconnect();
        Task<bool> TrySend<TMessage>(string service, TMessage data);
        Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout);
    }
}
