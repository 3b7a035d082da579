// Stand-in for the maker's Ymq message-queue library (not public): client link to the first reachable server of a
// list (a single client is a list of one). When the link drops and reconnect is on, it reconnects in the background
// until it succeeds or Disconnect is called, and reports that task through connectionLost (null when not reconnecting).
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Ymq
{
    internal class ClientCluster : IClient, IClientCluster
    {
        private static readonly TimeSpan pauseBetweenRounds = TimeSpan.FromSeconds(1);

        private readonly Action<string> addressChanged;
        private readonly Action<Task<bool>> connectionLost;
        private readonly ConnectionSettings settings;
        private readonly ServiceRegistry services;
        private readonly IDataSerializer serializer;
        private readonly object sync = new object();
        private volatile string[] serverAddresses;
        private volatile bool disconnected;
        private bool reconnect;
        private Connection connection;
        private Task<bool> connecting;

        public ClientCluster(string[] serverAddresses, Action<string> addressChanged, Action<Task<bool>> connectionLost,
            ConnectionSettings settings, bool reconnect, ServiceRegistry services, IDataSerializer serializer)
        {
            this.serverAddresses = serverAddresses;
            this.addressChanged = addressChanged;
            this.connectionLost = connectionLost;
            this.settings = settings;
            this.reconnect = reconnect;
            this.services = services;
            this.serializer = serializer;
            ServerAddress = serverAddresses[0];
        }

        public string ServerAddress { get; private set; }

        public Task<bool> Connecting
        {
            get
            {
                var task = connecting;
                return task != null && !task.IsCompleted ? task : null;
            }
        }

        public Task<bool> Connect()
        {
            return Connect(settings.ConnectionAttemptTimeout, reconnect);
        }

        public Task<bool> Connect(TimeSpan timeout, bool reconnect)
        {
            lock (sync)
            {
                this.reconnect = reconnect;
                disconnected = false;
                if (connection != null)
                {
                    return Task.FromResult(true);
                }

                return Connecting ?? (connecting = Task.Run(() => ConnectToFirstReachable(timeout)));
            }
        }

        public void UpdateServerAddresses(string[] serverAddresses)
        {
            this.serverAddresses = serverAddresses;
        }

        public void Disconnect()
        {
            Connection closing;
            lock (sync)
            {
                disconnected = true;
                closing = connection;
                connection = null;
            }

            closing?.Close();
        }

        public Task<bool> TrySend<TMessage>(string service, TMessage data)
        {
            return connection?.Send(service, data) ?? Task.FromResult(false);
        }

        public Task<Request<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data, TimeSpan timeout)
        {
            return connection?.Request<TRequest, TReply>(service, data, timeout) ?? Task.FromResult(new Request<TReply>(RequestResult.CouldNotSend));
        }

        private async Task<bool> ConnectToFirstReachable(TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!disconnected)
            {
                foreach (var address in serverAddresses)
                {
                    var remaining = timeout == Timeout.InfiniteTimeSpan ? settings.ConnectionAttemptTimeout : timeout - stopwatch.Elapsed;
                    if (disconnected || remaining <= TimeSpan.Zero)
                    {
                        return false;
                    }

                    var opened = await Open(address, remaining < settings.ConnectionAttemptTimeout ? remaining : settings.ConnectionAttemptTimeout).ConfigureAwait(false);
                    if (opened == null)
                    {
                        continue;
                    }

                    lock (sync)
                    {
                        if (disconnected)
                        {
                            opened.Close();
                            return false;
                        }

                        connection = opened;
                        ServerAddress = address;
                    }

                    opened.Start(ConnectionClosed);
                    addressChanged?.Invoke(address);
                    return true;
                }

                if (timeout != Timeout.InfiniteTimeSpan && stopwatch.Elapsed + pauseBetweenRounds >= timeout)
                {
                    return false;
                }

                await Task.Delay(pauseBetweenRounds).ConfigureAwait(false);
            }

            return false;
        }

        private async Task<Connection> Open(string address, TimeSpan timeout)
        {
            var tcpClient = new TcpClient();
            var opening = Handshake(tcpClient, new Uri(address));
            if (await Connection.CompletesWithin(opening, timeout).ConfigureAwait(false)
                && opening.Status == TaskStatus.RanToCompletion && opening.Result != null)
            {
                return opening.Result;
            }

            tcpClient.Close();
            return null;
        }

        private async Task<Connection> Handshake(TcpClient tcpClient, Uri address)
        {
            await tcpClient.ConnectAsync(address.Host, address.Port).ConfigureAwait(false);
            Stream stream = tcpClient.GetStream();
            if (settings.UsesTls)
            {
                var sslStream = new SslStream(stream, false, ValidateServerCertificate);
                await sslStream.AuthenticateAsClientAsync(address.Host).ConfigureAwait(false);
                stream = sslStream;
            }

            var opened = new Connection(tcpClient, stream, services, serializer);
            await opened.SendHello(settings.LocalPeerName).ConfigureAwait(false);
            return await opened.ReceiveHello().ConfigureAwait(false) ? opened : null;
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return errors == SslPolicyErrors.None
                || !settings.Security.ValidateServerCertificateHost && errors == SslPolicyErrors.RemoteCertificateNameMismatch;
        }

        private void ConnectionClosed(Connection closed)
        {
            Task<bool> reconnecting = null;
            lock (sync)
            {
                if (connection != closed)
                {
                    return;
                }

                connection = null;
                if (reconnect)
                {
                    reconnecting = connecting = Task.Run(() => ConnectToFirstReachable(Timeout.InfiniteTimeSpan));
                }
            }

            connectionLost?.Invoke(reconnecting);
        }
    }
}
