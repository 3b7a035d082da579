/*
 * Finds this machine's IPv4 addresses and sorts address lists so that entries pointing at this
 * machine come first. GetLocalIps is read once per sort, and IsLocal checks each address against
 * that list and against local host names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Common
{
    public static class CurrentPlatform
    {
        /// <summary>
        /// IPv4 addresses of the network interfaces that are up, loopback excluded.
        /// </summary>
        public static string[] GetLocalIps()
        {
            // Distinct drops an address listed more than once; IPv6 addresses are never returned.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up)
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Select(unicastAddress => unicastAddress.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                .Select(address => address.ToString())
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Puts the addresses of this machine first, keeping the order otherwise. Addresses are bare hosts or URIs.
        /// </summary>
        public static string[] OrderLocalHostFirst(IEnumerable<string> addresses)
        {
            // Read once for the whole list rather than once per address.
            var localIps = GetLocalIps();
            return addresses.OrderBy(address => IsLocal(address, localIps) ? 0 : 1).ToArray();
        }

        private static bool IsLocal(string address, string[] localIps)
        {
            var host = address;
            // Only strings with a scheme are parsed as URIs; a bare "host:port" is compared whole
            // and so does not match a local IP.
            if (address.Contains("://") && Uri.TryCreate(address, UriKind.Absolute, out var uri))
            {
                host = uri.Host;
            }
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                   IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip) ||
                   localIps.Contains(host);
        }
    }
}
