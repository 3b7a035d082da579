/*
 * Lists the ids of network adapters that are up, support IPv4 and hold at least one IPv4 unicast
 * address, and exposes the system address-change notification as an instance event.
 */
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RemoteProxies
{
    public class Network : INetwork
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Forwards straight to the static NetworkChange event, so handlers attach process-wide and
        /// keep firing until removed through this event.
        /// </summary>
        public event NetworkAddressChangedEventHandler NetworkAddressChanged
        {
            add { NetworkChange.NetworkAddressChanged += value; }
            remove { NetworkChange.NetworkAddressChanged -= value; }
        }

        public List<string> GetActiveAdapterIds()
        {
            var activeAdapters = GetActiveIPv4NetworkAdapters();
            var activeAdapterIds = new List<string>();
            foreach (var adapter in activeAdapters)
            {
                var addresses = adapter.GetIPProperties().UnicastAddresses.Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork).ToArray();
                var ipAddresses = addresses.Select(address => address.Address.ToString()).ToArray();
                // An adapter that supports IPv4 but has no IPv4 unicast address is skipped; only
                // its first address is logged.
                if (ipAddresses.Length > 0)
                {
                    activeAdapterIds.Add(adapter.Id);
                    logger.Debug($"Found active adapter [{ipAddresses[0]}] with id [{adapter.Id}].");
                }
            }
            return activeAdapterIds;
        }

        private List<NetworkInterface> GetActiveIPv4NetworkAdapters()
        {
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            return networkInterfaces
                .Where(a => a.Supports(NetworkInterfaceComponent.IPv4) && a.OperationalStatus == OperationalStatus.Up)
                .ToList();
        }
    }
}
