/*
 * Declares a client over a list of server addresses: Connect takes the candidates, UpdateAddresses
 * replaces them, Address reports the current one and AddressChanged is a settable callback.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RemoteProxies
{
    public interface IHttpCluster
    {
        Uri Address { get; }

        Task<bool> Connecting { get; }

        Action<Uri> AddressChanged { get; set; }

        Task<bool> Connect(string[] addresses);

        void UpdateAddresses(string[] addresses);

        /// <summary>
        /// TrySend returns a plain Response, while SendRequest returns a Response&lt;TReply&gt;
        /// whose Data holds the reply.
        /// </summary>
        Task<Response> TrySend<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers = null);

        Task<Response<TReply>> SendRequest<TRequest, TReply>(string service, TRequest requestData, Dictionary<string, string> headers = null);

        void Disconnect();
    }
}
