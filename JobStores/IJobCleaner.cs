/*
 * Contract for a disposable cleaner with asynchronous initialization and spoc id lookup.
 */
using System;
using System.Threading.Tasks;

namespace JobStores
{
    public interface IJobCleaner : IDisposable
    {
        Task<bool> Initialize();

        Task<string> GetSpocId();
    }
}
