/*
 * Declares per-interface listening for DHCP changes, signalled by the DhcpChanged event, and a
 * lookup of print server addresses from DHCP.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace RemoteProxies
{
    public interface IDhcp
    {
        event Action DhcpChanged;

        bool ListenForDhcpChanges(string interfaceId);

        bool StopListeningForDhcpChanges(string interfaceId);

        List<string> GetDhcpPrintServerAddresses(string interfaceId);
    }
}
