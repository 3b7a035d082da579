/*
 * Declares the connection that UserServer sends through: Connect and Disconnect, a settable
 * ConnectionLost callback, and TrySend and TryRequest for one-way and typed request-reply calls to
 * a named service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RemoteProxies
{
    public interface ICommunicationClient
    {
        Uri Address { get; }

        string Id { get; }

        Action<Task<bool>> ConnectionLost { get; set; }

        Task<bool> Connect();

        void Disconnect();

        Task<Response> TrySend<TMessage>(string service, TMessage data);

        Task<Response<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, Dictionary<string, string> parameters = null, bool shouldRetry = false);

        bool IsLocationConfigurationNonSpooling { get; }
    }
}
