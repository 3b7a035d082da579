using System.Threading.Tasks;

namespace SpoolerInterface
{
    /// <summary>
    /// A proxy to a remote party that starts asynchronously and stops synchronously.
    /// </summary>
    public interface IRemoteProxy
    {
        Task<bool> Start();

        void Stop();
    }
}
