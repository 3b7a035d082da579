/*
 * Delivers a print job to a network printer over IPP carried in HTTP POST requests, and can also
 * track how many pages the printer used. The caller runs Initialize, then PrintBuffer any number
 * of times, then Finish, then Dispose, and instance fields carry state between those calls, so one
 * instance serves one job. Initialize polls printer attributes until the printer looks ready, then
 * opens a streaming request with either Print-Job or, when IPP monitoring is configured and the
 * printer supports it, Create-Job followed by Send-Document while a background task polls the job.
 * PrintBuffer writes document bytes straight into the open request body, and Finish closes the
 * body, checks the IPP status and returns monitoring results, starting monitoring only then for
 * the Print-Job path. Monitoring ends on a final job state, on timeout or after a long stopped
 * state, and in the last two cases it cancels the job on the printer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using Ipp.Client;
using Ipp.Client.Operations;
using Ipp.Core;
using Ipp.Core.Extensions;
using Ipp.Core.Jobs.Enums;
using Ipp.Core.Printers.Enums;
using Ipp.Converter;
using Ipp.Converter.Exceptions;
using Microsoft.VisualStudio.Threading;
using NLog;

namespace JobDeliverer
{
    /// <summary>
    /// Printer which implements IPP protocol. Used for direct print and secure print monitoring.
    /// </summary>
    public class IppJobPrinter : IJobPrinter
    {
        /// <summary>
        /// Sent as the document format in both Print-Job and Send-Document, so the printer receives
        /// the raw buffers without any declared format.
        /// </summary>
        private const string documentMimeType = "application/octet-stream";
        protected const string defaultIppQueue = "ipp/print";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected readonly IDeliveryConfiguration deliveryConfiguration;
        private readonly IIppClient ippClient;
        /// <summary>
        /// Set only on the IPP monitoring path of Initialize, from the attributes read during the
        /// readiness check, and reported back in each result of Initialize and of the monitoring
        /// path of Finish.
        /// </summary>
        private bool isPrinterMonochrome;
        private Guid jobGuid;
        /// <summary>
        /// Created by whichever method starts monitoring, with IppPrintMonitoringTimeout as its
        /// deadline. MonitorPrintJob checks the token only at the end of each poll, so cancelling
        /// it ends polling and leads to a Cancel-Job request. It is disposed in Finish.
        /// </summary>
        private CancellationTokenSource monitoringCancellation;
        /// <summary>
        /// Non-null only when Initialize used Create-Job; it then runs alongside the document
        /// upload and is awaited in Finish.
        /// </summary>
        private Task<(ResultCode result, int usedPages)> monitorTask;
        /// <summary>
        /// Filled by the readiness checks and read afterwards by Initialize, so a readiness check
        /// must succeed before the color and Create-Job decisions are made.
        /// </summary>
        protected IppPrinterAttributes printerAttributes;
        private string printerUri;
        private PrintRequest printRequest;
        /// <summary>
        /// The open HTTP request that carries the document. Finish reads its response, and it is
        /// aborted on failures.
        /// </summary>
        private WebRequest printWebRequest;
        /// <summary>
        /// Request body of printWebRequest. It holds the IPP header written by SendDocument or
        /// PrintJob, then the raw buffers from PrintBuffer. Finish disposes it to end the chunked
        /// body before it asks for the response.
        /// </summary>
        private Stream sendingDocumentStream;
        /// <summary>
        /// Decides in Finish whether to await the already running monitor task or to start
        /// monitoring from the Print-Job response.
        /// </summary>
        private bool supportsCreateJob;

        /// <summary>
        /// Printer transport protocol. In this case IPP is implemented over HTTP protocol wrapper.
        /// </summary>
        protected virtual string TransportProtocol => "http";

        public IppJobPrinter(
            IIppClient ippClient,
            IDeliveryConfiguration deliveryConfiguration)
        {
            this.ippClient = ippClient;
            this.deliveryConfiguration = deliveryConfiguration;
        }

        /// <inheritdoc />
        public bool CanSendJobSize => false;

        /// <inheritdoc />
        /// <remarks>
        /// Opens IPP connection to the printer and prepares it for printing (check possibility to print, etc)
        /// </remarks>
        public async Task<PrinterActionResult> Initialize(PrintRequest request, long? jobSize = null)
        {
            printRequest = request;
            jobGuid = request.PrintJob.JobGuid;
            logger.Info($"Printing job [{jobGuid}] at printer [{request.Printer}]. Sending over IPP.");
            // GetPrinterUri depends on TransportProtocol, which subclasses may override.
            printerUri = GetPrinterUri(request.Printer.HostName, request.Printer.Port, request.Printer.PrintQueue);

            // Direct print retries a fixed number of times, while secure print waits while the
            // printer is busy. Both fill printerAttributes as a side effect.
            var printerReadiness = request.IsDirectPrint
                ? await IsPrinterReadyForDirectPrint(printerUri).ConfigureAwait(false)
                : await IsPrinterReadyForSecurePrint(printerUri).ConfigureAwait(false);

            if (printerReadiness.ResultCode != ResultCode.OK)
            {
                return printerReadiness;
            }

            try
            {
                //accounting and ipp monitoring
                if (request.Printer.AccountingType == DeviceAccountingType.IppMonitor)
                {
                    logger.Debug($"Ipp monitoring enabled, getting supported printer operations for [{request.Printer.HostName}]");

                    // printerAttributes was set by the readiness check above. Color capability is
                    // inverted here because the results report monochrome.
                    isPrinterMonochrome = !IsPrinterColor(printerAttributes);

                    supportsCreateJob = printerAttributes.OperationsSupported.Contains(OperationId.CreateJob);
                    logger.Debug($"Printer [{request.Printer.HostName}] {(supportsCreateJob ? "supports" : "does not support")} CreateJob operation");

                    if (supportsCreateJob)
                    {
                        // Create-Job gives a job id before any data is sent, so the job can be
                        // monitored while the document is still streaming.
                        var jobId = await CreateJob(printerUri, request.User.UserName).ConfigureAwait(false);

                        if (jobId == null)
                        {
                            return new PrinterActionResult(ResultCode.TransportError, $"Failed to acquire Job Id from {printerUri} using CreateJob operation");
                        }

                        // The timeout begins before the upload, so IppPrintMonitoringTimeout
                        // covers the upload, the printing and the polling together.
                        monitoringCancellation = new CancellationTokenSource();
                        monitoringCancellation.CancelAfter(deliveryConfiguration.IppPrintMonitoringTimeout);
                        // Not awaited here. The task polls job attributes while the caller streams
                        // buffers, and Finish collects its result.
                        monitorTask = MonitorPrintJob(jobId.Value, monitoringCancellation.Token);
                        await SendDocument(request.User.UserName, request.PrintJob.JobTitle, jobId.Value).ConfigureAwait(false);
                        // The page count is 0 at this point; the real count comes from Finish.
                        return new PrinterActionResult(ResultCode.OK, "", 0, isPrinterMonochrome);
                    }
                }

                logger.Debug($"Ipp monitoring on {request.Printer.HostName} didn't start during initialization.");
                // Fallback for printers without Create-Job or for other accounting types. The job
                // id is known only after the Print-Job response that Finish reads.
                await PrintJob(request.User.UserName, request.PrintJob.JobTitle).ConfigureAwait(false);
                return new PrinterActionResult(ResultCode.OK, "", 0, isPrinterMonochrome);
            }
            catch (Exception e)
            {
                // Aborting the half-open request and stopping any monitor loop already started
                // keeps a failed initialization from leaving a connection or a polling task
                // running.
                printWebRequest?.Abort();
                monitoringCancellation?.Cancel();

                // TimeoutException comes from the WithTimeout wrappers around getting the request
                // streams.
                if (e is TimeoutException)
                {
                    logger.Error(e, $"Printer did not respond in time [{deliveryConfiguration.IppPrinterConnectionTimeout} s], closing connection.");
                    return new PrinterActionResult(ResultCode.TransportError, $"Printer did not respond in time [{deliveryConfiguration.IppPrinterConnectionTimeout} s], closing connection.");
                }

                logger.ErrorWithDump(e, $"Unable to verify availability of printer with uri [{printerUri}]. Job [{jobGuid}].", deliveryConfiguration.DumpMemoryOnCrash);
                return new PrinterActionResult(ResultCode.TransportError, $"Unable to verify availability of printer with uri [{printerUri}].");
            }
        }

        /// <inheritdoc />
        public Task PrintBuffer(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }

            // sendingDocumentStream is set only once SendDocument or PrintJob succeeds in
            // Initialize, so writing before a successful Initialize throws here.
            if (sendingDocumentStream == null)
            {
                throw new Exception("Buffer cannot be written to printer network stream, because stream is null.");
            }

            // The request has write buffering off and uses chunked transfer, so each write goes
            // out toward the printer instead of being held in memory.
            return sendingDocumentStream.WriteAsync(buffer, 0, buffer.Length);
        }

        /// <inheritdoc />
        public async Task<PrinterActionResult> Finish()
        {
            // Disposing the request stream sends the last chunk. The printer replies only after
            // the whole body has arrived.
            sendingDocumentStream.Dispose();
            WebResponse printerResponse = null;
            try
            {
                // Waits at most IppPrinterResponseTimeout seconds. On timeout the TimeoutException
                // branch below aborts the request.
                printerResponse = await printWebRequest.GetResponseAsync()
                    .WithTimeout(TimeSpan.FromSeconds(deliveryConfiguration.IppPrinterResponseTimeout))
                    .ConfigureAwait(false);

                var message = await IppMessage.Parse(printerResponse.GetResponseStream()).ConfigureAwait(false);

                // A missing status counts as a failure, the same as an unsuccessful one.
                if (message.StatusCode == null || !message.StatusCode.Value.IsSuccessful())
                {
                    return new PrinterActionResult(ResultCode.TransportError,
                        $"Unable to deliver job to the printer. Printer returned IPP status {message.StatusCode}] Job {jobGuid}.");
                }

                // Without IPP monitoring a successful status is the whole result, and no page
                // count is returned.
                if (printRequest.Printer.AccountingType != DeviceAccountingType.IppMonitor)
                {
                    return new PrinterActionResult(ResultCode.OK);
                }

                int jobId;
                (ResultCode result, int usedPages) monitoringResult;

                if (supportsCreateJob)
                {
                    // The document is delivered, so this waits for the background poll started in
                    // Initialize to reach its end state or time out.
                    monitoringResult = await monitorTask.ConfigureAwait(false);
                    return new PrinterActionResult(monitoringResult.result, "", monitoringResult.usedPages, isPrinterMonochrome);  
                }

                logger.Debug($"Ipp monitoring on [{printerUri}] starting during Finish.");
                // For Print-Job the job id exists only in the job attributes of this response.
                jobId = IppOperation.ParseIntegerAttribute(message.JobAttributes, "job-id");

                monitoringCancellation = new CancellationTokenSource();
                monitoringCancellation.CancelAfter(deliveryConfiguration.IppPrintMonitoringTimeout);

                // Monitoring here runs inline, so Finish returns only after the job ends, the
                // timeout fires or the job is cancelled.
                monitoringResult = await MonitorPrintJob(jobId, monitoringCancellation.Token).ConfigureAwait(false);

                return new PrinterActionResult(monitoringResult.result, "", monitoringResult.usedPages, isPrinterMonochrome);
            }
            catch (WebException e)
            {
                logger.Error(e, $"Job could not be delivered to the printer. Unable to communicate with printer via uri [{printerUri}]. Job [{jobGuid}].");
            }
            catch (IppConverterException e)
            {
                logger.Error(e, $"Printer did not return valid IPP response message. Job [{jobGuid}].");
            }
            catch (TimeoutException e)
            {
                printWebRequest.Abort();
                logger.Error(e, $"Printer did not respond in time [{deliveryConfiguration.IppPrinterResponseTimeout} s], closing connection.");
            }
            finally
            {
                printerResponse?.Dispose();
                // Runs on every exit, so a poll still running after an error is told to stop
                // before it is awaited below.
                monitoringCancellation?.Cancel();

                if (monitorTask != null)
                {
                    // On the Create-Job success path the task is already complete and this returns
                    // at once. On error paths it waits for the loop to notice cancellation and
                    // finish its Cancel-Job.
                    await monitorTask.ConfigureAwait(false);
                    monitorTask.Dispose();
                }
                
                monitoringCancellation?.Dispose();
            }

            // Reached only through the caught exceptions. Other exception types propagate after
            // the finally block.
            return new PrinterActionResult(ResultCode.TransportError, $"Unable to deliver job to the printer. Job [{jobGuid}].");
        }

        /// <summary>
        /// Detect printer color capability.
        /// </summary>
        private static bool IsPrinterColor(IppPrinterAttributes printerAttributes)
        {
            // Sources are tried in a fixed order: the boolean color attribute first, then output
            // modes, then color modes. A printer that reports none of them is treated as color.
            if (printerAttributes.ColorSupported.HasValue)
            {
                return printerAttributes.ColorSupported.Value;
            }

            if (printerAttributes.OutputModeSupported != null)
            {
                // Matching is a substring check that ignores case, so a mode list of "monochrome"
                // gives false, while "Color" or "auto-color" gives true.
                return printerAttributes.OutputModeSupported.Any(a => a.ToLowerInvariant().Contains("color"));
            }

            if (printerAttributes.PrintColorModeSupported != null)
            {
                return printerAttributes.PrintColorModeSupported.Any(a => a.ToLowerInvariant().Contains("color"));
            }

            return true;
        }

        /// <summary>
        /// Sends the CreateJob command to printer.
        /// </summary>
        protected virtual async Task<int?> CreateJob(string printerUri, string username)
        {
            logger.Debug($"Sending CreateJob operation to {printerUri}.");

            var createJobRequest = CreateWebRequest(printerUri);

            var createJobMessage = CreateJobOperation.CreateIppMessage(printerUri, username, deliveryConfiguration.IppVersion);

            // Getting the request stream sits outside the try below, so a timeout or connection
            // error here propagates to Initialize instead of returning null.
            Stream requestStream = await createJobRequest.GetRequestStreamAsync()
                .WithTimeout(TimeSpan.FromSeconds(deliveryConfiguration.IppPrinterConnectionTimeout))
                .ConfigureAwait(false);
            try
            {
                await createJobMessage.Serialize(requestStream).ConfigureAwait(false);
            }
            finally
            {
                // Closing the body ends the chunked request, so the printer can answer the
                // Create-Job.
                requestStream?.Dispose();
            }

            try
            {
                using (var printerResponse = await createJobRequest.GetResponseAsync()
                    .WithTimeout(TimeSpan.FromSeconds(deliveryConfiguration.IppPrinterResponseTimeout))
                    .ConfigureAwait(false))
                {
                    // The response stream reuses the local variable, so the finally below disposes
                    // it too.
                    requestStream = printerResponse.GetResponseStream();

                    try
                    {
                        var resultIppMessage = await IppMessage.Parse(requestStream).ConfigureAwait(false);

                        if (resultIppMessage.StatusCode != null && resultIppMessage.StatusCode.Value.IsSuccessful())
                        {
                            // The job id comes from the job-id attribute in the job attribute
                            // group.
                            return IppOperation.ParseIntegerAttribute(resultIppMessage.JobAttributes, "job-id");
                        }

                        logger.Error("CreateJob command on " + printerUri + " returned unsuccessful status code " +
                            (resultIppMessage.StatusCode.HasValue ? resultIppMessage.StatusCode.Value.ToString() : ""));
                    }
                    finally
                    {
                        requestStream?.Dispose();
                    }
                }
            }
            catch (Exception e)
            {

                if (e is TimeoutException)
                {
                    logger.Error(e, $"Printer did not respond in time [{deliveryConfiguration.IppPrinterResponseTimeout}] on CreateJob command," +
                        " closing connection.");
                }
                else
                {
                    logger.Error(e, $"Failed to create a job on {printerUri} using CreateJob command");
                }

                // Any error while reading or parsing the response aborts the request and gives
                // null, which Initialize turns into a TransportError.
                createJobRequest.Abort();
            }

            return null;
        }

        /// <summary>
        /// Sends the SendDocument command with document to the printer.
        /// </summary>
        protected virtual async Task SendDocument(string userName, string jobTitle, int jobId)
        {
            logger.Debug($"Sending SendDocument operation to {printerUri}.");

            // Each operation uses a new request because CreateWebRequest turns keep-alive off.
            printWebRequest = CreateWebRequest(printerUri);

            // The stream stays open after this method returns so PrintBuffer can append the
            // document after the IPP header.
            sendingDocumentStream = await printWebRequest.GetRequestStreamAsync()
                .WithTimeout(TimeSpan.FromSeconds(deliveryConfiguration.IppPrinterConnectionTimeout))
                .ConfigureAwait(false);

            var ippOpenMessage = SendDocumentOperation.CreateIppMessage(
                    printerUri, userName, jobTitle, documentMimeType, jobId, deliveryConfiguration.IppVersion);

            // Only the IPP header is written here. Finish reads the response once all buffers are
            // written.
            await ippOpenMessage.Serialize(sendingDocumentStream).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the Print-Job command with document to the printer.
        /// </summary>
        protected virtual async Task PrintJob(string userName, string jobTitle)
        {
            logger.Debug($"Sending PrintJob operation to {printerUri}.");

            printWebRequest = CreateWebRequest(printerUri);

            // As in SendDocument, the body is left open for PrintBuffer and closed by Finish.
            sendingDocumentStream = await printWebRequest.GetRequestStreamAsync()
                .WithTimeout(TimeSpan.FromSeconds(deliveryConfiguration.IppPrinterConnectionTimeout))
                .ConfigureAwait(false);

            var ippOpenMessage = PrintJobOperation.CreateIppMessage(
                printerUri, userName, jobTitle, documentMimeType, deliveryConfiguration.IppVersion);

            await ippOpenMessage.Serialize(sendingDocumentStream).ConfigureAwait(false);
        }

        /// <summary>
        /// Constructs a printer uri with correct prefix.
        /// </summary>
        private string GetPrinterUri(string hostName, int port, string ippQueue)
        {
            if (ippQueue.StartsWith(TransportProtocol + ":"))
            {
                return ippQueue;
            }
            else
            {
                return $"{TransportProtocol}://{hostName}:{port}/{ippQueue}";
            }
        }

        /// <summary>
        /// Sends Get-Printer-Attributes and checks printer state.
        /// </summary>
        protected virtual async Task<PrinterActionResult> IsPrinterReadyForDirectPrint(string printerUri)
        {
            // The do-while with a post-increment runs DirectPrintRetryAttempts + 1 times. With 2
            // attempts configured, tries run at attempt 0, 1 and 2, and the check 2 < 2 ends the
            // loop.
            var attempt = 0;
            do
            {
                Exception exception = null;
                try
                {
                    printerAttributes = await ippClient.GetPrinterAttributes(printerUri).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    exception = e;
                }

                if (exception != null)
                {
                    logger.Error(exception, $"Could not get response from the printer [{printerUri}], attempt [{attempt}/{deliveryConfiguration.DirectPrintRetryAttempts}]");
                    await Task.Delay(deliveryConfiguration.DirectPrintRetryTimeout).ConfigureAwait(false);
                    // In a do-while, continue jumps to the loop condition, so a failed request
                    // uses up an attempt like a not-ready printer does.
                    continue;
                }

                logger.Debug($"Checking printer state [{printerUri}], attempt [{attempt}/{deliveryConfiguration.DirectPrintRetryAttempts}]");
                var printerStatus = CheckPrinterStatus(printerAttributes);

                // Both checks must pass: the state must not be Stopped, and the printer must not
                // report that it refuses jobs.
                if (IsPrinterAcceptingJobs(printerAttributes) && printerStatus.ResultCode == ResultCode.OK)
                {
                    return printerStatus;
                }

                // The delay also runs after the last failed try, before NotReadyToPrint is
                // returned.
                await Task.Delay(deliveryConfiguration.DirectPrintRetryTimeout).ConfigureAwait(false);
            }
            while (attempt++ < deliveryConfiguration.DirectPrintRetryAttempts);

            logger.Warn($"Printer [{printerUri}] is not ready to print job.");
            return new PrinterActionResult(ResultCode.NotReadyToPrint);
        }

        protected virtual async Task<PrinterActionResult> IsPrinterReadyForSecurePrint(string printerUri)
        {
            var attempt = 0;
            do
            {
                Exception exception = null;
                try
                {
                    printerAttributes = await ippClient.GetPrinterAttributes(printerUri).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    exception = e;
                }

                if (exception != null)
                {
                    logger.Error(exception, $"Could not get response from the printer [{printerUri}], attempt [{attempt}]");
                    // Only the first failure to reach the printer is retried, after
                    // SecurePrintDeliveryTimeout. A second failure returns NotReadyToPrint at
                    // once.
                    if (attempt == 0)
                    {
                        attempt++;
                        logger.Info($"Waiting for ${deliveryConfiguration.SecurePrintDeliveryTimeout.TotalSeconds}s before retrying.");
                        await Task.Delay(deliveryConfiguration.SecurePrintDeliveryTimeout).ConfigureAwait(false);
                        // The loop condition holds because printerAttributes is still null after
                        // the failed call, so the request is sent again.
                        continue;
                    }

                    return new PrinterActionResult(ResultCode.NotReadyToPrint, $"Could not get response from the printer.");
                }

                logger.Debug($"Checking printer state [{printerUri}], attempt [{attempt}]");
                attempt++;

                var printerStatus = CheckPrinterStatus(printerAttributes);
                if (IsPrinterAcceptingJobs(printerAttributes) && printerStatus.ResultCode == ResultCode.OK)
                {
                    return printerStatus;
                }

                // Unlike direct print, the loop has no attempt limit. It keeps waiting while the
                // printer reports Processing, and any other state that fails the checks ends it
                // with NotReadyToPrint.
                await Task.Delay(deliveryConfiguration.SecurePrintDeliveryTimeout).ConfigureAwait(false);

            } while (printerAttributes == null || printerAttributes.PrinterState == PrinterState.Processing);

            logger.Warn($"Printer [{printerUri}] is not ready to print job.");
            return new PrinterActionResult(ResultCode.NotReadyToPrint);
        }

        private PrinterActionResult CheckPrinterStatus(IppPrinterAttributes ippPrinterAttributes)
        {
            var printerState = ippPrinterAttributes.PrinterState;
            // Printers that omit the state are allowed to print instead of being rejected.
            if (printerState == null)
            {
                logger.Warn("Printer state could not be parsed. Printer didn't return a printer state or does not implement IPP RFC correctly.");
                return new PrinterActionResult(ResultCode.OK);
            }

            // Only Stopped blocks printing. Idle and Processing both count as OK here.
            if (printerState == PrinterState.Stopped)
            {
                return new PrinterActionResult(ResultCode.NotReadyToPrint, $"Printer is not able to receive job. Printer state [{printerState}].");
            }

            logger.Debug($"Printer state parsed [{printerState}].");
            return new PrinterActionResult(ResultCode.OK);
        }

        /// <summary>
        /// If the Printer reports it is not currently accepting jobs (printer-is-accepting-jobs = false),
        /// the server MUST queue all submitted jobs until the Printer
        /// returns to accepting jobs (printer-is-accepting-jobs = true), a job expires, or the client cancels the job.
        /// </summary>
        /// <param name="ippPrinterAttributes">Printer attributes</param>
        /// <returns>False when printer isn't able to receive new jobs and queue new one isn't recommended</returns>
        private bool IsPrinterAcceptingJobs(IppPrinterAttributes ippPrinterAttributes)
        {
            // A printer that does not report printer-is-accepting-jobs is assumed to accept jobs.
            if (ippPrinterAttributes.PrinterIsAcceptingJobs.HasValue)
            {
                logger.Debug($"Printer has sent printer-is-accepting-jobs, printerState: [{ippPrinterAttributes.PrinterState}].");
                if (ippPrinterAttributes.PrinterIsAcceptingJobs.Value)
                {
                    // A queued job count of -1 is logged without a queue length.
                    logger.Info(ippPrinterAttributes.QueuedJobCount != -1
                        ? $"Printer is accepting jobs, queue length: [{ippPrinterAttributes.QueuedJobCount}]."
                        : "Printer is accepting jobs.");
                    return true;
                }

                logger.Info(ippPrinterAttributes.QueuedJobCount != -1
                    ? $"Printer is not able to receive job, queue length: [{ippPrinterAttributes.QueuedJobCount}]."
                    : "Printer is not able to receive job.");
                return false;
            }

            logger.Debug("Printer did not sent printer-is-accepting-jobs");
            return true;
        }

        protected virtual WebRequest CreateWebRequest(string printerUri)
        {
            // The cast assumes the URI scheme creates an HttpWebRequest.
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(printerUri);

            httpWebRequest.Method = "POST";
            httpWebRequest.ContentType = "application/ipp";
            // Chunked sending without write buffering lets the document be streamed without
            // knowing its length in advance, which matches CanSendJobSize being false.
            httpWebRequest.SendChunked = true;
            // The configured value is in seconds and HttpWebRequest.Timeout takes milliseconds, so
            // 30 becomes 30000.
            httpWebRequest.Timeout = (int)TimeSpan.FromSeconds(deliveryConfiguration.IppPrinterConnectionTimeout).TotalMilliseconds;
            // Keep-alive is off, so each IPP operation opens its own connection.
            httpWebRequest.KeepAlive = false;
            httpWebRequest.AllowWriteStreamBuffering = false;

            return httpWebRequest;
        }

        protected virtual async Task<(ResultCode result, int usedPages)> MonitorPrintJob(int jobId, CancellationToken cancellationToken)
        {
            var usedPages = 0;
            // Counts only consecutive time in the Stopped state. Every other non-final state sets
            // it back to zero.
            var timeInStoppedState = TimeSpan.Zero;

            logger.Debug($"Checking job with id [{jobId}].");
            do
            {
                try
                {
                    // Each poll is a Get-Job-Attributes request. Any exception or a null reply
                    // ends monitoring with TransportError and the last known page count.
                    var attributes = await ippClient.GetJobAttributes(printerUri, jobId, printRequest.User.UserName).ConfigureAwait(false);

                    if (attributes == null)
                    {
                        logger.Warn($"Job attributes for job with ID [{jobGuid}] and IPP job ID [{jobId}] could not be retrieved. Last known page count is [{usedPages}].");
                        
                        return (ResultCode.TransportError, usedPages);
                    }

                    // Keeps the latest impressions count so that failure paths can still report
                    // pages printed so far.
                    usedPages = attributes.JobImpressionsCompleted;

                    logger.Info($"Printed [{usedPages}] pages of print job with ID [{jobGuid}] via IPP with end state [{attributes.JobState}].");

                    switch (attributes.JobState)
                    {
                        case JobState.Canceled:
                            return (ResultCode.Error, usedPages);

                        case JobState.Aborted:
                            return (ResultCode.TransportError, usedPages);

                        case JobState.Completed:
                            // Takes the larger of the total and completed impressions, so 3 and 5
                            // report 5.
                            return (ResultCode.OK, Math.Max(attributes.JobImpressions, attributes.JobImpressionsCompleted));

                        case JobState.Stopped:

                            // Stopped time is counted in polling intervals rather than measured.
                            // With a 5 s interval and a 30 s limit, the sixth stopped poll reaches
                            // 30 s and breaks without a delay, so the loop condition fails.
                            timeInStoppedState += deliveryConfiguration.IppPrintMonitoringInterval;
                            if (timeInStoppedState >= deliveryConfiguration.IppCancelStoppedJobInterval)
                            {
                                break;
                            }

                            await Task.Delay(deliveryConfiguration.IppPrintMonitoringInterval).ConfigureAwait(false);
                            break;

                        default:
                            timeInStoppedState = TimeSpan.Zero;
                            await Task.Delay(deliveryConfiguration.IppPrintMonitoringInterval).ConfigureAwait(false);
                            break;
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Job attributes for job with ID [{jobGuid}] and IPP job ID [{jobId}] could not be retrieved. Last known page count is [{usedPages}].");
                    return (ResultCode.TransportError, usedPages);
                }
            }
            while (!cancellationToken.IsCancellationRequested && timeInStoppedState < deliveryConfiguration.IppCancelStoppedJobInterval);

            var result = await CancelJob(printerUri, jobId, printRequest.User.UserName).ConfigureAwait(false);
            // A Cancel-Job the printer confirmed maps to Error, and any other outcome maps to OK,
            // with the last polled page count.
            return (result ? ResultCode.Error : ResultCode.OK, usedPages);
        }

        //
        // 4.2.3 Cancel-Job Operation
        // http://tools.ietf.org/html/rfc2911#section-4.2.3
        //
        protected virtual async Task<bool> CancelJob(string printerUri, int jobId, string userName)
        {
            logger.Debug($"Canceling job [{jobId}] for user [{userName}] on [{printerUri}]");

            var cancelJobRequest = CreateWebRequest(printerUri);

            var cancelMessage = CancelJobOperation.CreateIppMessage(printerUri, jobId, userName, deliveryConfiguration.IppVersion);

            // As in CreateJob, a failure to open the request stream propagates to the caller
            // instead of returning false.
            Stream requestStream = await cancelJobRequest.GetRequestStreamAsync()
                .WithTimeout(TimeSpan.FromSeconds(deliveryConfiguration.IppPrinterConnectionTimeout))
                .ConfigureAwait(false);
            try
            {
                await cancelMessage.Serialize(requestStream).ConfigureAwait(false);
            }
            finally
            {
                requestStream?.Dispose();
            }

            try
            {
                using (var printerResponse = await cancelJobRequest.GetResponseAsync()
                    .WithTimeout(TimeSpan.FromSeconds(deliveryConfiguration.IppPrinterResponseTimeout))
                    .ConfigureAwait(false))
                {
                    requestStream = printerResponse.GetResponseStream();

                    try
                    {
                        var response = await IppMessage.Parse(requestStream).ConfigureAwait(false);
                        // A missing or unsuccessful IPP status gives false.
                        var result = response.StatusCode != null && response.StatusCode.Value.IsSuccessful();
                        logger.Debug($"Job [{jobId}] cancellation done, result: [{result}]");
                        return result;
                    }
                    finally
                    {
                        requestStream?.Dispose();
                    }
                }
            }
            catch (TaskCanceledException)
            {
                logger.Debug($"Job [{jobId}] cancellation canceled");
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, $"Failed to cancel job [{jobId}] on [{printerUri}]");
                cancelJobRequest.Abort();
                return false;
            }
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the document stream is released here. The web request and the monitoring
                // objects are handled by Finish.
                sendingDocumentStream?.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
