/*
 * Exercises the job store in a folder under the test base. It covers writing, loading and deleting
 * a job's data and typed documents, moving legacy subfolders on Initialize, and cleaning old jobs.
 * It also covers disk space thresholds that stop and resume reception, replication to a shared
 * folder, and the cron trigger that persists its last run time. Each test installs the store and
 * remote proxies and resolves IJobStore or CronTrigger from the container. Tests change settings
 * with SetSetting and inspect or backdate files in the store folder directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Contracts;
using DriveUtilities;
using JobStores;
using RemoteProxies;
using Xunit;

namespace Tests
{
    public class JobStoreTests : SpoolerTestBase
    {
        /// <summary>
        /// The store's folder; tests check and alter the files in it directly.
        /// </summary>
        private readonly string store;

        public JobStoreTests()
        {
            store = Path.Combine(folder, "JobStore");
        }

        /// <summary>
        /// Initialize must succeed so the store folder exists before any write.
        /// </summary>
        private IJobStore CreateJobStore()
        {
            Install(new JobStoreInstaller(), new RemoteProxiesInstaller());
            var jobStore = container.Resolve<IJobStore>();
            Assert.True(jobStore.Initialize());
            return jobStore;
        }

        /// <summary>
        /// ASCII bytes make the data size equal the string length, for example 8 for "%!PS job", as
        /// GetDataFileSize confirms.
        /// </summary>
        private static async Task WriteJob(IJobStore jobStore, Guid jobId, string data)
        {
            using (var stream = jobStore.Create(jobId))
            {
                var bytes = Encoding.ASCII.GetBytes(data);
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Backdates every file of the job by one hour so Clean counts it as old. Jobs not passed
        /// here keep a fresh write time.
        /// </summary>
        private void MakeOld(Guid jobId)
        {
            foreach (var file in Directory.GetFiles(store, jobId + ".*"))
            {
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
            }
        }

        [Fact]
        public async Task SavesJobDataAndInfoAndLoadsThemBack()
        {
            var jobStore = CreateJobStore();
            var jobId = Guid.NewGuid();

            await WriteJob(jobStore, jobId, "%!PS job");
            await jobStore.Save(jobId, new JobInfo { Id = jobId, Title = "report.pdf", Size = 8 });
            await jobStore.SaveJobPreview(jobId, new byte[] { 1, 2, 3 });

            // Job data lives in a .job file named after the GUID, which is also the path
            // GetPathToJob returns.
            Assert.True(File.Exists(Path.Combine(store, jobId + ".job")));
            Assert.Equal(Path.Combine(store, jobId + ".job"), jobStore.GetPathToJob(jobId));
            using (var reader = new StreamReader(jobStore.Open(jobId)))
            {
                Assert.Equal("%!PS job", reader.ReadToEnd());
            }
            Assert.Equal("report.pdf", (await jobStore.Load<JobInfo>(jobId)).Title);
            Assert.Equal(new byte[] { 1, 2, 3 }, await jobStore.LoadJobPreview(jobId));
            Assert.Equal(8, jobStore.GetDataFileSize(jobId));
            // TrySave gives false because a JobInfo was already saved for this job.
            Assert.False(await jobStore.TrySave(jobId, new JobInfo()));
        }

        [Fact]
        public async Task ContainsDeleteAndDeleteJob()
        {
            var jobStore = CreateJobStore();
            var jobId = Guid.NewGuid();
            await WriteJob(jobStore, jobId, "data");
            await jobStore.Save(jobId, new JobInfo { Id = jobId });

            Assert.True(jobStore.Contains(jobId));
            Assert.True(jobStore.Contains<JobInfo>(jobId));
            // Deleting only the JobInfo leaves the job's data, so Contains stays true.
            Assert.True(await jobStore.Delete<JobInfo>(jobId));
            Assert.False(jobStore.Contains<JobInfo>(jobId));
            Assert.True(jobStore.Contains(jobId));

            // DeleteJob removes every file of the job. The folder ends up empty, and Open then
            // throws InvalidOperationException.
            Assert.True(await jobStore.DeleteJob(jobId));
            Assert.False(jobStore.Contains(jobId));
            Assert.Empty(Directory.GetFiles(store));
            Assert.Throws<InvalidOperationException>(() => jobStore.Open(jobId));
        }

        [Fact]
        public void InitializeFailsAgainUntilTheStoreFolderCanBeCreated()
        {
            // A file sitting where the store folder belongs makes folder creation fail.
            File.WriteAllText(store, "");
            Install(new JobStoreInstaller(), new RemoteProxiesInstaller());
            var jobStore = container.Resolve<IJobStore>();

            // Each call fails while the file is there and succeeds once it is gone, so Initialize
            // can be retried.
            Assert.False(jobStore.Initialize());
            Assert.False(jobStore.Initialize());
            File.Delete(store);
            Assert.True(jobStore.Initialize());
            Assert.True(Directory.Exists(store));
        }

        [Fact]
        public async Task InitializeMigratesOldControllerAndReceivingFolders()
        {
            var fromController = Guid.NewGuid();
            var fromReceiving = Guid.NewGuid();
            // The legacy layout: a controller-<id> subfolder and a Receiving subfolder, each
            // holding one job file.
            Directory.CreateDirectory(Path.Combine(store, "controller-spoc1"));
            Directory.CreateDirectory(Path.Combine(store, "Receiving"));
            File.WriteAllText(Path.Combine(store, "controller-spoc1", fromController + ".job"), "a");
            File.WriteAllText(Path.Combine(store, "Receiving", fromReceiving + ".job"), "b");

            var jobStore = CreateJobStore();

            Assert.True(jobStore.Contains(fromController));
            Assert.True(jobStore.Contains(fromReceiving));
            // A job from controller-spoc1 gains a ControllerInfo with id spoc1, while a job from
            // Receiving gains none.
            Assert.Equal("spoc1", (await jobStore.Load<ControllerInfo>(fromController)).Id);
            Assert.False(jobStore.Contains<ControllerInfo>(fromReceiving));
            // Both subfolders are removed once their files are moved to the store root.
            Assert.Empty(Directory.GetDirectories(store));
        }

        [Fact]
        public async Task CleanDeletesOnlyOldJobsOfThisControllerThatAreNotKeptOrReceiving()
        {
            var jobStore = CreateJobStore();
            var listed = Guid.NewGuid();
            var receiving = Guid.NewGuid();
            var ownOld = Guid.NewGuid();
            var otherControllers = Guid.NewGuid();
            var recent = Guid.NewGuid();
            // receiving gets only a ControllerInfo and no data, and GetReceivingJobs lists it
            // later. recent is never backdated.
            foreach (var job in new[] { listed, ownOld, otherControllers, recent })
            {
                await WriteJob(jobStore, job, "data");
            }
            await jobStore.Save(ownOld, new ControllerInfo("spoc1"));
            await jobStore.Save(otherControllers, new ControllerInfo("spoc2"));
            await jobStore.Save(receiving, new ControllerInfo("spoc1"));
            foreach (var job in new[] { listed, receiving, ownOld, otherControllers })
            {
                MakeOld(job);
            }

            // listed is spared because it is on the keep list, otherControllers because it belongs
            // to spoc2, and recent because it is not old. ownOld goes along with its
            // ControllerInfo.
            await jobStore.Clean(new List<Guid> { listed }, "spoc1");

            Assert.True(jobStore.Contains(listed));
            Assert.True(jobStore.Contains<ControllerInfo>(receiving));
            Assert.Equal(new List<Guid> { receiving }, jobStore.GetReceivingJobs());
            Assert.False(jobStore.Contains(ownOld));
            Assert.False(jobStore.Contains<ControllerInfo>(ownOld));
            Assert.True(jobStore.Contains(otherControllers));
            Assert.True(jobStore.Contains(recent));

            // Still not received at the next clean: no longer spared.
            await jobStore.Clean(new List<Guid> { listed }, "spoc1");
            Assert.False(jobStore.Contains<ControllerInfo>(receiving));
        }

        [Fact]
        public void HasAvailableDiskSpaceFollowsTheThresholds()
        {
            // Free space is measured once in megabytes, and the thresholds below are set relative
            // to it.
            long freeMegabytes = new DriveSpace().GetAvailableFreeSpace(folder) / (1024 * 1024);
            var jobStore = CreateJobStore();

            // Both thresholds start far below the free space.
            SetSetting("minimumDiskSpaceRequired", "1");
            SetSetting("minimumDiskSpaceRequiredToResumeReception", "2");
            Assert.True(jobStore.HasAvailableDiskSpace());

            // Running low but above the minimum: still receiving.
            SetSetting("minimumDiskSpaceRequiredToResumeReception", (freeMegabytes + 1000).ToString());
            Assert.True(jobStore.HasAvailableDiskSpace());

            // Below the minimum: reception stops.
            SetSetting("minimumDiskSpaceRequired", (freeMegabytes + 500).ToString());
            Assert.False(jobStore.HasAvailableDiskSpace());

            // Above the minimum again, but below the resume threshold: still stopped.
            SetSetting("minimumDiskSpaceRequired", "1");
            Assert.False(jobStore.HasAvailableDiskSpace());

            // Above the resume threshold: receiving again.
            SetSetting("minimumDiskSpaceRequiredToResumeReception", "2");
            Assert.True(jobStore.HasAvailableDiskSpace());
        }

        [Fact]
        public async Task ReplicationSharesJobsAndAnEmptyReplicationFolderLeavesItOff()
        {
            var replication = Path.Combine(folder, "Replication");
            SetSetting("jobReplication", "All");
            SetSetting("replicationSharedFolder", replication);
            var jobStore = CreateJobStore();
            var jobId = Guid.NewGuid();
            await WriteJob(jobStore, jobId, "shared");
            await jobStore.Save(jobId, new JobInfo { Id = jobId });

            // Share copies the data and the JobInfo into the shared folder as .job and .jobinfo
            // files.
            await jobStore.Share(jobId);

            Assert.Equal("shared", File.ReadAllText(Path.Combine(replication, jobId + ".job")));
            Assert.True(File.Exists(Path.Combine(replication, jobId + ".jobinfo")));
            // The setting is emptied inside the lambda, so only CreateRemote is expected to throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() =>
            {
                SetSetting("replicationSharedFolder", "");
                container.Resolve<IDocumentStoreFactory>().CreateRemote();
            });
        }

        [Fact]
        public async Task CronTriggerRunsItsActionAndPersistsTheLastTriggerTime()
        {
            Install(new JobStoreInstaller(), new RemoteProxiesInstaller());
            var name = Path.Combine(folder, "cleaner");
            var triggered = new SemaphoreSlim(0);
            string persistedText = null;
            using (var trigger = container.Resolve<CronTrigger>())
            {
                // A seconds-first rule that fires every second. name is the path prefix of the
                // .time file the trigger persists.
                trigger.Initialize("* * * * * ?", () =>
                {
                    // Read here: the previous run's time is written, and this run's write only follows the action.
                    if (File.Exists(name + ".time")) persistedText = File.ReadAllText(name + ".time");
                    triggered.Release();
                    return Task.CompletedTask;
                }, name);

                // Waiting for two runs ensures persistedText holds the first run's time.
                Assert.True(await triggered.WaitAsync(TimeSpan.FromSeconds(10)));
                Assert.True(await triggered.WaitAsync(TimeSpan.FromSeconds(10)));
            }

            // The persisted time is local time in this format, so it is compared with
            // DateTime.Now.
            var persisted = DateTime.ParseExact(persistedText, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.True(DateTime.Now - persisted < TimeSpan.FromSeconds(30));

            // A daily run missed since the persisted last trigger time runs at once, not as late as it was missed.
            name = Path.Combine(folder, "daily");
            // The last trigger was one second after midnight two days ago, so yesterday's and
            // today's midnight runs were both missed.
            File.WriteAllText(name + ".time", DateTime.Today.AddDays(-2).AddSeconds(1).ToString("yyyy-MM-dd HH:mm:ss"));
            var missed = new SemaphoreSlim(0);
            using (var trigger = container.Resolve<CronTrigger>())
            {
                trigger.Initialize("0 0 0 * * ?", () =>
                {
                    missed.Release();
                    return Task.CompletedTask;
                }, name);

                // Without a catch-up run, the action would wait for the next midnight and this
                // 10-second wait would fail.
                Assert.True(await missed.WaitAsync(TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public async Task CronTriggerWithAnInvalidRuleNeverRuns()
        {
            Install(new JobStoreInstaller(), new RemoteProxiesInstaller());
            var ran = false;
            using (var trigger = container.Resolve<CronTrigger>())
            {
                // The rule cannot be parsed, and the 1.5-second wait is longer than a per-second
                // rule's interval.
                trigger.Initialize("every minute", () =>
                {
                    ran = true;
                    return Task.CompletedTask;
                }, Path.Combine(folder, "invalid"));
                await Task.Delay(1500);
            }

            Assert.False(ran);
            // With no run, no time file is written.
            Assert.False(File.Exists(Path.Combine(folder, "invalid.time")));
        }
    }
}
