/*
 * Reads the thumbnail from a 3D job's stored data and writes it beside the data as the job's
 * preview. Both files sit in the job store folder, named by job id plus the suffix mapped to each
 * item type. The thumbnail is read fully into memory and the archive is closed before anything is
 * written.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using NLog;
using static Contracts.JobSuffixes;

namespace JobReceiver
{
    /// <summary>
    /// A 3D job is a 3MF package (a zip archive); its preview is the package's thumbnail image, Metadata/thumbnail.png,
    /// which is saved in the job store as the job's JobPreview.
    /// </summary>
    public class JobAnalyzer3D : IJobAnalyzer3D
    {
        private const string thumbnailEntryName = "Metadata/thumbnail.png";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IJobStoreConfiguration jobStoreConfiguration;

        public JobAnalyzer3D(IJobStoreConfiguration jobStoreConfiguration)
        {
            this.jobStoreConfiguration = jobStoreConfiguration;
        }

        /// <summary>
        /// The cancellation task is checked only once, after reading. Reading is not interrupted,
        /// and a completed task skips only the write.
        /// </summary>
        public async Task ExtractPreview(JobInfo jobInfo, Task cancellation)
        {
            byte[] thumbnail;
            // Throws when the data file is missing or is not a zip archive; nothing here catches
            // that.
            using (var data = File.OpenRead(GetPath<JobData>(jobInfo)))
            using (var package = new ZipArchive(data, ZipArchiveMode.Read))
            {
                var thumbnailEntry = package.GetEntry(thumbnailEntryName);
                if (thumbnailEntry == null)
                {
                    logger.Warn($"3D job [{jobInfo.Id}] has no thumbnail [{thumbnailEntryName}], no preview extracted.");
                    return;
                }

                using (var thumbnailData = thumbnailEntry.Open())
                using (var memory = new MemoryStream())
                {
                    await thumbnailData.CopyToAsync(memory).ConfigureAwait(false);
                    thumbnail = memory.ToArray();
                }
            }

            // When cancelled, the thumbnail already read is dropped and no preview file is
            // created.
            if (cancellation.IsCompleted)
            {
                return;
            }

            logger.Info($"Saving thumbnail of 3D job [{jobInfo.Id}] as its preview.");
            // WriteAllBytes replaces an existing preview file.
            File.WriteAllBytes(GetPath<JobPreview>(jobInfo), thumbnail);
        }

        /// <summary>
        /// For example, job id 42 gives the store path joined with "42" followed by the suffix of
        /// T.
        /// </summary>
        private string GetPath<T>(JobInfo jobInfo) => Path.Combine(jobStoreConfiguration.Path, jobInfo.Id + jobItemSuffixes[typeof(T)]);
    }
}
