// Stand-in for the maker's Ymq message-queue library (not public): the services registry, keyed by service name.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Ymq
{
    internal class ServiceRegistry : IServices
    {
        private readonly IDataSerializer serializer;
        private readonly ConcurrentDictionary<string, Func<byte[], Task<byte[]>>> handlers = new ConcurrentDictionary<string, Func<byte[], Task<byte[]>>>();

        public ServiceRegistry(IDataSerializer serializer)
        {
            this.serializer = serializer;
        }

        public void Register<TMessage>(string service, Action<TMessage> handler)
        {
            handlers[service] = data =>
            {
                handler(serializer.Deserialize<TMessage>(data));
                return Task.FromResult<byte[]>(null);
            };
        }

        public void Register<TRequest, TReply>(string service, Func<TRequest, TReply> handler)
        {
            handlers[service] = data => Task.FromResult(serializer.Serialize(handler(serializer.Deserialize<TRequest>(data))));
        }

        public void Register<TRequest, TReply>(string service, Func<TRequest, Task<TReply>> handler)
        {
            handlers[service] = async data => serializer.Serialize(await handler(serializer.Deserialize<TRequest>(data)).ConfigureAwait(false));
        }

        public Task<byte[]> Handle(string service, byte[] data)
        {
            if (!handlers.TryGetValue(service, out var handler))
            {
                throw new InvalidOperationException($"Service [{service}] is not registered.");
            }

            return handler(data);
        }
    }
}
