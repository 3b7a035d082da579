/*
 * Delivers one print job. It can dump the request to disk and redirect the target printer to a
 * configured override URL. It then creates a printer and a modifier from factories, and it may
 * render the modified job into a temporary stream first to learn its size. Once the printer
 * initializes, it returns a PrintAttempt whose task pushes data to the printer through the
 * processor's sending function, finishes the printer and builds a PrintResult. The printer,
 * modifier and stream belong to this class: failure paths before that hand-off release them via
 * CleanUp, and after it only SendJobDataToPrinter's finally block does.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Configuration;
using Common;
using Contracts;
using NLog;
using Performance;
using Services;

namespace JobDeliverer
{
    public class JobDeliverer : IJobDeliverer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDeliveryConfiguration deliveryConfiguration;
        private readonly IJobDataProcessor jobDataProcessor;
        private readonly IJobModifierFactory modifierFactory;
        private readonly IJobPrinterFactory printerFactory;
        private readonly IIndentedSerializer serializer;
        private readonly IPerformance performance;

        /// <summary>
        /// The data processor and printer factory arrive from the container; JobDelivererInstaller
        /// registers both.
        /// </summary>
        public JobDeliverer(
            IJobModifierFactory modifierFactory, 
            IJobPrinterFactory printerFactory, 
            IDeliveryConfiguration deliveryConfiguration,
            IIndentedSerializer serializer,
            IJobDataProcessor jobDataProcessor,
            IPerformance performance)
        {
            this.modifierFactory = modifierFactory;
            this.printerFactory = printerFactory;
            this.deliveryConfiguration = deliveryConfiguration;
            this.serializer = serializer;
            this.jobDataProcessor = jobDataProcessor;
            this.performance = performance;
        }

        /// <summary>
        /// Returns a PrintAttempt whose flag says whether delivery started. Failures before the
        /// printer is ready give a false attempt whose result task has already completed. On
        /// success the task is still running the transfer. Exceptions not handled here are rethrown
        /// after cleanup.
        /// </summary>
        public async Task<PrintAttempt> Print(PrintRequest request, Job job, IJobDeliveryProgressSource jobDeliveryProgressSource)
        {
            // Best effort: SaveRequest logs and swallows its own errors, so a failed dump never
            // stops delivery.
            if (deliveryConfiguration.SaveTickets)
                SaveRequest(request, job);

            // 3D requests are never redirected; JobPrinterSelector sends them to the raw printer
            // regardless of the printer's settings.
            if (!(request is PrintRequest3D) && !string.IsNullOrWhiteSpace(deliveryConfiguration.OverrideDeliveryUrlTo))
            {
                try
                {
                    // The request is replaced by a copy aimed at the override endpoint, so the
                    // printer factory below picks the printer type from the override's scheme.
                    request = ModifyPrintRequestByOverrideDeliveryUrlTo(request);
                }
                catch (UriFormatException e)
                {
                    logger.Error(e.Message);
                    // A bad override is a configuration error; nothing has been created yet, so
                    // nothing needs releasing.
                    return GetFailedPrintAttempt(request, ResultCode.ConfigError, e.Message);
                }
            }

            // Declared outside the try so the catch blocks can release whatever was created before
            // a failure; unset ones stay null.
            Stream printedJobStream = null;
            IJobPrinter jobPrinter = null;
            IJobModifier jobModifier = null;

            try
            {
                // Applies the stored job info to the request's print job before any printer or
                // modifier sees the request.
                request.PrintJob.Apply(job.JobInfo);

                jobPrinter = printerFactory.Create(request);

                // Size is computed only when configured and when the chosen printer uses it,
                // because computing it means generating the whole modified job up front. For
                // example, RawJobPrinter reports CanSendJobSize false, so this is false for raw
                // delivery.
                var calculateJobSize = deliveryConfiguration.CalculateJobSizeBeforeDelivery && jobPrinter.CanSendJobSize;
                if (deliveryConfiguration.CalculateJobSizeBeforeDelivery && !jobPrinter.CanSendJobSize)
                {
                    logger.Debug("Although [CalculateJobSizeBeforeDelivery] is set, the selected printer delivery method does not make use of job size, so job size is not calculated for performance reasons.");
                }
                var savePrintedJobFile = deliveryConfiguration.SavePrintedJobFiles;

                try
                {
                    // A failure here is fatal only when the size is required; if the file was
                    // wanted just for saving, delivery goes on with printedJobStream still null.
                    printedJobStream = jobDataProcessor.CreatePrintedJobFileIfNeeded(job.JobInfo.Id, calculateJobSize, savePrintedJobFile);
                }
                catch (Exception e)
                {
                    // Logged as an error when the size is required, otherwise as a warning, since
                    // delivery can still proceed.
                    logger.Log(calculateJobSize ? LogLevel.Error : LogLevel.Warn, e,
                            "Failed to allocate temporary file to calculate job size of the printed job.");

                    if (calculateJobSize)
                    {
                        CleanUp(jobPrinter, jobModifier, printedJobStream);
                        return GetFailedPrintAttempt(request, ResultCode.ConfigError, "Failed to allocate temporary file to calculate job size of the printed job.");
                    }
                }

                // The modifier is created only after the stream step, so the early return above
                // passes a null modifier to CleanUp.
                jobModifier = modifierFactory.Create(request, job, jobDeliveryProgressSource);

                // Stays null unless the job was pre-generated; Initialize then receives no size.
                long? printedJobSize = null;
                if (calculateJobSize)
                {
                    try
                    {
                        // Runs the modifier over the whole job into printedJobStream and returns
                        // the byte count that is handed to Initialize below.
                        printedJobSize = await jobDataProcessor.GeneratePrintedJobDataToStream(request, job, jobModifier, printedJobStream).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Could not generate modified print job data to a temporary file.");
                        CleanUp(jobPrinter, jobModifier, printedJobStream);
                        return GetFailedPrintAttempt(request, ResultCode.ConfigError, "Could not generate modified print job data to a temporary file.");
                    }
                }

                // Initialize reports connection problems through its result code rather than by
                // throwing, and the code is checked next.
                PrinterActionResult printerInitialize = await jobPrinter.Initialize(request, printedJobSize).ConfigureAwait(false);
                if (printerInitialize.ResultCode == ResultCode.Ok)
                {
                    logger.Trace("Job printer successfully initialized");
                    // Receives the same flags and stream used above. Per the interface contract,
                    // the returned function disposes printedJobStream when it ends.
                    var sendData = jobDataProcessor.GetDataSendingMethod(request, job, calculateJobSize, savePrintedJobFile, jobModifier, jobDeliveryProgressSource, printedJobStream);

                    // WARNING:
                    // The data are not sent synchronously,
                    // so dispose called in another thread during sending can lead to an undefined state - thus dispose is called in async method.
                    return new PrintAttempt(true, SendJobDataToPrinter(request, jobPrinter, jobModifier, sendData, printedJobStream, jobDeliveryProgressSource));
                }

                logger.Debug("Job printer initialization failed");
                CleanUp(jobPrinter, jobModifier, printedJobStream);

                // An initialization failure is reported as a communication error, with the
                // printer's own message appended.
                return GetFailedPrintAttempt(request, ResultCode.CommunicationError, "Printer was not initiated correctly. " + printerInitialize.ErrorMessage);
            }
            catch
            {
                // Releases everything created so far before rethrowing, so a failed call leaves no
                // open printer, modifier or stream.
                CleanUp(jobPrinter, jobModifier, printedJobStream);
                throw;
            }
        }

        /// <summary>
        /// Builds a new request whose printer host, port, delivery method and queue come from the
        /// override URL, copying all other printer and request fields. The URL scheme must name a
        /// DeliveryMethod value, matched case-insensitively. Any invalid override throws
        /// UriFormatException, which Print turns into ConfigError.
        /// </summary>
        private PrintRequest ModifyPrintRequestByOverrideDeliveryUrlTo(PrintRequest request)
        {
            var overrideUrl = new Uri(deliveryConfiguration.OverrideDeliveryUrlTo);

            // Uri gives Port -1 when no port is written and the scheme has no known default, so
            // such URLs fail the port check.
            if (!overrideUrl.IsAbsoluteUri || string.IsNullOrEmpty(overrideUrl.Scheme) || string.IsNullOrEmpty(overrideUrl.Host) || overrideUrl.Port <= 0)
                throw new UriFormatException($"Configured {nameof(IDeliveryConfiguration.OverrideDeliveryUrlTo)} [{deliveryConfiguration.OverrideDeliveryUrlTo}] is not absolute or is missing a scheme, host or port");

            if (!Enum.TryParse(overrideUrl.Scheme, true, out DeliveryMethod deliveryMethod))
            {
                throw new UriFormatException($"Unknown backend [{overrideUrl.Scheme}] in the configured {nameof(IDeliveryConfiguration.OverrideDeliveryUrlTo)} [{deliveryConfiguration.OverrideDeliveryUrlTo}]");
            }

            // Resolves the original queue relative to the override URL. For example, an override
            // ending in "/" with queue "q1" gives the path "/q1", and trimming the slash below
            // yields the queue "q1".
            overrideUrl = new Uri(overrideUrl, request.Printer.PrintQueue);

            var modifiedPrintQueue = overrideUrl.AbsolutePath.TrimStart('/');

            logger.Info($"Delivering by [{deliveryMethod}] to [{overrideUrl.Host}]:[{overrideUrl.Port}]/[{modifiedPrintQueue}] instead of" +
                        $" by [{request.Printer.DeliveryMethod}] to [{request.Printer.HostName}]:[{request.Printer.Port}]/[{request.Printer.PrintQueue}]" +
                        $" due to the configured {nameof(IDeliveryConfiguration.OverrideDeliveryUrlTo)} [{deliveryConfiguration.OverrideDeliveryUrlTo}]");

            var modifiedPrinter = new Printer(
                overrideUrl.Host,
                overrideUrl.Port,
                request.Printer.Vendor,
                deliveryMethod,
                request.Printer.Name,
                request.Printer.Location,
                request.Printer.AccountingType,
                request.Printer.JobEncoding.WebName,
                modifiedPrintQueue,
                request.Printer.SystemTags);

            return new PrintRequest(
                request.RequestId,
                request.PrintJob,
                request.User,
                modifiedPrinter,
                request.Offline,
                request.PathToPrintingSpooler,
                request.IsDirectPrint);
        }

        /// <summary>
        /// Wraps a failure in a not-started PrintAttempt whose completed result carries zero
        /// printed pages and monochrome false.
        /// </summary>
        private PrintAttempt GetFailedPrintAttempt(PrintRequest request, ResultCode resultCode, string resultMessage)
        {
            return new PrintAttempt(false, Task.FromResult(new PrintResult(
                request.RequestId,
                request.PrintJob.JobGuid,
                resultCode,
                resultMessage,
                PrintReport.FromRequest(request),
                0,
                Environment.MachineName,
                deliveryConfiguration.GetSpoolerMode(),
                false)));
        }

        /// <summary>
        /// Writes the request as indented JSON to "&lt;JobDataDump&gt;/&lt;job
        /// id&gt;.printRequest", creating the directory first. Any error is only logged at debug
        /// level.
        /// </summary>
        private void SaveRequest(PrintRequest request, Job job)
        {
            try
            {
                var jsonContent = serializer.SerializeIndented(request);

                if (!Directory.Exists(deliveryConfiguration.JobDataDump))
                {
                    Directory.CreateDirectory(deliveryConfiguration.JobDataDump);
                }

                File.WriteAllBytes(Path.Combine(deliveryConfiguration.JobDataDump,
                    string.Format("{0}.printRequest", job.JobInfo.Id)), jsonContent);
            }
            catch (Exception e)
            {
                logger.Debug(e, $"Problem with saving print request [{request}]");
            }
        }

        /// <summary>
        /// Runs after Print has returned: it streams the data, finishes the printer and maps the
        /// outcome to a PrintResult. Cancellation replaces the printer's result code only when
        /// sending and Finish both complete.
        /// </summary>
        private async Task<PrintResult> SendJobDataToPrinter(
            PrintRequest request,
            IJobPrinter jobPrinter,
            IJobModifier jobModifier,
            Func<Func<byte[], Task>, Task> sendData,
            Stream printedJobStream,
            IJobDeliveryProgressSource jobDeliveryProgressSource)
        {
            var jobGuid = request.PrintJob.JobGuid;
            logger.Info(() => performance.PerformanceInfo($"Printing of job started, jobId=[{jobGuid}], jobStatus=[printing]."));

            try
            {
                // The processor's function passes each chunk of job data to the printer's
                // PrintBuffer.
                await sendData(jobPrinter.PrintBuffer).ConfigureAwait(false);
                logger.Info(() => performance.PerformanceInfo($"Job data was send, jobId=[{jobGuid}]."));
                var printerFinish = await jobPrinter.Finish().ConfigureAwait(false);

                var resultCode = printerFinish.ResultCode;
                // A cancelled job is still finished at the printer; only the code becomes
                // Canceled, while the message and page count still come from Finish.
                if(jobDeliveryProgressSource.IsCancellationRequested)
                {
                    logger.Info(() => performance.PerformanceInfo($"Job was canceled, jobId=[{jobGuid}]."));
                    resultCode = ResultCode.Canceled;
                }

                return new PrintResult(
                    request.RequestId,
                    jobGuid,
                    resultCode,
                    printerFinish.ErrorMessage,
                    PrintReport.FromRequest(request),
                    printerFinish.PrintedPageCount,
                    Environment.MachineName,
                    deliveryConfiguration.GetSpoolerMode(),
                    printerFinish.PrintedMonochrome);
            }
            catch (Exception e)
            {
                // If the Finish call below throws as well, that exception surfaces from the result
                // task, and the finally block still releases everything.
                logger.ErrorWithDump(e, $"Failed to print job [{jobGuid}].", deliveryConfiguration.DumpMemoryOnCrash);

                // Finish printing so that the printer would not block
                await jobPrinter.Finish().ConfigureAwait(false);
                // Any error while sending or finishing becomes ConfigError, with the exception
                // message and zero pages.
                return new PrintResult(request.RequestId, jobGuid, ResultCode.ConfigError, e.Message,
                    PrintReport.FromRequest(request), 0, Environment.MachineName, deliveryConfiguration.GetSpoolerMode(), false);
            }
            finally
            {
                // Once Print has handed off the task, this is the only release point, so resources
                // outlive Print and are freed when sending ends.
                CleanUp(jobPrinter, jobModifier, printedJobStream);
            }
        }

        /// <summary>
        /// Disposes the stream first, then disposes the printer and modifier and returns each to
        /// its factory.
        /// </summary>
        private void CleanUp(IJobPrinter jobPrinter, IJobModifier jobModifier, Stream jobStream)
        {
            // Disposing here also covers paths where the sending function, which would otherwise
            // dispose the stream, never ran.
            jobStream?.Dispose();
            ReleaseJobPrinter(jobPrinter);
            ReleaseJobModifier(jobModifier);
        }

        private void ReleaseJobModifier(IJobModifier jobModifier)
        {
            // Null when Print failed before the modifier was created.
            if (jobModifier == null)
                return;
            jobModifier.Dispose();
            modifierFactory.Release(jobModifier);
        }

        private void ReleaseJobPrinter(IJobPrinter jobPrinter)
        {
            // The printer can be null when the exception came from or before
            // printerFactory.Create.
            jobPrinter?.Dispose();
            printerFactory.Release(jobPrinter);
        }
    }
}
