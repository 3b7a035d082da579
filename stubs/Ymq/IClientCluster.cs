// Stand-in for the maker's Ymq message-queue library (not public): link to the first reachable server of a list.
using System;
using System.Threading.Tasks;

namespace Ymq
{
    public interface IClientCluster
    {
        Task<bool> Connecting { get; }
        Task<bool> Connect();
        Task<bool> Connect(TimeSpan timeout, bool reconnect);
        void UpdateServerAddresses(string[] serverAddresses);
        void Disconnect();
        Task<bool> TrySend<TMessage>(string service, TMessage data);
        Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout);
    }
}
