/*
 * Keeps each job's documents (data, preview, info and controller info), named by job GUID plus a
 * per-type suffix, in a local document store, and can mirror them to a replication store on a
 * shared folder. Initialize must succeed before other calls. It creates the local store, builds
 * the replication store when replication is All, moves documents out of the old folder layout and
 * starts the disk space checker. Reads look in the local store first and then in replication;
 * saves go only to the local store, and Share copies a job to replication. Clean deletes stale
 * documents, and HasAvailableDiskSpace applies a low and resume threshold pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Configuration;
using Contracts;
using static Contracts.JobSuffixes;
using DocumentStore;
using DriveUtilities;
using NLog;

namespace JobStores
{
    public class JobStore : IJobStore
    {
        private readonly IDocumentStoreFactory factory;
        private readonly IJobStoreConfiguration jobStoreConfiguration;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly ISpaceCheckerFactory spaceCheckerFactory;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created in Initialize; the other members dereference it, so they need a successful
        /// Initialize first.
        /// </summary>
        private IDocumentStore localStore;
        /// <summary>
        /// Null when replication isn't All or the remote store couldn't be created. Every remote
        /// use checks for null.
        /// </summary>
        private IDocumentStore replicationStore;
        /// <summary>
        /// 0 or 1, changed only through Interlocked so that initialization runs once.
        /// </summary>
        private int initialized;
        /// <summary>
        /// Set to 1 when free space drops below the minimum, and cleared only once it reaches the
        /// resume threshold.
        /// </summary>
        private int stoppedReceiving;

        /// <summary>
        /// Old layout folders are named this prefix plus a controller id.
        /// </summary>
        private const string oldControllerPrefix = "controller-";
        /// <summary>
        /// Lists the jobs seen as receiving during the previous Clean. Its name doesn't parse as a
        /// GUID, so Clean never deletes it.
        /// </summary>
        private const string lastCleanReceivingJobsFileName = "lastCleanReceivingJobs.json";
        /// <summary>
        /// Configured disk sizes are in megabytes. Example: 500 MB becomes 524,288,000 bytes.
        /// </summary>
        private const long megabyteMultiplier = 1024 * 1024;
        
        /// <summary>
        /// Replaced whenever the disk space settings change after Initialize.
        /// </summary>
        private ISpaceChecker spaceChecker;
        private readonly IDriveUtilities driveUtilities;
        private readonly IEventLogState eventLogState;

        public JobStore(IDocumentStoreFactory factory,
            IJobStoreConfiguration jobStoreConfiguration,
            ILocationConfiguration locationConfiguration,
            ISpaceCheckerFactory spaceCheckerFactory,
            IDriveUtilities driveUtilities,
            IEventLogState eventLogState)
        {
            this.factory = factory;
            this.jobStoreConfiguration = jobStoreConfiguration;
            this.locationConfiguration = locationConfiguration;
            this.spaceCheckerFactory = spaceCheckerFactory;
            this.driveUtilities = driveUtilities;
            this.eventLogState = eventLogState;
            // The handler is attached in the constructor, so it can run before Initialize. The
            // null check on spaceChecker keeps it from creating a checker early.
            jobStoreConfiguration.ConfigurationChanged += ConfigurationChanged;
        }

        /// <summary>
        /// changedValues holds configuration keys, so each property name is mapped through GetKey
        /// before comparing.
        /// </summary>
        private void ConfigurationChanged(string[] changedValues)
        {
            string diskSpaceCheckInterval = jobStoreConfiguration.GetKey(nameof(IJobStoreConfiguration.DiskSpaceCheckIntervalInSeconds));
            string minimumDiskSpaceRequired = jobStoreConfiguration.GetKey(nameof(IJobStoreConfiguration.MinimumDiskSpaceRequired));

            // The old checker is disposed and released before a new one is built with the current
            // interval and minimum.
            if (spaceChecker != null && (changedValues.Contains(minimumDiskSpaceRequired) || changedValues.Contains(diskSpaceCheckInterval)))
            {
                spaceChecker.Dispose();
                spaceCheckerFactory.Release(spaceChecker);
                spaceChecker = spaceCheckerFactory.Create(jobStoreConfiguration.DiskSpaceCheckIntervalInSeconds,
                    jobStoreConfiguration.Path,
                    driveUtilities,
                    jobStoreConfiguration.MinimumDiskSpaceRequired * megabyteMultiplier);
            }

            string jobReplication = jobStoreConfiguration.GetKey(nameof(IJobStoreConfiguration.JobReplication));
            string sharedFolderCredentials = jobStoreConfiguration.GetKey(nameof(IJobStoreConfiguration.ReplicationSharedFolderCredentials));
            string replicationSharedFolder = jobStoreConfiguration.GetKey(nameof(IJobStoreConfiguration.ReplicationSharedFolder));
            
            // Only changes to the replication mode, credentials or shared folder rebuild the
            // replication store.
            if (!changedValues.Intersect(new[] { jobReplication, sharedFolderCredentials, replicationSharedFolder }).Any())
            {
                return;
            }

            CreateRemoteDocumentStore();
        }

        public bool Initialize()
        {
            // Exchange returns the previous value, so only the call that changes 0 to 1 goes on;
            // every later call returns true at once.
            if (Interlocked.Exchange(ref initialized, 1) == 1)
            {
                return true;
            }

            if (localStore == null)
            {
                localStore = factory.CreateLocal();
            }

            if (!localStore.Initialize())
            {
                // Resetting the flag lets a later call retry; the local store already created is
                // reused because of the null check above.
                Interlocked.Exchange(ref initialized, 0);
                return false;
            }

            CreateRemoteDocumentStore();
            // Wait blocks until migration finishes, so the old layout is gone before the space
            // checker starts. Failures surface as an AggregateException.
            MigrateFromOldStructure().Wait();

            long minimumDiskSpaceInBytes = jobStoreConfiguration.MinimumDiskSpaceRequired * megabyteMultiplier;
            spaceChecker = spaceCheckerFactory.Create(jobStoreConfiguration.DiskSpaceCheckIntervalInSeconds,
                jobStoreConfiguration.Path,
                driveUtilities,
                minimumDiskSpaceInBytes);

            return true;
        }

        private async Task MigrateFromOldStructure()
        {
            var folders = localStore.ListFolders("");

            // Matches old "controller-<id>" folders in the store root.
            var controllerFolders = folders.Where(f => f.StartsWith(oldControllerPrefix)).ToList();
            if (controllerFolders.Any())
            {
                await MigrateControllerFolders(controllerFolders).ConfigureAwait(false);
            }

            // Documents in the old receiving folder are moved to the root as well.
            if (folders.Contains(jobStoreConfiguration.ReceivingFolder))
            {
                await MigrateReceivingFolder().ConfigureAwait(false);
            }
        }

        private async Task MigrateControllerFolders(List<string> controllerFolders)
        {
            var controllerIdSuffix = jobItemSuffixes[typeof(ControllerInfo)];
            foreach (var controllerFolder in controllerFolders)
            {
                // The controller id is the folder name after the prefix; for example
                // "controller-A1" gives "A1".
                string controllerId = controllerFolder.Substring(oldControllerPrefix.Length);

                logger.Info($"Migrating job files from old controller folder [{controllerFolder}]");

                var documents = localStore.ListDocuments(controllerFolder);
                foreach (var document in documents)
                {
                    // Each document keeps its name but moves to the store root.
                    await localStore.Move(Path.Combine(controllerFolder, document), document).ConfigureAwait(false);

                    // The document name without its last extension is taken as the job id, and a
                    // ControllerInfo is written only if none exists, so existing ownership is
                    // kept.
                    var jobId = Path.GetFileNameWithoutExtension(document);
                    var controllerDocument = jobId + controllerIdSuffix;
                    if (!localStore.Contains(controllerDocument))
                    {
                        await localStore.Save(controllerDocument, new ControllerInfo(controllerId)).ConfigureAwait(false);
                    }
                }

                logger.Debug($"Removing controller folder [{controllerFolder}]");
                // The folder is removed only if nothing is left in it.
                localStore.DeleteFolderIfEmpty(controllerFolder);
            }
        }

        private async Task MigrateReceivingFolder()
        {
            logger.Info("Migrating job files from old receiving folder.");

            var documents = localStore.ListDocuments(jobStoreConfiguration.ReceivingFolder);
            foreach (var document in documents)
            {
                // Unlike controller folders, these moves create no ControllerInfo, so such jobs
                // have no owner.
                await localStore.Move(Path.Combine(jobStoreConfiguration.ReceivingFolder, document), document).ConfigureAwait(false);
            }

            logger.Debug("Removing receiving folder.");
            localStore.DeleteFolderIfEmpty(jobStoreConfiguration.ReceivingFolder);
        }

        private void CreateRemoteDocumentStore()
        {
            // A remote store is built only for JobReplication.All; any other mode clears the
            // field.
            if (jobStoreConfiguration.JobReplication == JobReplication.All)
            {
                try
                {
                    replicationStore = factory.CreateRemote();
                }
                catch (ArgumentException e)
                {
                    // Only ArgumentException, such as an empty shared folder path, is handled
                    // here; other exceptions from CreateRemote propagate.
                    logger.Error(e, $"Failed to create Document Store in path [{jobStoreConfiguration.ReplicationSharedFolder}].");

                    replicationStore = null;
                }

                // The result of Initialize is not checked, so the store stays set even if it
                // fails.
                replicationStore?.Initialize();
            }
            else
            {
                replicationStore = null;
            }
        }

        /// <summary>
        /// New job data is always written to the local store.
        /// </summary>
        public Stream Create(Guid jobId) => localStore.Create(GetDocumentName<JobSuffixes.JobData>(jobId), false);

        public string GetPathToJob(Guid jobId)
        {
            // Builds the local path from the configured root without checking that the file exists
            // or looking at the replication store.
            return Path.Combine(jobStoreConfiguration.Path, GetDocumentName<JobData>(jobId));
        }

        /// <summary>
        /// Example: a job GUID followed by the suffix that jobItemSuffixes maps to T, such as the
        /// JobData suffix. T must have an entry in that map.
        /// </summary>
        private static string GetDocumentName<T>(Guid jobId) => $"{jobId}{jobItemSuffixes[typeof(T)]}";

        public Stream Open(Guid jobId)
        {
            var documentName = GetDocumentName<JobSuffixes.JobData>(jobId);

            return FindStore(documentName).Open(documentName);
        }

        /// <summary>
        /// Lookup order is local first, then replication. A document missing from both throws
        /// InvalidOperationException, which Open, Load, GetDataFileSize and LastModified pass on.
        /// </summary>
        private IDocumentStore FindStore(string documentName)
        {
            if (localStore.Contains(documentName))
            {
                return localStore;
            }

            if (replicationStore != null && replicationStore.Contains(documentName))
            {
                return replicationStore;
            }

            throw new InvalidOperationException("Document " + documentName + " was not found!");
        }

        /// <summary>
        /// A job counts as present when its JobData document exists in either store.
        /// </summary>
        public bool Contains(Guid jobId)
        {
            var documentName = GetDocumentName<JobSuffixes.JobData>(jobId);
            return Contains(documentName);
        }

        private bool Contains(string documentName)
        {
            return localStore.Contains(documentName) ||
                    (replicationStore != null && replicationStore.Contains(documentName));
        }

        public bool Contains<T>(Guid jobId)
        {
            var documentName = GetDocumentName<T>(jobId);
            return Contains(documentName);
        }

        public async Task<byte[]> LoadJobPreview(Guid jobId)
        {
            var documentName = GetDocumentName<JobPreview>(jobId);

            // The untyped Load result is cast to byte[], matching how SaveJobPreview stores the
            // preview.
            return (byte[])await FindStore(documentName).Load(documentName).ConfigureAwait(false);
        }

        public async Task<T> Load<T>(Guid jobId)
        {
            var documentName = GetDocumentName<T>(jobId);

            return await FindStore(documentName).Load<T>(documentName).ConfigureAwait(false);
        }

        public Task SaveJobPreview(Guid jobId, byte[] jobPreview)
        {
            var documentName = GetDocumentName<JobPreview>(jobId);

            // Saves go to the local store only; Share is the only path that writes to replication.
            return localStore.Save(documentName, jobPreview);
        }

        public Task Save<T>(Guid jobId, T item)
        {
            var documentName = GetDocumentName<T>(jobId);

            return localStore.Save(documentName, item);
        }

        /// <summary>
        /// Returns false when the document already exists locally (the replication store is not
        /// checked) or when the save throws; in that case the exception is logged as a warning.
        /// </summary>
        public async Task<bool> TrySave<T>(Guid jobId, T item)
        {
            var documentName = GetDocumentName<T>(jobId);
            try
            {
                if (localStore.Contains(documentName))
                {
                    return false;
                }

                await localStore.Save(documentName, item).ConfigureAwait(false);
                return true;
            }
            catch (Exception e)
            {
                logger.Warn(e, $"Saving of file {documentName} failed.");
                return false;
            }
        }

        public async Task<bool> Delete<T>(Guid jobId)
        {
            return await Delete(GetDocumentName<T>(jobId)).ConfigureAwait(false);
        }

        private async Task<bool> Delete(string documentName)
        {
            bool success = true;

            // The replica is deleted only when a replication store exists and the current location
            // is spooling.
            if (replicationStore != null && locationConfiguration.Current.Spooling)
            {
                success = await replicationStore.Delete(documentName).ConfigureAwait(false);
            }

            // The local copy is deleted only after the replica delete succeeds, so a failed remote
            // delete keeps the local document too.
            if (success)
            {
                success = await localStore.Delete(documentName).ConfigureAwait(false);
            }

            return success;
        }

        public async Task<bool> DeleteJob(Guid jobId)
        {
            var documentNames = CreateDocumentNamesFromGuid(jobId);

            bool success = true;

            foreach (var documentName in documentNames)
            {
                // The &= operator always runs the awaited Delete, so every document is tried even
                // after a failure; the result is true only if all four deletes succeed.
                success &= await Delete(documentName).ConfigureAwait(false);
            }

            return success;
        }

        private static List<string> CreateDocumentNamesFromGuid(Guid jobId) =>
            new List<string>
            {
                GetDocumentName<JobData>(jobId),
                GetDocumentName<JobPreview>(jobId),
                GetDocumentName<JobInfo>(jobId),
                GetDocumentName<ControllerInfo>(jobId)
            };

        /// <summary>
        /// Uses the local store only; Clean calls this for documents it listed there.
        /// </summary>
        private DateTime GetLastModified(string documentName) => localStore.GetDocumentInfo(documentName).LastModified;

        /// <summary>
        /// Attempts to clean up old jobs files without removing files of currently received jobs
        /// </summary>
        /// <param name="jobsToKeep"> List of job IDs that should be spared from the cleanup</param>
        public async Task Clean(List<Guid> jobsToKeep, string controllerId)
        {
            logger.Trace($"Jobs to keep when cleaning [{string.Join(",", jobsToKeep)}].");

            // Documents changed within the last five minutes are never deleted.
            var newestJobsLimit = DateTime.UtcNow.AddMinutes(-5);
            var documentsInStore = localStore.ListDocuments("");

            // This must run before the loop: it also rewrites the receiving jobs file for the next
            // Clean.
            var currentReceivingJobs = await GetCurrentlyReceivingJobs(documentsInStore).ConfigureAwait(false);

            List<string> documentsToDelete = new List<string>();
            foreach (var document in documentsInStore)
            {
                var jobGuid = GuidFromFileName(document);

                // Names that aren't GUIDs give Guid.Empty and are skipped. A job must also not be
                // receiving, not be in jobsToKeep and be old enough.
                var deleteDocument = jobGuid != Guid.Empty &&
                                     !currentReceivingJobs.Contains(jobGuid) &&
                                     !jobsToKeep.Contains(jobGuid) &&
                                     GetLastModified(document) < newestJobsLimit;
                if (deleteDocument)
                {
                    // Ownership needs a document lookup, so it is checked only after the cheaper
                    // conditions pass.
                    deleteDocument = await JobBelongsToController(jobGuid, controllerId).ConfigureAwait(false);
                }

                if (deleteDocument)
                {
                    documentsToDelete.Add(document);
                }
            }

            logger.Debug($"[{documentsToDelete.Count}] redundant job files found for controller [{controllerId}].");
            logger.Trace($"Job files to be deleted [{string.Join(", ", documentsToDelete)}].");

            // Deletes run concurrently through Delete, so replicas are removed too when spooling.
            // The bool results are ignored, but exceptions propagate.
            await Task.WhenAll(documentsToDelete.Select(document => Delete(document))).ConfigureAwait(false);
        }

        /// <summary>
        /// Try determining the list of jobs that are currently being received locally.
        /// </summary>
        private async Task<IEnumerable<Guid>> GetCurrentlyReceivingJobs(List<string> documentsInStore)
        {
            List<Guid> receivingJobsFromLastClean;
            if (localStore.Contains(lastCleanReceivingJobsFileName))
            {
                // These jobs were already reported as receiving by the previous Clean.
                receivingJobsFromLastClean = await localStore.Load<List<Guid>>(lastCleanReceivingJobsFileName).ConfigureAwait(false);
            }
            else
            {
                receivingJobsFromLastClean = new List<Guid>();
            }

            var receivingJobs = GetReceivingJobs(documentsInStore);

            if (localStore.Contains(lastCleanReceivingJobsFileName))
            {
                // The old list is removed and replaced only when there are receiving jobs, so an
                // empty result leaves no file.
                await localStore.Delete(lastCleanReceivingJobsFileName).ConfigureAwait(false);
            }

            if (receivingJobs.Count > 0)
            {
                await localStore.Save(lastCleanReceivingJobsFileName, receivingJobs).ConfigureAwait(false);
            }


            // Returns only jobs that are receiving now and weren't at the last Clean. Example:
            // last time {A}, now {A, B} gives {B}, so A is no longer protected and may be deleted
            // if it is old enough and owned by this controller.
            return receivingJobs.Except(receivingJobsFromLastClean);
        }

        /// <summary>
        /// Scans only the root of the local store.
        /// </summary>
        public List<Guid> GetReceivingJobs() => GetReceivingJobs(localStore.ListDocuments(""));

        /// <summary>
        /// Returns receiving jobs from a list of document names.
        /// </summary>
        /// <param name="documents">List of documents to look for receiving jobs in.</param>
        private List<Guid> GetReceivingJobs(List<string> documents)
        {
            // A receiving job consists of two files: metadata and job contents.
            var partiallyReceivedJobs = documents
                .Where(d => d.EndsWith(jobItemSuffixes[typeof(ControllerInfo)]))
                .Select(GuidFromFileName).Where(guid => guid != Guid.Empty).ToList();

            var fullyReceivedJobs = documents
                .Where(d => d.EndsWith(jobItemSuffixes[typeof(JobData)]))
                .Select(GuidFromFileName).Where(guid => guid != Guid.Empty).ToList();

            // Returns items from first collection that don't appear in the second collection.
            // In this case list of fully received jobs (with both files) is subtracted from the list of partially received jobs (with at least metadata file)
            // This gives the list of jobs which have metadata file only and we've got the job contents file in the last attempt to clean up old files.
            return partiallyReceivedJobs.Except(fullyReceivedJobs).ToList();
        }

        private Guid GuidFromFileName(string fileName)
        {
            // TryParse leaves Guid.Empty when parsing fails. Example:
            // "lastCleanReceivingJobs.json" becomes "lastCleanReceivingJobs", which gives
            // Guid.Empty.
            Guid.TryParse(Path.GetFileNameWithoutExtension(fileName), out var result);
            return result;
        }

        private async Task<bool> JobBelongsToController(Guid jobGuid, string controllerId)
        {
            if (!Contains<ControllerInfo>(jobGuid))
            {
                // If there is no controller info, the job is cleaned by any controller
                // Otherwise jobs that didn't even start receiving would be left forever
                return true;
            }

            // Contains and Load check both stores, so ownership can come from a replicated
            // ControllerInfo. The ids are compared with exact string equality.
            var savedControllerInfo = await Load<ControllerInfo>(jobGuid).ConfigureAwait(false);
            return controllerId == savedControllerInfo.Id;
        }

        public long GetDataFileSize(Guid jobId)
        {
            var documentName = GetDocumentName<JobData>(jobId);
            // Throws through FindStore when JobData is in neither store.
            return FindStore(documentName).GetDocumentInfo(documentName).Size;
        }

        public async Task Share(Guid jobId)
        {
            if (replicationStore == null)
            {
                return;
            }

            try
            {
                // JobInfo is loaded first, so a missing JobInfo throws before anything is copied
                // and ends in the catch below.
                var jobInfo = await Load<JobInfo>(jobId).ConfigureAwait(false);

                // The data copy and the JobInfo save run concurrently. ControllerInfo is not
                // replicated.
                var operations = new List<Task>
                {
                    Share<JobData>(jobId),
                    replicationStore.Save(GetDocumentName<JobInfo>(jobId), jobInfo)
                };

                // Contains checks both stores, but Share<T> reads the preview from the local
                // store.
                if (Contains<JobPreview>(jobId))
                {
                    operations.Add(Share<JobPreview>(jobId));
                }

                await Task.WhenAll(operations).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Replication failures are logged and never reach the caller; parts that already
                // finished stay in the replication store.
                logger.Warn(e, $"Could not replicate job [{jobId}].");
            }
        }

        private async Task Share<T>(Guid jobId)
        {
            var documentName = GetDocumentName<T>(jobId);

            logger.Debug($"Replicating document [{documentName}].");

            // Both streams are disposed by the using blocks even when the copy fails. The document
            // must exist locally.
            using (var source = localStore.Open(documentName))
            using (var destination = replicationStore.Create(documentName, false))
            {
                await source.Copy(destination, jobStoreConfiguration.BufferSize).ConfigureAwait(false);
            }
        }

        public DateTime LastModified(Guid jobId)
        {
            string documentName = GetDocumentName<JobData>(jobId);
            // Local first, then replication, as in FindStore; throws when the job data is in
            // neither.
            return FindStore(documentName).GetDocumentInfo(documentName).LastModified;
        }

        public bool HasAvailableDiskSpace()
        {
            // spaceChecker is set in Initialize, so this needs a successful Initialize.
            var freeBytes = spaceChecker.GetFreeBytes();

            logger.Info($"Free disk space is {freeBytes / megabyteMultiplier} MB, [{nameof(IJobStoreConfiguration.MinimumDiskSpaceRequired)}] is {jobStoreConfiguration.MinimumDiskSpaceRequired} MB, and [{nameof(IJobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception)}] is {jobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception} MB");

            // If the minimum is above the resume threshold, no free space value falls between
            // them, so a stopped job store resumes as soon as free space reaches the minimum.
            if (jobStoreConfiguration.MinimumDiskSpaceRequired > jobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception)
            {
                logger.Warn($"Value of [{nameof(IJobStoreConfiguration.MinimumDiskSpaceRequired)}] is greater than [{nameof(IJobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception)}]: {jobStoreConfiguration.MinimumDiskSpaceRequired}MB vs {jobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception}MB");
            }

            bool continueRecieving = true;
            // This is checked on every call, whether or not reception was stopped. It is true only
            // when free space is strictly above the resume threshold.
            if (SufficientDiskSpace(freeBytes))
            {
                string message =
                    $"Enough free space available again. [{nameof(IJobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception)}] is {jobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception}MB, available space is {freeBytes / megabyteMultiplier}MB ";
                eventLogState.LogDiskSpaceRestored(message);
            }

            if (DiskSpaceRunningLow(freeBytes))
            {
                eventLogState.LogDiskSpaceIsRunningLow("Disk space is running low on job store drive.");
                logger.Warn("Disk space is running low on job store drive.");
            }
            // Example with minimum 500 MB and resume 1000 MB: 400 MB free sets the flag and
            // returns false. 700 MB while stopped returns false. 700 MB while not stopped warns
            // and returns true. 1200 MB clears the flag and returns true.
            if (LessThanMinimumRequiredDiskSpace(freeBytes)) // we don't have enough space
            {
                // stop recieving
                Interlocked.Exchange(ref stoppedReceiving, 1);
                var message =
                    $"Not enough available disk space. [{nameof(IJobStoreConfiguration.MinimumDiskSpaceRequired)}] is {jobStoreConfiguration.MinimumDiskSpaceRequired}MB, available space is {freeBytes / megabyteMultiplier}MB";
                eventLogState.LogNoDiskSpaceAvailable(message);
                logger.Warn(message);
                return false;
            }
            else
            {
                //have minimum space
                //check if we stopped because of resume reception scenario
                var isReceptionStopped = Interlocked.CompareExchange(ref stoppedReceiving, 0, 0) == 1;
                // Between the minimum and the resume threshold, a job store that was stopped stays
                // stopped.
                if (freeBytes < jobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception*megabyteMultiplier && isReceptionStopped)
                {
                    return false; // we have enoug starting size, but we previously ran out, and we have not hit resume size
                }
                else
                {
                    //we have enough to receive again, disable flag that we ran out of disk at one point
                    if (isReceptionStopped)
                    {
                        //clear reception flag
                        Interlocked.Exchange(ref stoppedReceiving, 0);
                        var message =
                            $"Enough free space available again. [{nameof(IJobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception)}] is {jobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception}MB, available space is {freeBytes/ megabyteMultiplier}MB ";
                        logger.Info(message);
                    }

                }
            }

            // Every path that reaches this returns true.
            return continueRecieving;
        }

        private bool LessThanMinimumRequiredDiskSpace(long freeBytes)
        {
            // Strictly below the minimum; exactly the minimum counts as enough.
            return freeBytes < jobStoreConfiguration.MinimumDiskSpaceRequired * megabyteMultiplier;
        }

        private bool SufficientDiskSpace(long freeBytes)
        {
            // Strictly above the resume threshold, so exactly that value is not reported as
            // restored.
            return freeBytes > jobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception * megabyteMultiplier;
        }

        private bool DiskSpaceRunningLow(long freeBytes)
        {
            // The band from the minimum (inclusive) up to the resume threshold (exclusive). It is
            // empty when the minimum is not below the resume threshold.
            return freeBytes >= jobStoreConfiguration.MinimumDiskSpaceRequired * megabyteMultiplier &&
                   freeBytes < jobStoreConfiguration.MinimumDiskSpaceRequiredToResumeReception * megabyteMultiplier;
        }
    }
}
