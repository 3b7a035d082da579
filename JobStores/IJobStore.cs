using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace JobStores
{
    /// <summary>
    /// Job data is addressed only by Guid. Every member takes a job id except Clean,
    /// GetReceivingJobs, HasAvailableDiskSpace and Initialize.
    /// </summary>
    public interface IJobStore
    {
        /// <summary>
        /// Creates a new stream for writing Job data.
        /// </summary>
        /// <returns>The stream for writing Job data.</returns>
        Stream Create(Guid jobId);

        /// <summary>
        /// Provides a local path to the document.
        /// </summary>
        /// <returns>Path the document</returns>
        string GetPathToJob(Guid jobId);

        /// <summary>
        /// Opens the specified Job data.
        /// </summary>
        /// <returns>The stream for reading Job data.</returns>
        Stream Open(Guid jobId);

        bool Contains(Guid jobId);
        /// <summary>
        /// Narrows the check to one job item type, the same T used by Load, Save, TrySave and
        /// Delete.
        /// </summary>
        bool Contains<T>(Guid jobId);

        /// <summary>
        /// Used to load JobPreview.
        /// </summary>
        /// <param name="jobId">ID of job to load preview for</param>
        /// <returns>JobPreview</returns>
        Task<byte[]> LoadJobPreview(Guid jobId);

        /// <summary>
        /// Used to load all kinds of JobItems.
        /// </summary>
        /// <typeparam name="T">Type of JobItem to load
        /// JobData = Tesseract
        /// JobInfo = REST
        /// ControllerInfo = RYIP
        /// JobPreview = Tesseract
        /// </typeparam>
        /// <param name="jobId">ID of job to load </param>
        /// <returns>JobItem</returns>
        Task<T> Load<T>(Guid jobId);

        /// <summary>
        /// Previews are raw bytes, read back through LoadJobPreview.
        /// </summary>
        Task SaveJobPreview(Guid jobId, byte[] jobPreview);
        /// <summary>
        /// Use TrySave instead when an existing item must be kept; its bool result reports whether
        /// the write happened.
        /// </summary>
        Task Save<T>(Guid jobId, T item);

        /// <summary>
        /// Save job item if it doesn't exist.
        /// </summary>
        /// <typeparam name="T">Type of job item.</typeparam>
        /// <param name="jobId">Job id.</param>
        /// <param name="item">Job item that needs to be saved.</param>
        /// <returns>True if item is saved, False otherwise.</returns>
        Task<bool> TrySave<T>(Guid jobId, T item);

        /// <summary>
        /// Used to delete a single job item.
        /// </summary>
        /// <typeparam name="T">Type of JobItem to delete
        /// JobData = Tesseract
        /// JobInfo = REST
        /// ControllerInfo = RYIP
        /// JobPreview = Tesseract
        /// </typeparam>
        /// <param name="jobId">ID of job item to delete.</param>
        /// <returns>True if item is deleted, False otherwise.</returns>
        Task<bool> Delete<T>(Guid jobId);

        /// <summary>
        /// Unlike Delete&lt;T&gt;, this takes no item type.
        /// </summary>
        Task<bool> DeleteJob(Guid jobId);

        /// <summary>
        /// Clean up old folders and/or files in the job store location.
        /// </summary>
        Task Clean(List<Guid> jobsToKeep, string controllerId);

        /// <summary>
        /// Returns a list of jobs that are not fully received.
        /// </summary>
        List<Guid> GetReceivingJobs();

        /// <summary>
        /// Returned as long, so sizes beyond int range, such as files over 2 GB, are representable.
        /// </summary>
        long GetDataFileSize(Guid jobId);

        /// <summary>
        /// Replicate job document if it exists.
        /// Only used in case of cutoffs.
        /// </summary>
        Task Share(Guid jobId);

        DateTime LastModified(Guid jobId);

        /// <summary>
        /// Verifies available disk space in the jobstore location.
        /// </summary>
        bool HasAvailableDiskSpace();

        bool Initialize();
    }
}
