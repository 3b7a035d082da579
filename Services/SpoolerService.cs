/*
 * Runs a spooler's request side: it registers named handlers on the message bus for printing,
 * cancelling, progress, deletion, previews, location changes and user or billing lookups, then
 * brings up the job store, cleaner, print notifier and user server in order. A print request is
 * queued per printer host so jobs for one printer run one after another, and each job is printed
 * here or forwarded to the next spooler on its path. Each job gets a progress source while it
 * runs, and that source is what cancel and progress requests look up by job id. A finished job may
 * be reported for accounting, and `Stop` waits for all queued print chains and tracked requests to
 * finish.
 */
using Common;
using Configuration;
using Contracts;
using Contracts.DataTransfer.Accounting;
using JobReceiver;
using JobStores;
using Logging;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using RemoteProxies;
using SafeQ.Api.SpoolerController;
using SafeQ.Api.SpoolerController.Models;
using Spooler;
using SpoolerInterface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using Ymq;

namespace Services
{
    /// <summary>
    /// Serves both as the bus-facing service and as the printer used by its own handlers; queued
    /// print work flows through `QueuePrintRequestOnPrinter` into `Print`, which delegates to
    /// `PrintJob` and then to local or remote delivery.
    /// </summary>
    public class SpoolerService : ISpoolerService, IPrinter
    {
        private readonly IConfiguration configuration;
        private readonly IYmq ymq;
        /// <summary>
        /// Not readonly because `Stop` swaps in a surrogate notifier, so results of prints still
        /// finishing after stop go to the surrogate instead of the stopped notifier.
        /// </summary>
        private IPrintNotifier printNotifier;
        private readonly IUserServer userServer;
        private readonly IUiProxy uiProxy;
        private readonly IConfigurationProvider configurationProvider;
        private readonly IJobStore jobStore;
        private readonly IJobCleaner jobCleaner;
        private readonly IPreviewRenderer previewRenderer;
        private readonly IOfflinePrinter offlinePrinter;
        private readonly IJobDeliverer jobDeliverer;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly IJobDeliveryProgressSourceFactory jobDeliveryProgressSourceFactory;
        private readonly IPerformance performance;
        private readonly IDeliveryConfiguration deliveryConfiguration;
        private readonly IIndentedSerializer serializer;
        private readonly ISpoolerController spoolerController;
        private readonly Func<string, HttpClient> createHttpClient;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Tasks started through `HandleRequest`; each is added when it starts and removed when it
        /// ends, so `Stop` can wait for the ones still running.
        /// </summary>
        private readonly HashSet<Task> requestHandling = new HashSet<Task>();
        /// <summary>
        /// Completed by `Stop`; preview rendering is given this task and stops waiting once it
        /// completes.
        /// </summary>
        private readonly TaskCompletionSource<bool> stopped = new TaskCompletionSource<bool>();
        /// <summary>
        /// Maps a printer host name to the last task queued for it; each new job on that host is
        /// chained after this task, so the entry always holds the tail of that printer's queue. It
        /// is only read or changed under `spoolerPrintLock`.
        /// </summary>
        private readonly Dictionary<string, Task<PrintResult>> printRequestHandling = new Dictionary<string, Task<PrintResult>>();
        private PrintNotificationQueue printNotificationQueue;
        /// <summary>
        /// Holds a progress source per job id only while `Print` runs for that job; cancel and
        /// progress requests can reach a job only in that window.
        /// </summary>
        private readonly ConcurrentDictionary<string, IJobDeliveryProgressSource> jobProgressSources = new ConcurrentDictionary<string, IJobDeliveryProgressSource>();

        /// <summary>
        /// Static, so the lock is shared by every instance of the service and serializes all access
        /// to the per-printer queues.
        /// </summary>
        private static readonly object spoolerPrintLock = new object();

        /// <summary>
        /// Created on first access, so notifications can be queued here before the real notifier is
        /// started; `Start` hands the queue over once startup succeeds.
        /// </summary>
        public IPrintNotifier PrintNotificationQueue => printNotificationQueue ?? (printNotificationQueue = new PrintNotificationQueue());

        public SpoolerService(
            IConfiguration configuration, IYmq ymq, IPrintNotifier printNotifier, IUserServer userServer, 
            IUiProxy uiProxy, IConfigurationProvider configurationProvider, IJobStore jobStore, IJobCleaner jobCleaner,
            IPreviewRenderer previewRenderer, IOfflinePrinter offlinePrinter, IJobDeliverer jobDeliverer,
            ILocationConfiguration locationConfiguration, IJobDeliveryProgressSourceFactory jobDeliveryProgressSourceFactory,
            Func<string, HttpClient> createHttpClient, IPerformance performance, IDeliveryConfiguration deliveryConfiguration, 
            IIndentedSerializer serializer, ISpoolerController spoolerController)
        {
            this.configuration = configuration;
            this.ymq = ymq;
            this.printNotifier = printNotifier;
            this.userServer = userServer;
            this.uiProxy = uiProxy;
            this.configurationProvider = configurationProvider;
            this.jobStore = jobStore;
            this.jobCleaner = jobCleaner;
            this.previewRenderer = previewRenderer;
            this.offlinePrinter = offlinePrinter;
            this.jobDeliverer = jobDeliverer;
            this.locationConfiguration = locationConfiguration;
            this.createHttpClient = createHttpClient;
            this.jobDeliveryProgressSourceFactory = jobDeliveryProgressSourceFactory;
            this.performance = performance;
            this.deliveryConfiguration = deliveryConfiguration;
            this.serializer = serializer;
            this.spoolerController = spoolerController;
        }

        /// <summary>
        /// Each init step runs only if the previous one returned true, so a failure stops the
        /// chain: job store, then cleaner, then print notifier, then user server. Bus handlers are
        /// registered before any of these steps.
        /// </summary>
        public async Task<bool> Start()
        {
            RegisterJobServices(ymq.Services);
            RegisterUserInteractionServices(ymq.Services);
            var initialized = jobStore.Initialize();
            if (initialized)
            {
                initialized = await jobCleaner.Initialize().ConfigureAwait(false);
            }
            if (initialized)
            {
                initialized = await printNotifier.Start().ConfigureAwait(false);
            }
            if (initialized)
            {
                initialized = await userServer.Start().ConfigureAwait(false);
            }
            if (initialized)
            {
                // Notifications gathered by the lazy queue before startup are passed to the
                // now-started notifier; if the property was never read, the field is null and
                // nothing happens.
                printNotificationQueue?.StopQueuing(printNotifier);
                logger.Info("Spooler services has been registered.");
                return true;
            }
            logger.Error("Failed to initialize job store. Can not start service.");
            return false;
        }

        /// <summary>
        /// The batch handler and both single-job handlers return true once work is queued, not when
        /// printing ends; the outcome reaches the caller later through the print notifier.
        /// </summary>
        private void RegisterJobServices(IServices services)
        {
            services.Register<PrintRequest, bool>("SpoolerService.PrintJob", request => HandlePrintRequest(request));
            services.Register<PrintRequestBatch, bool>("SpoolerService.PrintJobBatch", request => HandlePrintBatchRequest(request));
            services.Register<PrintRequest3D, bool>("SpoolerService.Print3DJob", request => HandlePrintRequest(request));

            services.Register<string, bool>
                (
                    "SpoolerService.CancelJobDelivery",
                    CancelJobDelivery
                );

            services.Register<string, JobDeliveryProgressDto>
                (
                    "SpoolerService.GetJobDeliveryProgress",
                    GetJobDeliveryProgress
                );

            // Deletion is tracked through `HandleRequest` and not awaited here, so the bus call
            // returns while the deletes are still running.
            services.Register<List<string>>("SpoolerService.DeleteJobs", request => HandleRequest(DeleteJobs(request)));
            services.Register<string, JobPreview>("SpoolerService.GetJobPreview", GetJobPreview);
            services.Register<string>("SpoolerService.ChangeLocation", ChangeLocation);
        }

        /// <summary>
        /// Routes authentication, user-name checks and billing-code calls to the user server, and
        /// configuration, notification and address calls to their own providers.
        /// </summary>
        private void RegisterUserInteractionServices(IServices services)
        {
            services.Register<UserCredentials, AuthenticationResult>
            (
                "AuthenticationService.AuthenticateUserByUsernameAndPassword",
                credentials => userServer.Authenticate("AuthenticationService.AuthenticateUserByUsernameAndPassword", credentials, true)
            );

            services.Register<UserCredentials, AuthenticationResult>
            (
                "AuthenticationService.AuthenticateByCardNumber",
                credentials => userServer.Authenticate("AuthenticationService.AuthenticateByCardNumber", credentials, true)
            );

            services.Register<UserCredentials, AuthenticationResult>
            (
                "AuthenticationService.AuthenticateByUserPin",
                credentials => userServer.Authenticate("AuthenticationService.AuthenticateByUserPin", credentials, true)
            );

            services.Register<string, bool>
            (
                "UserService.checkUserExists",
                userName => userServer.CheckUserName(userName)
            );

            services.Register<BillingCodeRequest, BillingCode[]>
            (
                "BillingCodeService.loadRootBillingCodes",
                request => userServer.LoadRootBillingCodes(request)
            );

            services.Register<BillingCodeRequest, BillingCode>
            (
                "BillingCodeService.loadBillingCodeById",
                request => userServer.LoadBillingCode(request)
            );

            services.Register<BillingCodeRequest, bool>
            (
                "BillingCodeService.selectBillingCode",
                request => userServer.SelectBillingCode(request)
            );

            services.Register<BillingCodeRequest, BillingCode[]>
            (
                "BillingCodeService.loadRecentlyUsedBillingCodes",
                request => userServer.LoadRecentlyUsedBillingCodes(request)
            );

            services.Register<BillingCodeSearchRequest, BillingCode[]>
            (
                "BillingCodeService.searchBillingCodes",
                request => userServer.SearchBillingCodes(request)
            );

            // The request argument is ignored; the handler returns the provider's current remote
            // configuration map.
            services.Register<object, Dictionary<string, string>>
            (
                "ConfigurationService.getConfigurationAsMap",
                _ => configurationProvider.RemoteConfiguration
            );

            services.Register<WindowNotification>("SpoolerService.NotifyUser", request => uiProxy.NotifyUser(request));

            services.Register<object, string>
            (
                "SpoolerService.GetCurrentSpocAddress",
                _ => GetCurrentSpocAddress()
            );
        }

        /// <summary>
        /// Order matters: the cleaner is disposed, the notifier is replaced before the old one
        /// stops, and `stopped` is completed so preview rendering gives up. Calling `Stop` twice
        /// makes `SetResult` throw `InvalidOperationException`.
        /// </summary>
        public Task Stop(IPrintNotifier surrogateNotifier = null)
        {
            logger.Info("Stopping Spooler services." + (surrogateNotifier != null ? " Using print notification queue to handle unsent print notifications." : ""));
            jobCleaner?.Dispose();
            var previousNotifier = printNotifier;
            // With no surrogate the field keeps the old notifier, which is then stopped, so later
            // sends go to a stopped notifier.
            printNotifier = surrogateNotifier ?? printNotifier;
            previousNotifier.Stop();
            stopped.SetResult(true);

            // Both locks are held while the task lists are enumerated into `WhenAll`, so no
            // handler can add or remove a task during the snapshot; the returned task itself is
            // awaited outside the locks.
            lock (spoolerPrintLock)
            lock (requestHandling)
            {
                return Task.WhenAll(printRequestHandling.Values.Concat(requestHandling));
            }
        }

        /// <summary>
        /// The lock keeps the check-then-add on the per-printer dictionary atomic across concurrent
        /// bus calls.
        /// </summary>
        private bool HandlePrintRequest(PrintRequest request)
        {
            lock (spoolerPrintLock)
            {
                logger.Info($"Executing print: {request}");
                QueuePrintRequestOnPrinter(request);
            }
            return true;
        }

        /// <summary>
        /// Must be called under `spoolerPrintLock`. For hosts A, A, B: the first A job starts at
        /// once, the second A job is chained after it, and B starts at once in parallel.
        /// `ContinueWith` runs the next job whether the previous one succeeded, failed or faulted,
        /// and `Unwrap` turns the nested task into one that completes when the chained print
        /// completes.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void QueuePrintRequestOnPrinter(
            PrintRequest request,
            CancellationTokenSource cancellationTokenSource = null)
        {
            // The first job for a host starts right away and becomes that host's tail task.
            if (!printRequestHandling.ContainsKey(request.Printer.HostName))
            {
                logger.Debug($"Task for job [{request.PrintJob.JobGuid}] is the first one for printer [{request.Printer.HostName}].");
                printRequestHandling.Add(request.Printer.HostName, Print(request, cancellationTokenSource: cancellationTokenSource));
                return;
            }
            var task = printRequestHandling[request.Printer.HostName];
            if (task.IsCompleted)
            {
                logger.Debug($"Task for job [{request.PrintJob.JobGuid}] will be processed for printer [{request.Printer.HostName}], previous job has been completed.");
            }
            else
            {
                logger.Debug($"Task for job [{request.PrintJob.JobGuid}] queued for printer [{request.Printer.HostName}], waiting for previous job to complete.");
            }
            // Replacing the entry makes this job the new tail, so the next job for the host waits
            // on it; a completed previous task just means the continuation runs at once.
            printRequestHandling[request.Printer.HostName] = task.ContinueWith(
            _ => Print(request, cancellationTokenSource: cancellationTokenSource)).Unwrap();
        }

        /// <summary>
        /// All jobs of a batch share one cancellation source, and `Print` cancels it when any job
        /// ends Failed or Cancelled. Later jobs of the batch that have not started then fail at
        /// once without delivery; with jobs 1, 2, 3 on one printer, a failure of 1 makes 2 and 3
        /// return Failed results.
        /// </summary>
        private bool HandlePrintBatchRequest(PrintRequestBatch request)
        {
            logger.Info($"Executing print batch: {request}");
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            lock (spoolerPrintLock)
            {
                foreach (var job in request.PrintJobs)
                {
                    // Each job gets its own copy of the path queue because `RemoveSelfFromPath`
                    // and `PrintRemotely` dequeue from it; a shared queue would lose hops for
                    // later jobs.
                    var path = request.PathToPrintingSpooler == null ?
                        new Queue<string>() : new Queue<string>(request.PathToPrintingSpooler);
                    var requestToQueue = new PrintRequest(request.RequestId, job, request.User, request.Printer, path, request.IsDirectPrint);
                    QueuePrintRequestOnPrinter(requestToQueue, cancellationTokenSource);
                }
            }
            return true;
        }

        /// <summary>
        /// Returns null when printing throws or when a remote hand-off succeeds; a non-null result
        /// is sent as a notification if `sendNotifications` is true, may cancel the batch, and may
        /// be accounted.
        /// </summary>
        public async Task<PrintResult> Print(
            PrintRequest request, bool sendNotifications = true, CancellationTokenSource cancellationTokenSource = null)
        {
            // A batch that has already been cancelled short-circuits here: a Failed result is
            // built and sent through the notifier without loading or delivering the job.
            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
            {
                var result = new PrintResult(request.RequestId, request.PrintJob.JobGuid, ResultCode.Failed, "Failed to deliver the job to the printer.",
                        PrintReport.FromRequest(request), 0, Environment.MachineName, configuration.GetSpoolerMode(), false);
                if (!await printNotifier.Send(result).ConfigureAwait(false))
                {
                    logger.Error($"Failed sending a print result notification [{result}].");
                }
                return result;
            }
            // A new activity scope is opened only when an activity id is already current;
            // otherwise the using holds null, which C# allows and disposes as a no-op.
            using var _ = ActivityScope.CurrentActivityId != Guid.Empty ? new ActivityScope() : null;
            try
            {
                // The source is registered under the job's GUID text, the same key the cancel and
                // progress handlers look up.
                var jobDeliveryProgressSource = EnsureJobDeliveryProgressSourceExists(request.PrintJob.JobGuid);
                jobProgressSources.TryAdd(request.PrintJob.JobGuid.ToString(), jobDeliveryProgressSource);

                var jobInfo = await jobStore.Load<JobInfo>(request.PrintJob.JobGuid).ConfigureAwait(false);

                logger.Info(() => performance.PerformanceInfo($"Print jobId [{request}] received, jobId=[{request.PrintJob.JobGuid}], jobStatus=[printRequested]."));
                var result = await PrintJob(request, sendNotifications, jobDeliveryProgressSource, jobInfo).ConfigureAwait(false);
                if (sendNotifications && result != null && !await printNotifier.Send(result).ConfigureAwait(false))
                {
                    logger.Error($"Failed sending a print result notification [{result}].");
                }
                if (result != null) {
                    // Only Failed or Cancelled results cancel the shared batch source; Offline and
                    // Success leave the remaining jobs queued.
                    if (result.ResultCode == ResultCode.Failed || result.ResultCode == ResultCode.Cancelled)
                    {
                        cancellationTokenSource?.Cancel();
                    }
                }

                // Accounting runs only for printers that account for themselves and only when
                // there is a result, so a successful remote hand-off, which returns null, is never
                // accounted here.
                if (ShouldAccountPrintJob(request) && result != null)
                {
                    logger.Debug($"Creating accounting information for job [{jobInfo.Id}].");
                    var accountingInformation = AccountingInformation.FromPrintJobProperties(jobInfo.Properties);
                    logger.Debug($"Created accounting information [{accountingInformation}] from jobInfo [{jobInfo}]");
                    // A copies count on the request's finishing options wins; when it is null the
                    // job's stored copies count is used. The later steps then remove blank pages,
                    // apply the printed page count and finishing options, force black and white if
                    // the printer reported monochrome output, and finally group pages by color.
                    accountingInformation.ApplyNumberOfCopies(request.PrintJob.FinishingOptions.CopiesCount ?? jobInfo.Properties.CopiesCount);
                    accountingInformation.RemoveBlankPages();
                    accountingInformation.ApplyPrintedPageCount(result.PrintedPageCount, jobInfo.Properties);
                    accountingInformation.ApplyFinishingOptions(request.PrintJob.FinishingOptions);
                    if (result.PrintedMonochrome)
                    {
                        accountingInformation.ForceBw();
                    }
                    accountingInformation.GroupPagesByColor();
                    await AccountPrintJob(request, result, accountingInformation).ConfigureAwait(false);
                }

                return result;
            }
            catch (Exception e)
            {
                logger.Error(e, $"An error occured when printing [{request}]");
                return null;
            }
            finally
            {
                // The source is removed from the map before release and disposal, so cancel or
                // progress requests arriving after this point report the job as not found.
                jobProgressSources.TryRemove(request.PrintJob.JobGuid.ToString(), out var jobProgressSource);
                jobDeliveryProgressSourceFactory.Release(jobProgressSource);
                jobProgressSource?.Dispose();
            }
        }

        /// <summary>
        /// Any exception, including a bad request id or an unmapped result code, is logged and
        /// swallowed, so an accounting failure never changes the print result returned to the
        /// caller.
        /// </summary>
        private async Task AccountPrintJob(
            PrintRequest printRequest, PrintResult printResult, AccountingInformation accountingInformation)
        {
            logger.Debug($"Accounting print job [{printResult.JobGuid}]");
            try
            {
                var accountedJob = new AccountedPrintJob(
                    MapResultCodeToJobStatus(printResult.ResultCode), printRequest.PrintJob.JobTitle,
                    printRequest.PrintJob.JobId, printRequest.User.UserName, GetDeviceId(printRequest.RequestId),
                    accountingInformation.PaperFormats.Select(x => x.ToDto()).ToList());

                // When ticket saving is on, a JSON copy of the accounted job is written to disk
                // before it is sent to the controller.
                if (deliveryConfiguration.SaveTickets)
                {
                    SaveDto(printRequest.PrintJob.JobGuid, accountedJob);
                }

                (await spoolerController.SendAccountedPrintJobWithHttpMessagesAsync(
                    new List<AccountedPrintJob> { accountedJob }).ConfigureAwait(false))?.Dispose();
                logger.Info($"Print job [{printResult.JobGuid}] successfully accounted");
            }
            catch (Exception e)
            {
                logger.Error(e, $"Print job [[{printResult.JobGuid}]] could not be accounted");
            }
        }

        /// <summary>
        /// Writes the indented serialization to
        /// `&lt;JobDataDump&gt;/&lt;jobGuid&gt;.jobAccountingInformation`, creating the folder if
        /// needed; any failure is only logged at debug level and does not stop accounting.
        /// </summary>
        private void SaveDto(Guid jobGuid, AccountedPrintJob accountedPrintJob)
        {
            try
            {
                var content = serializer.SerializeIndented(accountedPrintJob);
                if (!Directory.Exists(deliveryConfiguration.JobDataDump))
                {
                    Directory.CreateDirectory(deliveryConfiguration.JobDataDump);
                }
                File.WriteAllBytes(Path.Combine(deliveryConfiguration.JobDataDump, $"{jobGuid}.jobAccountingInformation"), content);
            }
            catch (Exception e)
            {
                logger.Debug(e,$"Problem with saving print job DTO [{accountedPrintJob}]");
            }
        }

        /// <summary>
        /// Takes the first colon-separated segment of the request id as a number: "42:x:y" gives
        /// 42. A non-numeric first segment, or a value out of `long` range, is rethrown as
        /// `ArgumentException` with the original as inner exception.
        /// </summary>
        private long GetDeviceId(string requestId)
        {
            try
            {
                var items = requestId.Split(':'); // sessionId:spocGuid:spocAddress
                return long.Parse(items[0]);
            }
            catch (Exception e)
            {
                throw new ArgumentException($"Provided requestId [{requestId}] has invalid format. " +
                                            $"Expected [sessionId:spocGuid:spocAddress].", nameof(requestId), e);
            }
        }

        /// <summary>
        /// Success maps to Completed; Failed, Offline and Cancelled all map to Failed; any other
        /// code throws, which `AccountPrintJob` catches and logs.
        /// </summary>
        private JobStatus MapResultCodeToJobStatus(ResultCode printResultResultCode)
        {
            switch (printResultResultCode)
            {
                case ResultCode.Success:
                    return JobStatus.Completed;
                case ResultCode.Failed:
                case ResultCode.Offline:
                case ResultCode.Cancelled:
                    return JobStatus.Failed;
                default:
                    throw new ArgumentException($"Unsupported job state [{printResultResultCode}].");
            }
        }

        /// <summary>
        /// Only the `Self` accounting type is accounted by the spooler; every other type skips
        /// accounting.
        /// </summary>
        private bool ShouldAccountPrintJob(PrintRequest printRequest)
        {
            return printRequest.Printer.AccountingType == DeviceAccountingType.Self;
        }

        /// <summary>
        /// Reuses a source already stored for the job, or creates one sized by the job's data file
        /// and stores it. If the size lookup or creation throws, the error is logged and null is
        /// returned, so delivery may run without a progress source.
        /// </summary>
        private IJobDeliveryProgressSource EnsureJobDeliveryProgressSourceExists(Guid jobGuid)
        {
            IJobDeliveryProgressSource progressSource = null;
            try
            {
                if (!jobProgressSources.TryGetValue(jobGuid.ToString(), out progressSource))
                {
                    progressSource = jobDeliveryProgressSourceFactory.Create(jobStore.GetDataFileSize(jobGuid));
                    jobProgressSources.TryAdd(jobGuid.ToString(), progressSource);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to store job delivery progress source.");
            }
            return progressSource;
        }

        /// <summary>
        /// The feature check sits outside the try, so a disabled feature reaches the caller as
        /// `NotSupportedException`, while lookup or cancel errors are logged and give false.
        /// </summary>
        private bool CancelJobDelivery(string jobGuid)
        {
            using var _ = new ActivityScope();

            if (!configuration.AllowJobDeliveryCancellation)
            {
                throw new NotSupportedException($"Job cancel cannot be processed because feature is disabled.");
            }

            try
            {
                // Returns true only when the job is currently printing, since `Print` stores its
                // source only for the duration of the print.
                if (jobProgressSources.TryGetValue(jobGuid, out var jobProgressSource))
                {
                    logger.Info($"Cancelling job [{jobGuid}].");
                    jobProgressSource.Cancel();
                    return true;
                }
                logger.Warn($"Job cancellation failed: job [{jobGuid}] not found.");
            }
            catch (Exception e)
            {
                logger.Error(e, $"Error while cancelling job [{jobGuid}].");
            }
            return false;
        }

        /// <summary>
        /// Same shape as cancellation: a disabled feature throws to the caller, an unknown job or
        /// an error returns null.
        /// </summary>
        private JobDeliveryProgressDto GetJobDeliveryProgress(string jobGuid)
        {
            using var _ = new ActivityScope();

            if (!configuration.AllowJobDeliveryProgress)
            {
                throw new NotSupportedException($"Job progress cannot be processed because feature is disabled.");
            }

            try
            {
                if (jobProgressSources.TryGetValue(jobGuid, out var jobProgressSource))
                {
                    logger.Info($"Getting job progress for job [{jobGuid}].");
                    return jobProgressSource.GetJobDeliveryProgress();
                }
                logger.Warn($"Get job progress failed: job [{jobGuid}] not found.");
            }
            catch (Exception e)
            {
                logger.Error(e, $"Error while getting job progress for job [{jobGuid}].");
            }
            return null;
        }

        /// <summary>
        /// Opens the job's data from the store; if that fails, a Failed result is returned at once
        /// with an empty machine name. Otherwise the default Failed result is kept if delivery
        /// throws, and the job data is closed after either path.
        /// </summary>
        private async Task<PrintResult> PrintJob(
            PrintRequest request, bool sendNotifications, IJobDeliveryProgressSource jobDeliveryProgressSource, JobInfo jobInfo)
        {
            Job job;
            try
            {
                job = new Job(jobInfo, jobStore.Open(request.PrintJob.JobGuid));
            }
            catch (Exception e)
            {
                logger.ErrorWithDump(e, $"Print attempt failed, could not load job [{request.PrintJob.JobGuid}].", configuration.DumpMemoryOnCrash);
                return new PrintResult(
                    request.RequestId, request.PrintJob.JobGuid, ResultCode.Failed, "Could not load job. " + e.Message,
                    PrintReport.FromRequest(request), 0, "", configuration.GetSpoolerMode(), false
                );
            }
            // Must run before choosing local or remote delivery, because leading hops that point
            // at this machine would otherwise send the job back to itself.
            RemoveSelfFromPath(request);

            var result = new PrintResult(request.RequestId, request.PrintJob.JobGuid, ResultCode.Failed, "Failed to deliver the job to the printer.",
                PrintReport.FromRequest(request), 0, Environment.MachineName, configuration.GetSpoolerMode(), false);
            try
            {
                // An empty or null path after trimming means this spooler is the last hop and
                // delivers to the printer; otherwise the job goes to the next spooler in the path.
                result = request.PathToPrintingSpooler == null || request.PathToPrintingSpooler.Count == 0 ?
                    await PrintLocally(request, sendNotifications, job, jobDeliveryProgressSource).ConfigureAwait(false) :
                    await PrintRemotely(request, job).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.ErrorWithDump(e, $"Print attempt failed [{request.PrintJob.JobGuid}].", configuration.DumpMemoryOnCrash);
            }

            job.Data.Close();
            return result;
        }

        /// <summary>
        /// Drops leading path entries that match a local IP. For a path of [this machine, S2] the
        /// result is [S2] and the job goes remote; for [this machine] it becomes empty and the job
        /// prints locally. Only leading entries are removed, so a local IP after a remote hop
        /// stays.
        /// </summary>
        private static void RemoveSelfFromPath(PrintRequest request)
        {
            if (request.PathToPrintingSpooler == null)
            {
                return;
            }
            var localIps = CurrentPlatform.GetLocalIps();
            while (request.PathToPrintingSpooler.Count > 0 && localIps.Contains(request.PathToPrintingSpooler.Peek()))
            {
                request.PathToPrintingSpooler.Dequeue();
            }
        }

        /// <summary>
        /// Returns the printer's final result, which `Print` then notifies and accounts.
        /// </summary>
        private async Task<PrintResult> PrintLocally(PrintRequest request, bool sendNotifications, Job job, IJobDeliveryProgressSource jobDeliveryProgressSource)
        {
            // For online requests the controller id from the cleaner is saved with the job before
            // delivery; the save is awaited so the id is stored first.
            if (!request.Offline)
            {
                await jobStore.TrySave(request.PrintJob.JobGuid, new ControllerInfo(await jobCleaner.GetSpocId().ConfigureAwait(false))).ConfigureAwait(false);
            }

            if (configuration.SaveTickets && !jobStore.Contains<JobPreview>(request.PrintJob.JobGuid))
            {
                GetJobPreview(request.PrintJob.JobGuid.ToString()).ConfigureAwait(false);
            }
            var delivery = await jobDeliverer.Print(request, job, jobDeliveryProgressSource).ConfigureAwait(false);
            // The progress message is sent on a separate task that is not awaited, so waiting for
            // the final printing result is not held up by the notifier; a failed send is only
            // logged.
            if (sendNotifications && delivery.IsPrinterAvailable)
            {
                Task.Run(async () =>
                {
                    if (!await printNotifier.Send(new PrintProgress(request.RequestId, request.PrintJob.JobGuid)).ConfigureAwait(false))
                    {
                        logger.Error($"Failed sending a print progress message for print jobId [{request}].");
                    }
                }).ConfigureAwait(false);
            }
            // `jobDeliverer.Print` returns once delivery has started; awaiting `Printing` waits
            // for the printer's final outcome.
            var result = await delivery.Printing.ConfigureAwait(false);
            // The last used printer is saved only on a non-server spooler, after a successful
            // print of a job that started at this spooler, and never for 3D requests.
            if (!configuration.IsServer && result.ResultCode == ResultCode.Success && request.PrintJob.OriginalSpooler == configuration.SpoolerId && !(request is PrintRequest3D))
            {
                await offlinePrinter.PersistLastUsedPrinter(request.Printer).ConfigureAwait(false);
            }
            return result;
        }

        /// <summary>
        /// Dequeues the next hop, so the request serialized below carries only the remaining path.
        /// A successful transfer returns null, which tells `Print` to skip notifying, cancelling
        /// and accounting because the receiving spooler reports the outcome; a failed transfer
        /// returns a Failed result.
        /// </summary>
        private async Task<PrintResult> PrintRemotely(PrintRequest request, Job job)
        {
            var nextSpoolerAddress = request.PathToPrintingSpooler.Dequeue();
            var client = createHttpClient(nextSpoolerAddress);
            // Job info and the request are sent as Base64 of their JSON in the metadata, next to
            // the job data stream.
            var metadata = new Dictionary<string, string>
            {
                { "JobInfo", JsonConvert.SerializeObject(job.JobInfo).Base64Encode() },
                { "PrintRequest", JsonConvert.SerializeObject(request).Base64Encode() },
            };
            var response = await client.TrySend("ReceiveJob", job.Data, metadata).ConfigureAwait(false);
            logger.Debug($"Transferring far roaming job [{job.JobInfo.Id}] to Spooler at [{nextSpoolerAddress}] for printing was {(response.Status == ResponseStatus.Succeeded ? "successful" : "not successful")}.");
            return response.Status == ResponseStatus.Succeeded ? null : new PrintResult(request.RequestId, request.PrintJob.JobGuid, ResultCode.Failed,
                "Could not transfer far roaming job to Spooler at [" + nextSpoolerAddress + "]. ", PrintReport.FromRequest(request), 0, Environment.MachineName, configuration.GetSpoolerMode(), false);
        }

        /// <summary>
        /// Keeps the task in `requestHandling` while it runs so `Stop` can wait for it, and logs a
        /// failure instead of letting it escape, since nothing awaits this method.
        /// </summary>
        private async void HandleRequest(Task handling)
        {
            lock (requestHandling)
            {
                requestHandling.Add(handling);
            }
            try
            {
                await handling.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Error(e, "Request handling failed.");
            }
            lock (requestHandling)
            {
                requestHandling.Remove(handling);
            }
        }

        /// <summary>
        /// An empty list returns early; otherwise all deletes run in parallel, and ids that are not
        /// valid GUIDs are logged and skipped while the rest are still deleted.
        /// </summary>
        private async Task DeleteJobs(List<string> jobIds)
        {
            using var _ = new ActivityScope();
            logger.Debug(() => performance.PerformanceInfo($"Delete jobId for jobs [{string.Join(",", jobIds)}] received."));
            if (jobIds.Count == 0)
            {
                return;
            }
            await Task.WhenAll(jobIds.Select(async id =>
            {
                if (Guid.TryParse(id, out var jobId))
                {
                    await jobStore.DeleteJob(jobId).ConfigureAwait(false);
                }
                else
                {
                    logger.Warn($"Invalid job id requested for deletion [{id}].");
                }
            })).ConfigureAwait(false);
            logger.Debug(() => performance.PerformanceInfo($"Jobs [{string.Join(",", jobIds)}] deleted."));
        }

        /// <summary>
        /// `new Guid` throws `FormatException` on a malformed id before any rendering starts.
        /// </summary>
        private async Task<JobPreview> GetJobPreview(string jobId)
        {
            using var _ = new ActivityScope();
            logger.Info($"Request for job preview [{jobId}] received.");
            var previewRendering = previewRenderer.GetPreviewInBase64(new Guid(jobId), stopped.Task);
            // Returns null when `Before` reports the rendering did not finish before the service
            // stopped, or when it produced no preview; `Result` is read only after the rendering
            // has completed.
            if (!await previewRendering.Before(stopped.Task).ConfigureAwait(false) || previewRendering.Result == null)
            {
                return null;
            }
            logger.Info($"Sending job preview [{jobId}] back to Controller.");
            return previewRendering.Result;
        }

        /// <summary>
        /// The new id is set before logging so the log shows the new current location, and it is
        /// saved afterwards so the change persists.
        /// </summary>
        private void ChangeLocation(string locationId)
        {
            using var _ = new ActivityScope();
            locationConfiguration.CurrentLocationId = locationId;
            logger.Debug($"Requesting location change to [{locationConfiguration.Current.Name}], id [{locationConfiguration.CurrentLocationId}], Spooling: [{locationConfiguration.Current.Spooling}]");
            locationConfiguration.Save();
        }

        /// <summary>
        /// Returns the host part of the user server client's address as an already completed task.
        /// </summary>
        private Task<string> GetCurrentSpocAddress()
        {
            return Task.FromResult(userServer.Client.Address.Host);
        }
    }
}
