// Stand-in for the maker's Ymq message-queue library (not public): RPC over TCP between named peers.
// Addresses are tcp://host:port whatever the protocol (TLS only when the settings' Encryption is not Off). Every payload
// and reply goes through the IDataSerializer given here; clients and servers dispatch incoming requests and messages to
// the one Services registry.
using System;
using System.Threading.Tasks;

namespace Ymq
{
    public class Ymq : IYmq
    {
        private readonly ConnectionSettings connectionSettings;
        private readonly IDataSerializer serializer;
        private readonly ServiceRegistry services;

        public Ymq(ConnectionSettings connectionSettings, IDataSerializer serializer)
        {
            this.connectionSettings = connectionSettings;
            this.serializer = serializer;
            services = new ServiceRegistry(serializer);
        }

        public IServices Services => services;

        public string FormatServerAddress(string host, int port, Protocol protocol = Protocol.Tcp) => $"tcp://{host}:{port}";

        public IClientCluster CreateClientCluster(string[] serverAddresses, Action<string> addressChanged, bool isClientSpooler,
            Action<Task<bool>> connectionLost, ConnectionSettings settings = null, bool reconnect = true)
        {
            return new ClientCluster(serverAddresses, addressChanged, connectionLost, settings ?? connectionSettings, reconnect, services, serializer);
        }

        public IClient CreateClient(string serverAddress, Action<Task<bool>> connectionLost, ConnectionSettings settings = null,
            Action<string> addressChanged = null, bool reconnect = true)
        {
            return new ClientCluster(new[] { serverAddress }, addressChanged, connectionLost, settings ?? connectionSettings, reconnect, services, serializer);
        }

        public IServer CreateServer(string address, Action<string> peerConnected, Action<string> peerDisconnected)
        {
            return new Server(new Uri(address), peerConnected, peerDisconnected, connectionSettings, services, serializer);
        }
    }
}
