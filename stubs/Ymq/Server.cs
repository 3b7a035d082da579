// Stand-in for the maker's Ymq message-queue library (not public): server that peers connect to; each peer is known
// by the name of its hello. With TLS the certificate is looked up by thumbprint in the configured store; Start
// fails when it is not there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Ymq
{
    internal class Server : IServer
    {
        private readonly Uri address;
        private readonly Action<string> peerConnected;
        private readonly Action<string> peerDisconnected;
        private readonly ConnectionSettings settings;
        private readonly ServiceRegistry services;
        private readonly IDataSerializer serializer;
        private readonly Dictionary<string, Connection> peers = new Dictionary<string, Connection>();
        private TcpListener listener;
        private X509Certificate2 certificate;

        public Server(Uri address, Action<string> peerConnected, Action<string> peerDisconnected, ConnectionSettings settings,
            ServiceRegistry services, IDataSerializer serializer)
        {
            this.address = address;
            this.peerConnected = peerConnected;
            this.peerDisconnected = peerDisconnected;
            this.settings = settings;
            this.services = services;
            this.serializer = serializer;
        }

        public bool Start()
        {
            if (listener != null)
            {
                return true;
            }

            TcpListener listening;
            try
            {
                certificate = settings.UsesTls ? FindCertificate(settings.Security) : null;
                listening = new TcpListener(IPAddress.Parse(address.Host), address.Port);
                listening.Start();
            }
            catch (Exception)
            {
                return false;
            }

            listener = listening;
            Task.Run(() => Accept(listening));
            return true;
        }

        public void Stop()
        {
            listener?.Stop();
            listener = null;

            List<Connection> connections;
            lock (peers)
            {
                connections = peers.Values.ToList();
            }

            foreach (var connection in connections)
            {
                connection.Close();
            }
        }

        public Task<bool> TrySend<TMessage>(string peer, string service, TMessage data)
        {
            return Find(peer)?.Send(service, data) ?? Task.FromResult(false);
        }

        public Task<Request<TReply>> TryRequest<TRequest, TReply>(string peer, string service, TRequest data, TimeSpan timeout)
        {
            return Find(peer)?.Request<TRequest, TReply>(service, data, timeout) ?? Task.FromResult(new Request<TReply>(RequestResult.CouldNotSend));
        }

        private Connection Find(string peer)
        {
            lock (peers)
            {
                return peer != null && peers.TryGetValue(peer, out var connection) ? connection : null;
            }
        }

        private async Task Accept(TcpListener listening)
        {
            while (true)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = await listening.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Welcome(tcpClient));
            }
        }

        private async Task Welcome(TcpClient tcpClient)
        {
            Connection connection;
            try
            {
                Stream stream = tcpClient.GetStream();
                if (certificate != null)
                {
                    var sslStream = new SslStream(stream);
                    await sslStream.AuthenticateAsServerAsync(certificate).ConfigureAwait(false);
                    stream = sslStream;
                }

                connection = new Connection(tcpClient, stream, services, serializer);
                if (!await connection.ReceiveHello().ConfigureAwait(false))
                {
                    tcpClient.Close();
                    return;
                }

                await connection.SendHello(settings.LocalPeerName).ConfigureAwait(false);
            }
            catch (Exception)
            {
                tcpClient.Close();
                return;
            }

            lock (peers)
            {
                peers[connection.PeerName] = connection;
            }

            connection.Start(PeerClosed);
            peerConnected?.Invoke(connection.PeerName);
        }

        private void PeerClosed(Connection connection)
        {
            lock (peers)
            {
                if (!peers.TryGetValue(connection.PeerName, out var current) || current != connection)
                {
                    return;
                }

                peers.Remove(connection.PeerName);
            }

            peerDisconnected?.Invoke(connection.PeerName);
        }

        private static X509Certificate2 FindCertificate(SecuritySettings security)
        {
            foreach (var location in new[] { StoreLocation.LocalMachine, StoreLocation.CurrentUser })
            {
                using (var store = new X509Store(security.CertificateStore, location))
                {
                    store.Open(OpenFlags.ReadOnly);
                    var found = store.Certificates.Find(X509FindType.FindByThumbprint, security.CertificateThumbprint, false);
                    if (found.Count > 0)
                    {
                        return found[0];
                    }
                }
            }

            throw new InvalidOperationException($"Certificate [{security.CertificateThumbprint}] not found in store [{security.CertificateStore}].");
        }
    }
}
