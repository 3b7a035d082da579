using System.Threading.Tasks;
using Contracts;

namespace JobReceiver
{
    /// <summary>
    /// Cancellation counts as requested once the given task has completed.
    /// </summary>
    public interface IJobAnalyzer3D
    {
        /// <summary>
        /// Saves the preview image held in the 3D job's data as the job's JobPreview; saves nothing when the job has none.
        /// </summary>
        Task ExtractPreview(JobInfo jobInfo, Task cancellation);
    }
}
