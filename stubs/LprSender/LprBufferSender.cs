// Stand-in for the LPR sender library (not public): sends one job to an LPD queue (RFC 1179),
// the control file first, then the data file streamed buffer by buffer. Timeouts are in seconds. Finalize ends the data
// file (a 0 byte when its size was announced, else by closing the sending side) and closes the connection, once.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LprSender
{
    public class LprBufferSender
    {
        private static int lastJobNumber;

        private readonly string host;
        private readonly int port;
        private readonly Encoding encoding;
        private readonly int connectionTimeout;
        private readonly int lingerTimeout;
        private readonly int bufferSize;
        private TcpClient client;
        private NetworkStream stream;
        private bool dataFileStarted;
        private bool jobSizeKnown;
        private bool finalized;

        public LprBufferSender(string host, int port, Encoding encoding, int connectionTimeout, int lingerTimeout, int bufferSize)
        {
            this.host = host;
            this.port = port;
            this.encoding = encoding;
            this.connectionTimeout = connectionTimeout;
            this.lingerTimeout = lingerTimeout;
            this.bufferSize = bufferSize;
        }

        public async Task Initialize(string userName, string queue, string jobName, string fileName, CancellationToken cancellationToken, long jobSize)
        {
            client = new TcpClient { SendBufferSize = bufferSize };
            if (lingerTimeout > 0)
            {
                client.LingerState = new LingerOption(true, lingerTimeout);
            }

            var connect = client.ConnectAsync(host, port);
            if (await Task.WhenAny(connect, Task.Delay(TimeSpan.FromSeconds(connectionTimeout))).ConfigureAwait(false) != connect)
            {
                client.Close();
                throw new TimeoutException($"Could not connect to LPD [{host}:{port}] in [{connectionTimeout}] s.");
            }

            await connect.ConfigureAwait(false);
            stream = client.GetStream();

            var jobNumber = (Interlocked.Increment(ref lastJobNumber) % 1000).ToString("D3");
            var localHost = Dns.GetHostName();
            var dataFileName = $"dfA{jobNumber}{localHost}";
            var controlFile = encoding.GetBytes($"H{localHost}\nP{userName}\nJ{jobName}\nl{dataFileName}\nN{fileName}\n");

            await SendCommand(encoding.GetBytes($"\x02{queue}\n")).ConfigureAwait(false);
            await SendCommand(encoding.GetBytes($"\x02{controlFile.Length} cfA{jobNumber}{localHost}\n")).ConfigureAwait(false);
            await stream.WriteAsync(controlFile, 0, controlFile.Length).ConfigureAwait(false);
            await SendCommand(new byte[] { 0 }).ConfigureAwait(false);
            await SendCommand(encoding.GetBytes($"\x03{jobSize} {dataFileName}\n")).ConfigureAwait(false);

            dataFileStarted = true;
            jobSizeKnown = jobSize != LprConstants.WindowsMagicJobSizeConstant;
        }

        public Task SendBuffer(byte[] buffer)
        {
            return stream.WriteAsync(buffer, 0, buffer.Length);
        }

        public async Task Finalize(bool waitForPrinterResponse)
        {
            if (finalized)
            {
                return;
            }

            finalized = true;
            try
            {
                if (!dataFileStarted)
                {
                    return;
                }

                if (jobSizeKnown)
                {
                    await stream.WriteAsync(new byte[] { 0 }, 0, 1).ConfigureAwait(false);
                    if (waitForPrinterResponse)
                    {
                        await ReadAcknowledgement().ConfigureAwait(false);
                    }
                }
                else
                {
                    client.Client.Shutdown(SocketShutdown.Send);
                    if (waitForPrinterResponse)
                    {
                        await WaitForClose().ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                client?.Close();
            }
        }

        private async Task SendCommand(byte[] command)
        {
            await stream.WriteAsync(command, 0, command.Length).ConfigureAwait(false);
            await ReadAcknowledgement().ConfigureAwait(false);
        }

        private async Task ReadAcknowledgement()
        {
            var answer = new byte[1];
            var read = stream.ReadAsync(answer, 0, 1);
            if (await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(connectionTimeout))).ConfigureAwait(false) != read)
            {
                throw new TimeoutException($"LPD [{host}:{port}] did not acknowledge in [{connectionTimeout}] s.");
            }

            if (await read.ConfigureAwait(false) == 0)
            {
                throw new IOException($"LPD [{host}:{port}] closed the connection.");
            }

            if (answer[0] != 0)
            {
                throw new IOException($"LPD [{host}:{port}] refused with code [{answer[0]}].");
            }
        }

        private async Task WaitForClose()
        {
            var buffer = new byte[bufferSize];
            var timeout = Task.Delay(TimeSpan.FromSeconds(connectionTimeout));
            while (true)
            {
                var read = stream.ReadAsync(buffer, 0, buffer.Length);
                if (await Task.WhenAny(read, timeout).ConfigureAwait(false) != read || await read.ConfigureAwait(false) == 0)
                {
                    return;
                }
            }
        }
    }
}
