/*
 * Declares an asynchronous Start returning a bool, and a synchronous Stop.
 */
using System.Threading.Tasks;

namespace RemoteProxies
{
    public interface IServerLocator
    {
        Task<bool> Start();

        void Stop();
    }
}
