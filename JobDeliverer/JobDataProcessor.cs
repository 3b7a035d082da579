/*
 * Prepares modified print job data and routes it on its way to a printer.
 * CreatePrintedJobFileIfNeeded opens a fresh file under the configured dump folder when the job
 * size must be known in advance or the output is to be kept. GeneratePrintedJobDataToStream then
 * runs the modifier into that file within a timeout and rewinds it. GetDataSendingMethod returns a
 * deferred function that later feeds the printer either from that file or from a fresh modifier
 * run. Closing the returned stream deletes the file unless it is to be saved.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using NLog;
using Common;

namespace JobDeliverer
{
    public class JobDataProcessor : IJobDataProcessor
    {
        private readonly IDeliveryConfiguration deliveryConfiguration;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public JobDataProcessor(IDeliveryConfiguration deliveryConfiguration)
        {
            this.deliveryConfiguration = deliveryConfiguration;
        }

        public Stream CreatePrintedJobFileIfNeeded(Guid jobId, bool calculateJobSizeBeforePrint, bool savePrintedJobFile)
        {
            // With neither flag set no file is needed and null is returned, so the caller has no
            // stream to pass on.
            if (!savePrintedJobFile && !calculateJobSizeBeforePrint)
            {
                return null;
            }

            string printedJobFolderPath = Path.GetFullPath(deliveryConfiguration.JobDataDump);
            string printedJobFilePath = Path.Combine(printedJobFolderPath, GetUniquePrintedJobFileName(jobId));

            if (calculateJobSizeBeforePrint)
            {
                string deletionText = savePrintedJobFile ? "left for debugging purposes" : "immediately deleted";
                logger.Info(
                    $"Job size is needed to be sent with the job to the printer, generating print job data with applied modifications to a file [{printedJobFilePath}], that will be [{deletionText}] after print.");
            }
            else
            {
                logger.Info(
                    $"Spooler is configured to store printed job data sent to printer in [{printedJobFilePath}] for debugging purposes.");
            }

            EnsurePrintedJobFolderCreated(printedJobFolderPath);

            // DeleteOnClose makes a file used only for size calculation disappear when its stream
            // is disposed. A file meant to be saved stays in place.
            var fileOptions = savePrintedJobFile
                ? FileOptions.None
                : FileOptions.DeleteOnClose;

            // CreateNew throws IOException if the path already exists rather than overwriting it.
            // The timestamp plus random part of the name makes such a clash unlikely.
            return new FileStream(printedJobFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
                deliveryConfiguration.BufferSize, fileOptions);
        }

        // writes to a printedJobStream & returns the total length in bytes of the data written
        public async Task<long> GeneratePrintedJobDataToStream(PrintRequest request, Job job, IJobModifier modifier,
            Stream printedJobStream)
        {
            if (printedJobStream == null)
            {
                throw new ArgumentNullException(nameof(printedJobStream),
                    "Printed job data stream must be initialized.");
            }

            TimeSpan calculateJobSizeBeforeDeliveryTimeout =
                deliveryConfiguration.CalculateJobSizeBeforeDeliveryTimeout;

            logger.Info(
                $"Generating modified print job data to a temporary file to calculate job size upfront with timeout set to [{calculateJobSizeBeforeDeliveryTimeout:g}].");

            // A false result is treated as the timeout elapsing before the modifier finished. Each
            // buffer is flushed as it is written.
            bool completedInTime = await modifier.Modify(request, job.Data,
                async buffer =>
                {
                    await printedJobStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    await printedJobStream.FlushAsync().ConfigureAwait(false);
                }).Before(calculateJobSizeBeforeDeliveryTimeout).ConfigureAwait(false);

            if (!completedInTime)
            {
                throw new TimeoutException(
                    $"Timeout of [{calculateJobSizeBeforeDeliveryTimeout:g}] for writing modified job data to temporary file has been reached.");
            }

            // Length equals the bytes written only because the stream was freshly created and
            // empty. For example, buffers of 4096 and 1000 bytes give 5096.
            long jobDataSize = printedJobStream.Length;
            logger.Debug($"Total bytes written to temporary file [{jobDataSize}].");

            // Rewinds so that the first branch of GetDataSendingMethod reads the data from the
            // start.
            printedJobStream.Seek(0, SeekOrigin.Begin);

            return jobDataSize;
        }

        /// <summary>
        /// Nothing runs when this method is called. The returned function takes the printer-side
        /// buffer consumer and, when invoked, uses whichever of three sources was fixed here.
        /// </summary>
        public Func<Func<byte[], Task>, Task> GetDataSendingMethod(PrintRequest request, Job job,
            bool printedJobDataAvailable, bool savePrintedJobFile, IJobModifier modifier,
            IJobDeliveryProgressSource jobDeliveryProgressSource, Stream printedJobStream = null)
        {
            Func<Func<byte[], Task>, Task> sendDataAction;

            if (printedJobDataAvailable)
            {
                if (printedJobStream == null)
                {
                    throw new ArgumentNullException(nameof(printedJobStream),
                        "Printed job data stream must be initialized when it is expected to send data from it to printer (created during job data size calculation).");
                }

                // Replays the already modified file in chunks of BufferSize instead of running the
                // modifier again. Task.Run receives the progress source's cancellation token, so a
                // token that is already cancelled stops a chunk from starting.
                sendDataAction = processBuffer => printedJobStream.Process(
                    buffer => Task.Run(async () => await processBuffer(buffer).ConfigureAwait(false),
                        jobDeliveryProgressSource.CancellationToken), deliveryConfiguration.BufferSize);
            }
            else if (savePrintedJobFile)
            {
                // Runs the modifier again while sending and copies each buffer into the file
                // before passing it on, so the saved file matches what the printer received. With
                // a null stream it only sends.
                sendDataAction = processBuffer =>
                {
                    return modifier.Modify(request, job.Data, async buffer =>
                    {
                        if (printedJobStream != null)
                        {
                            await printedJobStream.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                            await printedJobStream.FlushAsync().ConfigureAwait(false);
                        }

                        await processBuffer(buffer).ConfigureAwait(false);
                    });
                };
            }
            else
            {
                // With neither size calculation nor saving, the modifier output goes straight to
                // the consumer.
                sendDataAction = processBuffer => modifier.Modify(request, job.Data, processBuffer);
            }

            return sendDataAction;
        }

        private static void EnsurePrintedJobFolderCreated(string printedJobFolderPath)
        {
            if (!Directory.Exists(printedJobFolderPath))
            {
                logger.Debug("Creating printed job folder at [" + printedJobFolderPath + "].");
                Directory.CreateDirectory(printedJobFolderPath);
            }
        }

        private string GetUniquePrintedJobFileName(Guid jobId)
        {
            // GetRandomFileName returns eight characters, a dot and three more, so removing the
            // dot leaves 11 characters. The result has the form "<jobId>_<local
            // yyyyMMddHHmmss>_<11 chars>.prn".
            string randomFileName = Path.GetRandomFileName().Replace(".", "");
            return $"{jobId}_{DateTime.Now:yyyyMMddHHmmss}_{randomFileName}.prn";
        }
    }
}
