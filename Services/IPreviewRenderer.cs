/*
 * Defines asynchronous retrieval of a job preview by job id, with cancellation signalled through a
 * task.
 */
using System;
using System.Threading.Tasks;
using Contracts;

namespace Services
{
    public interface IPreviewRenderer
    {
        Task<JobPreview> GetPreviewInBase64(Guid jobId, Task cancellation);
    }
}
