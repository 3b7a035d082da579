using Common;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using LprSender;

namespace JobDeliverer
{
    /// <summary>
    /// Holds per-job state (the sender and the byte count), so each job needs its own instance.
    /// </summary>
    public class LprJobPrinter : IJobPrinter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IDeliveryConfiguration deliveryConfiguration;
        private LprBufferSender sender;
        private long jobBytesSent;

        public LprJobPrinter(IDeliveryConfiguration deliveryConfiguration)
        {
            this.deliveryConfiguration = deliveryConfiguration;
        }

        public bool CanSendJobSize { get; } = true;

        public async Task<PrinterActionResult> Initialize(PrintRequest request, long? jobSize = null)
        {
            var initResult = await InitializeLprConnection(request, jobSize).ConfigureAwait(false);
            if (initResult)
            {
                return new PrinterActionResult(ResultCode.Ok);
            }

            // Only direct prints retry after a failed first connection.
            if (request.IsDirectPrint)
            {
                initResult = await RepeatedlyTryToInitializeLprConnection(request, jobSize).ConfigureAwait(false);
            }

            if (initResult == true)
            {
                return new PrinterActionResult(ResultCode.Ok);
            }

            return new PrinterActionResult(ResultCode.ConfigError, "Could not initialize LPR sender.");
        }

        private async Task<bool> InitializeLprConnection(PrintRequest request, long? jobSize = null)
        {
            try
            {
                // Each attempt creates a new sender and replaces the reference to the previous
                // one.
                sender = new LprBufferSender(request.Printer.HostName, request.Printer.Port, request.Printer.JobEncoding,
                    deliveryConfiguration.LprPrinterConnectionTimeout,
                    deliveryConfiguration.LprPrinterConnectionLingerTimeout, deliveryConfiguration.BufferSize);
                await sender.Initialize(request.User.UserName, request.Printer.PrintQueue,
                    request.PrintJob.JobTitle, request.PrintJob.JobTitle, CancellationToken.None, jobSize ?? LprConstants.WindowsMagicJobSizeConstant).ConfigureAwait(false);
                logger.Info($"Sending job with title [{request.PrintJob.JobTitle}] to IP [{request.Printer.HostName}] via port [{request.Printer.Port}], queue [{request.Printer.PrintQueue}] as user [{request.User.UserName}]");
            }
            catch (Exception e)
            {
                logger.Error(e, "Could not initialize LPR sender.");
                return false;
            }

            return true;
        }

        private async Task<bool> RepeatedlyTryToInitializeLprConnection(PrintRequest request, long? jobSize)
        {
            // The first attempt has already run, so counting starts at 2. With
            // DirectPrintRetryAttempts 3, attempts 2 and 3 follow, each after
            // DirectPrintRetryTimeout. A value of 1 or less means no retry.
            var attempt = 2;
            var initResult = false;
            while (initResult == false && attempt <= deliveryConfiguration.DirectPrintRetryAttempts)
            {
                await Task.Delay(deliveryConfiguration.DirectPrintRetryTimeout).ConfigureAwait(false);
                logger.Debug($"Trying to establish connection with the printer [{request.Printer.Name}], attempt [{attempt}/{deliveryConfiguration.DirectPrintRetryAttempts}]");
                initResult = await InitializeLprConnection(request, jobSize).ConfigureAwait(false);
                attempt++;
            }

            return initResult;
        }

        public async Task PrintBuffer(byte[] buffer)
        {
            await sender.SendBuffer(buffer).ConfigureAwait(false);
            // Counted only after the send completes. The count is used only for the log in Finish.
            jobBytesSent += buffer.Length;
        }

        public async Task<PrinterActionResult> Finish()
        {
            logger.Debug($"Finishing LPR print connection. [{jobBytesSent}] bytes of job sent.");
            await FinalizeSender().ConfigureAwait(false);

            return new PrinterActionResult(ResultCode.Ok);
        }

        /// <summary>
        /// Blocks until the sender has finalized, so the connection is closed by the time Dispose
        /// returns.
        /// </summary>
        public void Dispose()
        {
            // For now finalize must be synchronous to be able to atomically instances
            // deleted after the method `Dispose` exits.
            FinalizeSender().GetAwaiter().GetResult();
        }

        private Task FinalizeSender()
        {
            return sender.Finalize(deliveryConfiguration.LprWaitForPrinterResponse);
        }
    }
}
