using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace JobStores
{
    public interface IJobStore
    {
        bool Initialize();

        Stream Create(Guid jobId);

        Stream Open(Guid jobId);

        bool Contains(Guid jobId);

        bool Contains<T>(Guid jobId);

        Task<byte[]> LoadJobPreview(Guid jobId);

        Task<T> Load<T>(Guid jobId);

        Task SaveJobPreview(Guid jobId, byte[] jobPreview);

        Task Save<T>(Guid jobId, T item);

        Task<bool> TrySave<T>(Guid jobId, T item);

        Task<bool> Delete<T>(Guid jobId);

        Task<bool> DeleteJob(Guid jobId);

        Task Clean(List<Guid> jobList, string controllerId);

        List<Guid> GetReceivingJobs();

        long GetDataFileSize(Guid jobId);

        Task Share(Guid jobId);

        DateTime LastModified(Guid jobId);

        bool HasAvailableDiskSpace();
    }
}
