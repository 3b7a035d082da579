/*
 * Picks the current server location from the LPR server addresses (DHCP option 9) of the active
 * adapters. Start subscribes to network and DHCP events, does a first lookup and registers DHCP
 * watches. Later events queue UpdateServerAddresses on the thread pool, where a static semaphore
 * lets one update run at a time. An update looks for a saved location sharing an address, then
 * asks the discovery service, and falls back to the default location when nothing is found. The
 * stopDiscovery source lets a location change or a newer update end a pending discovery wait
 * early.
 */
using Configuration;
using Contracts;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace RemoteProxies
{
    public class ServerLocator : IServerLocator
    {
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IConfiguration configuration;
        private readonly ILocationConfiguration locationConfiguration;
        private readonly IDhcp dhcp;
        private readonly IDiscoveryServiceClient discoveryServiceClient;
        private readonly INetwork network;
        private TaskCompletionSource<bool> stopDiscovery;
        /// <summary>
        /// Static, so updates are serialised across every ServerLocator instance, not just this
        /// one.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Addresses from the last lookup; a new lookup with the same set, in any order, counts as
        /// unchanged.
        /// </summary>
        private List<string> addressesFromDhcpOpt9 = new List<string>();
        private List<string> activeAdapters = new List<string>();

        public ServerLocator(IConfiguration configuration, ILocationConfiguration locationConfiguration, IDhcp dhcp, IDiscoveryServiceClient discoveryServiceClient, INetwork network)
        {
            this.configuration = configuration;
            this.locationConfiguration = locationConfiguration;
            this.dhcp = dhcp;
            // Subscribed in the constructor, not in Start, so location changes end a pending
            // discovery regardless of Start and Stop.
            locationConfiguration.LocationChanged += LocationChanged;
            this.discoveryServiceClient = discoveryServiceClient;
            this.network = network;
        }

        private void LocationChanged()
        {
            TryStopDiscovery();
        }

        private void NetworkAddressChanged(object sender, EventArgs eventArgs)
        {
            logger.Debug("Network address changed. Discovering changes.");
            var actualActiveAdapters = network.GetActiveAdapterIds();
            // Reacts only when some adapter is active and the set differs. For example, going from
            // [A,B] to [B,C] keeps the count but adds C, so A is released and C is watched. An
            // empty list is ignored, and the previous adapters are kept.
            if (actualActiveAdapters.Any()
                && (actualActiveAdapters.Count != activeAdapters.Count || actualActiveAdapters.Except(activeAdapters).Any()))
            {
                var inactiveAdapters = activeAdapters.Except(actualActiveAdapters).ToList();
                activeAdapters = actualActiveAdapters;
                // Not awaited: the update is queued behind the semaphore while the DHCP watches
                // are adjusted here at once.
                RunUpdateServerAddresses();
                inactiveAdapters.ForEach(inactive =>
                {
                    dhcp.StopListeningForDhcpChanges(inactive);
                });
                activeAdapters.ForEach(a => dhcp.ListenForDhcpChanges(a));
            }
            else
            {
                logger.Debug("Active network adapters didn't change, no need to discover locations again.");
            }
        }

        /// <summary>
        /// Runs only under the semaphore. An empty lookup is stored, so the next non-empty one
        /// counts as a change. A changed set first ends any pending discovery, then tries a saved
        /// location before asking the discovery service.
        /// </summary>
        private void UpdateServerAddresses()
        {
            var adresses = GetAddressesFromDhcpOpt9(activeAdapters);
            if (!adresses.Any())
            {
                addressesFromDhcpOpt9 = adresses;
                UseDefaultLocationIfExists();
                return;
            }
            if (adresses.Count == addressesFromDhcpOpt9.Count && !adresses.Except(addressesFromDhcpOpt9).Any())
            {
                logger.Debug("Discovered endpoints haven't changed.");
                return;
            }

            addressesFromDhcpOpt9 = adresses;
            TryStopDiscovery();
            var location = FindLocationByIpAddresses(adresses);
            if (location != null)
            {
                locationConfiguration.SetAsCurrentLocation(location);
                locationConfiguration.Save();
                logger.Debug($"Current location has been set to: [{locationConfiguration.Current.Name}].");
                return;
            }

            // Blocks this pool thread, while holding the semaphore, until discovery ends; the
            // discovery client bounds that wait at 20 seconds or an earlier TryStopDiscovery.
            var servers = FindServerAddresses(addressesFromDhcpOpt9).Result;
            if (!servers.Any())
            {
                UseDefaultLocationIfExists();
            }
            locationConfiguration.Update(servers);
        }

        private Location FindLocationByIpAddresses(IEnumerable<string> addressesToCheck)
        {
            try
            {
                // Entries with the discovery client's fallback id are skipped; that entry lists
                // the discovery addresses themselves.
                return locationConfiguration.Locations.Values.FirstOrDefault(l => l.Addresses.Any(a => addressesToCheck.Any(a.Equals)) && l.Id != DiscoveryServiceClient.defaultGuid);
            }
            catch
            {
                // needed if multi thread collection modification occurs, but we don't care about it
            }
            return null;
        }

        private List<string> GetAddressesFromDhcpOpt9(List<string> adapterIds)
        {
            logger.Debug("Trying to find Discovery server addresses via DHCP Option 9.");
            var addresses = adapterIds
                .SelectMany(dhcp.GetDhcpPrintServerAddresses)
                .Distinct();
            // The query is deferred, so Count, Join and ToList each run it again, calling
            // GetDhcpPrintServerAddresses for every adapter each time.
            logger.Debug($"Found [{addresses.Count()}] Discovery server addresses via DHCP Option 9 [{string.Join(",", addresses)}].");
            return addresses.ToList();
        }

        private void UseDefaultLocationIfExists()
        {
            if (locationConfiguration.Locations.ContainsKey(Guid.Empty.ToString()))
            {
                var addresses = locationConfiguration.Locations[Guid.Empty.ToString()].Addresses;
                logger.Debug($"Using default location [{string.Join(",", addresses)}].");
                locationConfiguration.CurrentLocationId = Guid.Empty.ToString();
                locationConfiguration.Save();
            }
            else
            {
                logger.Debug($"Default location does not exist. Location won't be changed.");
            }
            TryStopDiscovery();
        }

        private async Task<List<NetworkEntry>> FindServerAddresses(List<string> discoveryServiceAddresses)
        {
            List<NetworkEntry> servers;
            try
            {
                // A new source per discovery, kept in the field so TryStopDiscovery can end this
                // wait; a client exception yields an empty list.
                stopDiscovery = new TaskCompletionSource<bool>();
                servers = await discoveryServiceClient.FindServerAddresses(discoveryServiceAddresses, configuration.ControllerPort, stopDiscovery.Task).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Error(e, $"Unable to contact discovery service.");
                return new List<NetworkEntry>();
            }
            logger.Debug("Discovered locations: " + string.Join(", ", servers.Select(x => x.Name)) + " ");
            return servers;
        }

        /// <summary>
        /// Raised on a Dhcp watcher thread; the work is handed to RunUpdateServerAddresses so the
        /// watch loop can return to waiting.
        /// </summary>
        private void DhcpChanged()
        {
            logger.Debug("DHCP event raised. Discovering changes");
            RunUpdateServerAddresses();
        }

        private void RunUpdateServerAddresses()
        {
            // Fire and forget: callers return at once, and queued runs proceed one at a time.
            Task.Run(async () =>
            {
                await semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    UpdateServerAddresses();
                }
                finally
                {
                    semaphore.Release();
                }
            });
        }


        public async Task<bool> Start()
        {
            network.NetworkAddressChanged += NetworkAddressChanged;
            dhcp.DhcpChanged += DhcpChanged;
            activeAdapters = network.GetActiveAdapterIds();
            // False when no option 9 address is found or discovery returns no entries; either case
            // falls back to the default location.
            if (!await TryUpdateServerAddresses().ConfigureAwait(false))
            {
                UseDefaultLocationIfExists();
            }
            activeAdapters.ForEach(a => dhcp.ListenForDhcpChanges(a));

            // Reports whether any location is configured at all, not whether this lookup
            // succeeded.
            return locationConfiguration.Locations.Any();
        }

        private async Task<bool> TryUpdateServerAddresses()
        {
            // Holds the semaphore across the awaited discovery, so event-driven updates wait for
            // the first lookup. Unlike UpdateServerAddresses, it does not check saved locations
            // first.
            await semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                addressesFromDhcpOpt9 = GetAddressesFromDhcpOpt9(activeAdapters);
                if (addressesFromDhcpOpt9.Any())
                {
                    var servers = await FindServerAddresses(addressesFromDhcpOpt9).ConfigureAwait(false);
                    if (servers.Any())
                    {
                        locationConfiguration.Update(servers);
                        return true;
                    }
                }
            }
            finally
            {
                semaphore.Release();
            }
            return false;
        }

        public void Stop()
        {
            network.NetworkAddressChanged -= NetworkAddressChanged;
            dhcp.DhcpChanged -= DhcpChanged;
            TryStopDiscovery();
            activeAdapters.ForEach(a => dhcp.StopListeningForDhcpChanges(a));
        }

        private void TryStopDiscovery()
        {
            try
            {
                // TrySetResult does nothing on an already completed source, so repeated calls are
                // harmless; the field is null until the first discovery.
                stopDiscovery?.TrySetResult(true);
            }
            catch (ObjectDisposedException)
            {
                logger.Warn("Task was already disposed, ignoring.");
                // Task (and therefore TaskCompletionSource) was already disposed, nothing needs to be done about it and this situation is not dangerous in any way.
                // It just means that the Task has already ended without waiting for the 20 seconds.
                // But we use the 20 seconds values to make sure that abandonned Tasks will eventually end without blocking anything ever.
                // Configuration change already changes current location and the new location will be used for further discovery
            }
        }
    }
}
