/*
 * Asks a discovery service, reached over an SSL Ymq client cluster, for the Client and PoolServer
 * network entries. The connect and the request share one deadline, which ends after 20 seconds or
 * when stopDiscovery completes, whichever is first. A successful reply is returned as is, and an
 * exception yields an empty list. A failed or timed-out connect, a timed-out request or a
 * non-success reply yields one fallback Client entry built from the given addresses. The client is
 * disconnected on every path.
 */
using Contracts;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Ymq;

namespace RemoteProxies
{
    public class DiscoveryServiceClient : IDiscoveryServiceClient
    {
        private readonly IYmq ymq;
        private readonly ConnectionSettings connectionSettings;
        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Id of the fallback entry built at the end of FindServerAddresses; ServerLocator skips
        /// locations with this id when matching addresses.
        /// </summary>
        public const string defaultGuid = "9a305b47-4c7f-4a75-b353-6468df4ed44a";

        /// <summary>
        /// Entries we want to ask the Controller for
        /// </summary>
        private readonly List<NetworkEntryType> discoveryEntries = new List<NetworkEntryType>()
        {
            NetworkEntryType.Client,
            NetworkEntryType.PoolServer
        };


        public DiscoveryServiceClient(IYmq ymq, ConnectionSettings connectionSettings)
        {
            this.ymq = ymq;
            this.connectionSettings = connectionSettings;
        }

        public async Task<List<NetworkEntry>> FindServerAddresses(List<string> discoveryServiceAddresses, int controllerPort, Task<bool> stopDiscovery)
        {
            var addresses = discoveryServiceAddresses.Select(ip => ymq.FormatServerAddress(ip, controllerPort, Protocol.SSL)).ToArray();
            var connectionSettingsWithUniqueId = InfereConnectionSettingsWithUniqueLocalPeerName();
            var client = ymq.CreateClientCluster(addresses, null, true, (reconnecting) =>
            {
                logger.Debug($"Connection lost while using discovery service.");
            }, connectionSettingsWithUniqueId, false);
            var waitFor20Seconds = Task.Delay(TimeSpan.FromSeconds(20));
            // One shared cancelation task that is not restarted for the request, so the 20 seconds
            // bound the connect and the request together, not each step.
            var cancelation = Task.WhenAny(waitFor20Seconds, stopDiscovery);

            try
            {
                logger.Info("Connecting to SPOC to get network entries.");
                var connectionTask = client.Connect(TimeSpan.FromSeconds(10), false);
                // Result is read only after connectionTask has finished, so it does not block; a
                // connect that returns false takes the same branch as a timeout.
                if (await Task.WhenAny(connectionTask, cancelation).ConfigureAwait(false) == connectionTask && connectionTask.Result)
                {
                    var networkEntriesResponse = client.TryRequest<List<NetworkEntryType>, List<NetworkEntry>>("DiscoveryService.getDiscoveredNetworkEntries", discoveryEntries, TimeSpan.FromSeconds(2));

                    if (await Task.WhenAny(networkEntriesResponse, cancelation).ConfigureAwait(false) == networkEntriesResponse)
                    {
                        // A reply that arrives with any other result falls through to the fallback
                        // entry below.
                        if (networkEntriesResponse.Result.Result == RequestResult.Succeeded)
                        {
                            return networkEntriesResponse.Result.Reply;
                        }
                    }
                    else
                    {
                        logger.Debug("Killing YMQ TryRequest after timeout.");
                    }
                }
                else
                {
                    logger.Debug("Killing YMQ connect attempt after timeout.");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"Unable to contact discovery service.");
                return new List<NetworkEntry>();
            }
            finally
            {
                client?.Disconnect();
            }

            // default value in a case SPOC is not running in cluster mode
            var clientEntry = new NetworkEntry(defaultGuid, "Default2", discoveryServiceAddresses.ToArray(), NetworkEntryType.Client, new Dictionary<string, string>
            {
                { "current", defaultGuid }
            });
            return new List<NetworkEntry> { clientEntry };
        }

        /// <summary>
        /// Copies the settings with a new peer name built from the original name decoded as UTF-8,
        /// an underscore, the first seven characters of a new GUID and -SL, so Agent becomes
        /// something like Agent_3f2a9c1-SL.
        /// </summary>
        private ConnectionSettings InfereConnectionSettingsWithUniqueLocalPeerName()
        {
            var localPeerNameGuid = Guid.NewGuid().ToString().Take(7);
            var identifier = string.Join("", localPeerNameGuid);
            var localPeerName = Encoding.UTF8.GetString(connectionSettings.LocalPeerName) + "_" + identifier + "-SL";

            return new ConnectionSettings(localPeerName, "LocationServiceClient", connectionSettings.Security, connectionSettings.ConnectionAttemptTimeout, connectionSettings.GoodbyeTimeout);
        }
    }
}
