/*
 * Schedules recurring job store cleaning against a job list fetched from the job list provider.
 * JobCleaner binds a CronTrigger to CleanAll with the configured spooler cleaner schedule, and
 * binds it again whenever that configuration key changes. Each run checks that some location
 * spools, asks the provider for a spoc id and then the job list for it, and passes both to the job
 * store's Clean. Dispose unhooks the configuration event, disposes the trigger and stops the
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Configuration;
using NLog;
using Performance;

namespace JobStores
{
    public class JobCleaner : IJobCleaner
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IJobListProvider jobListProvider;
        private CronTrigger trigger;
        private readonly IJobStore jobStore;
        private readonly IJobStoreConfiguration jobStoreConfiguration;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly IPerformance performance;
        /// <summary>
        /// Set only when the provider's Start succeeds, so a failed Initialize can be retried.
        /// </summary>
        private bool initialized;
        private const string triggerName = "cleaner";

        public JobCleaner(IJobListProvider jobListProvider, CronTrigger trigger, IJobStore jobStore, IJobStoreConfiguration jobStoreConfiguration, ILocationConfiguration locationConfiguration, IPerformance performance)
        {
            this.jobListProvider = jobListProvider;
            this.trigger = trigger;
            this.jobStore = jobStore;
            this.jobStoreConfiguration = jobStoreConfiguration;
            this.locationConfiguration = locationConfiguration;
            this.performance = performance;

            // Subscribed in the constructor, so Dispose is what releases this handler.
            jobStoreConfiguration.ConfigurationChanged += ConfigurationChanged;
        }

        /// <summary>
        /// Only acts when the schedule key is among the changed values, rebinding the trigger under
        /// the same name.
        /// </summary>
        private void ConfigurationChanged(string[] changedValues)
        {
            var key = jobStoreConfiguration.GetKey(nameof(IJobStoreConfiguration.SpoolerCleanerSchedule));
            if (changedValues.Contains(key))
            {
                trigger.Initialize(jobStoreConfiguration.SpoolerCleanerSchedule, CleanAll, triggerName);
            }
        }

        public async Task<bool> Initialize()
        {
            // Calls after a successful start do nothing and report success.
            if (initialized)
            {
                return true;
            }
            // The trigger is bound before the provider starts, and is bound again on every call
            // while Start keeps returning false.
            trigger.Initialize(jobStoreConfiguration.SpoolerCleanerSchedule, CleanAll, triggerName);
            return initialized = await jobListProvider.Start().ConfigureAwait(false);
        }

        protected async Task CleanAll()
        {
            logger.Info("JobCleaner started.");
            // Skipped when no location has Spooling set, including when Locations is empty.
            if (!locationConfiguration.Locations.Any(l => l.Value.Spooling))
            {
                logger.Info("No spooling locations, skipping JobStore folder cleaning this time.");
                return;
            }

            string spocId = await jobListProvider.GetSpocId().ConfigureAwait(false);
            // A null spoc id skips the list request, and either null is treated as the server
            // being unavailable; an empty list is not null, so it still reaches Clean.
            List<Guid> jobList = spocId == null ? null : await jobListProvider.GetJobList(spocId).ConfigureAwait(false);
            if (jobList == null)
            {
                logger.Debug("Server is not available, skipping JobStore folder cleaning this time.");
                return;
            }

            try
            {
                // The lambda overload builds the performance message only when debug logging is
                // enabled.
                logger.Debug(() => performance.PerformanceInfo("JobStore folder is being cleaned."));
                await jobStore.Clean(jobList, spocId).ConfigureAwait(false);
                logger.Debug(() => performance.PerformanceInfo("JobStore folder was just cleaned."));
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the next scheduled run simply tries
                // again.
                logger.Error(e, "Problem occurred during cleaning jobstore. Jobs will be cleaned next time.");
            }
        }

        public Task<string> GetSpocId()
        {
            return jobListProvider.GetSpocId();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Unsubscribing before the trigger is nulled keeps ConfigurationChanged from calling
            // Initialize on a null trigger.
            jobStoreConfiguration.ConfigurationChanged -= ConfigurationChanged;
            // A repeated Dispose skips the already nulled trigger, but the provider's Stop is
            // still called each time.
            trigger?.Dispose();
            trigger = null;
            jobListProvider.Stop();
        }
    }
}
