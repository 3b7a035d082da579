/*
 * Settings for the job store: folders, disk-space limits, replication and cleaner schedule.
 */
using System.Net;

namespace Configuration
{
    public interface IJobStoreConfiguration : IConfigurationSection
    {
        int BufferSize { get; }
        int DiskSpaceCheckIntervalInSeconds { get; }
        JobReplication JobReplication { get; }
        long MinimumDiskSpaceRequired { get; }
        long MinimumDiskSpaceRequiredToResumeReception { get; }
        string Path { get; }
        string ReceivingFolder { get; }
        string ReplicationSharedFolder { get; }
        /// <summary>
        /// Read from a "user:password" value, split at the first colon; with no colon the password
        /// is empty.
        /// </summary>
        NetworkCredential ReplicationSharedFolderCredentials { get; }
        string SpoolerCleanerSchedule { get; }
    }
}
