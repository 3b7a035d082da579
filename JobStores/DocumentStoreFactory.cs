/*
 * Builds FileDocumentStore instances from the job store configuration and the shared serializer:
 * the local store at the configured Path and the remote store at ReplicationSharedFolder. Each
 * call returns a new store, and both use the configured BufferSize.
 */
using System;
using Configuration;
using DocumentStore;

namespace JobStores
{
    public class DocumentStoreFactory : IDocumentStoreFactory
    {
        private readonly IJobStoreConfiguration jobStoreConfiguration;
        private readonly IDataSerializer serializer;

        public DocumentStoreFactory(IJobStoreConfiguration jobStoreConfiguration, IDataSerializer serializer)
        {
            this.jobStoreConfiguration = jobStoreConfiguration;
            this.serializer = serializer;
        }

        public IDocumentStore CreateLocal() => new FileDocumentStore(
                jobStoreConfiguration.Path,
                jobStoreConfiguration.BufferSize,
                serializer);

        public IDocumentStore CreateRemote()
        {
            // JobStore catches this ArgumentException and runs without replication instead of
            // failing.
            if (string.IsNullOrEmpty(jobStoreConfiguration.ReplicationSharedFolder))
            {
                throw new ArgumentException("Invalid configuration option [ReplicationSharedFolder]. Path is empty.");
            }

            // The user name and password overload is used only when a user name is set; otherwise
            // the store is built without credentials.
            if (!string.IsNullOrEmpty(jobStoreConfiguration.ReplicationSharedFolderCredentials.UserName))
            {
                return new FileDocumentStore(
                    jobStoreConfiguration.ReplicationSharedFolder,
                    jobStoreConfiguration.BufferSize,
                    jobStoreConfiguration.ReplicationSharedFolderCredentials.UserName,
                    jobStoreConfiguration.ReplicationSharedFolderCredentials.Password,
                    serializer);
            }

            // No user name is configured, so the shared folder store is created without
            // credentials.
            return new FileDocumentStore(
                jobStoreConfiguration.ReplicationSharedFolder,
                jobStoreConfiguration.BufferSize,
                serializer);
        }
    }
}
