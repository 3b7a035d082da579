/*
 * Contract for a startable, stoppable source of job Guid lists per provider id, plus spoc id
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JobStores
{
    public interface IJobListProvider
    {
        Task<bool> Start();

        void Stop();

        Task<List<Guid>> GetJobList(string providerId);

        Task<string> GetSpocId();
    }
}
