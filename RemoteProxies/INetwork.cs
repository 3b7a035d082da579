/*
 * Declares a network address change event and a lookup of active adapter ids.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace RemoteProxies
{
    public interface INetwork
    {
        event NetworkAddressChangedEventHandler NetworkAddressChanged;

        List<string> GetActiveAdapterIds();
    }
}
