/*
 * Prints by streaming job bytes over a plain TCP socket to the printer's host and port. Initialize
 * connects and wraps the socket in a NetworkStream. Each PrintBuffer writes one chunk and then
 * drains and logs any bytes the printer has already sent back. Finish half-closes the send side,
 * briefly reads any trailing reply and closes everything. It reports Ok even when shutdown or
 * reading fails, and Dispose closes the connection only if Finish has not already done so.
 */
using Configuration;
using Contracts;
using NLog;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace JobDeliverer
{
    public sealed class RawJobPrinter : IJobPrinter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IDeliveryConfiguration deliveryConfiguration;
        private Socket printerConnection;
        /// <summary>
        /// Pause between the post-print read attempts in TryReadIncomingData.
        /// </summary>
        private TimeSpan printerResponseDelay = TimeSpan.FromMilliseconds(30);
        private NetworkStream printerData;
        /// <summary>
        /// Sized once from BufferSize and reused for every read, so reads must not run
        /// concurrently.
        /// </summary>
        private readonly byte[] readBuffer;
        private Encoding jobEncoding;
        /// <summary>
        /// Used only in the Finish log line.
        /// </summary>
        private long jobBytesSent;
        /// <summary>
        /// Set by CloseConnection so that Dispose after Finish does not close the connection a
        /// second time.
        /// </summary>
        private bool connectionClosed = false;

        public RawJobPrinter(IDeliveryConfiguration deliveryConfiguration)
        {
            this.deliveryConfiguration = deliveryConfiguration;
            readBuffer = new byte[deliveryConfiguration.BufferSize];
        }

        /// <summary>
        /// False, so JobDeliverer never pre-generates the job to measure it, and Initialize ignores
        /// jobSize.
        /// </summary>
        public bool CanSendJobSize { get; } = false;

        public async Task<PrinterActionResult> Initialize(PrintRequest request, long? jobSize = null)
        {
            logger.Info($"Printing job [{request.PrintJob.JobGuid}] at printer [{request.Printer}].");

            // IPv4 only, because the socket is created with AddressFamily.InterNetwork.
            printerConnection = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // A positive value makes closing the socket wait up to that many seconds for unsent
            // data to drain; zero or less keeps the system default.
            if (deliveryConfiguration.RawPrinterConnectionLingerTimeout > 0)
            {
                logger.Debug($"Linger timeout set for Raw printing to [{deliveryConfiguration.RawPrinterConnectionLingerTimeout} s]");
                printerConnection.LingerState = new LingerOption(true, deliveryConfiguration.RawPrinterConnectionLingerTimeout);
            }

            try
            {
                await printerConnection.ConnectAsync(request.Printer.HostName, request.Printer.Port).ConfigureAwait(false);
            }
            catch (SocketException e)
            {
                logger.Error(e, "Unable to connect to printer " + request.Printer.HostName + ".");
                // A connection failure is returned rather than thrown, so JobDeliverer reports
                // CommunicationError and cleans up; other exceptions propagate to the caller.
                return new PrinterActionResult(ResultCode.CommunicationError);
            }

            printerData = new NetworkStream(printerConnection);

            // Used only to decode the printer's replies for logging.
            jobEncoding = request.Printer.JobEncoding;

            return new PrinterActionResult(ResultCode.Ok);
        }

        /// <summary>
        /// Returns a task waiting for raw socket write to complete
        /// </summary>
        /// <param name="buffer">Buffer to write</param>
        /// <returns>Waiting task</returns>
        public Task PrintBuffer(byte[] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));
            // Catches a PrintBuffer call made before a successful Initialize.
            if (printerData == null)
                throw new Exception("Buffer cannot be written to printer network stream, because stream is null.");

            return SendData(buffer);
        }

        private async Task SendData(byte[] buffer)
        {
            await printerData.WriteAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
            jobBytesSent += buffer.Length;

            await ReadIncomingDataIfAvailable().ConfigureAwait(false);
        }

        private async Task ReadIncomingDataIfAvailable()
        {
            // Checking DataAvailable reads only bytes that have already arrived, so a write never
            // waits on a printer that stays silent.
            while (printerData.CanRead && printerData.DataAvailable)
            {
                int bytesRead = await printerData.ReadAsync(readBuffer, 0, deliveryConfiguration.BufferSize).ConfigureAwait(false);
                logger.Debug($"Data read when printing [{jobEncoding.GetString(readBuffer, 0, bytesRead).Trim()}].");
            }
        }

        public async Task<PrinterActionResult> Finish()
        {
            logger.Debug($"Finishing Raw print connection. [{jobBytesSent}] bytes of job sent.");

            try
            {
                // Closing only the send side signals the end of the job while the printer's reply
                // can still be read.
                printerConnection.Shutdown(SocketShutdown.Send);
                await TryReadIncomingData().ConfigureAwait(false);
            }
            catch (SocketException e)
            {
                logger.Error(e, "Unable to shutdown socket for sending.");
            }
            catch (Exception e)
            {
                logger.Error(e, "Unable to read data from printer.");
            }
            finally
            {
                CloseConnection();
            }

            return new PrinterActionResult(ResultCode.Ok);
        }

        private async Task TryReadIncomingData()
        {
            // Makes at most three reads and gives each one 100 ms. The loop stops at the first
            // silent window, so a printer that answers once and then goes quiet costs about 100 +
            // 30 + 100 ms.
            for (int i = 0; i < 3; i++)
            {
                var timeOutTask = Task.Delay(100);
                var readTask = printerData.ReadAsync(readBuffer, 0, deliveryConfiguration.BufferSize);
                Task taskFinished = await Task.WhenAny(timeOutTask, readTask).ConfigureAwait(false);

                if (taskFinished == readTask)
                {
                    var bytesRead = await readTask.ConfigureAwait(false);
                    logger.Debug($"Data read after print [{jobEncoding.GetString(readBuffer, 0, bytesRead).Trim()}].");
                }
                else
                {
                    // Timeout
                    break;
                }

                await Task.Delay(printerResponseDelay).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The null-conditional calls let this run when Initialize stopped before creating the
        /// socket stream.
        /// </summary>
        private void CloseConnection()
        {
            printerConnection?.Dispose();
            printerData?.Dispose();
            connectionClosed = true;
            logger.Debug("Closed connection to printer.");
        }

        public void Dispose()
        {
            if (connectionClosed)
                return;

            CloseConnection();
        }
    }
}
