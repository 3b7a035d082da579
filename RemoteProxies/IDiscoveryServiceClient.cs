/*
 * Declares a search of discovery services for server addresses on a controller port, which a task
 * can stop.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Contracts;

namespace RemoteProxies
{
    public interface IDiscoveryServiceClient
    {
        Task<List<NetworkEntry>> FindServerAddresses(List<string> discoveryServiceAddresses, int controllerPort, Task<bool> stopDiscovery);
    }
}
