// Stand-in for the maker's Ymq message-queue library (not public): registry of the services a peer answers.
using System;
using System.Threading.Tasks;

namespace Ymq
{
    public interface IServices
    {
        void Register<TMessage>(string service, Action<TMessage> handler);
        void Register<TRequest, TReply>(string service, Func<TRequest, TReply> handler);
        void Register<TRequest, TReply>(string service, Func<TRequest, Task<TReply>> handler);
    }
}
