// Stand-in for the maker's Ymq message-queue library (not public): entry point.
using System;
using System.Threading.Tasks;

namespace Ymq
{
    public interface IYmq
    {
        IServices Services { get; }
        string FormatServerAddress(string host, int port, Protocol protocol = Protocol.Tcp);
        IClientCluster CreateClientCluster(string[] serverAddresses, Action<string> addressChanged, bool isClientSpooler,
            Action<Task<bool>> connectionLost, ConnectionSettings settings = null, bool reconnect = true);
        IClient CreateClient(string serverAddress, Action<Task<bool>> connectionLost, ConnectionSettings settings = null,
            Action<string> addressChanged = null, bool reconnect = true);
        IServer CreateServer(string address, Action<string> peerConnected, Action<string> peerDisconnected);
    }
}
