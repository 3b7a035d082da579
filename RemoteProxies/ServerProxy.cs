/*
 * Acts as the spooler's client to the Spooler Controller: it fetches configuration, job lists and
 * devices, sends job tickets and print notifications, and asks for IMS authorization through an
 * ICommunicationClient. Start runs a single shared Initialize task that connects, may run server
 * discovery, and decides between online and offline mode. Offline mode is kept in one field. Its
 * setter enters offline mode only when persisted configuration allows it, and raises
 * OfflineModeChanged on a thread-pool task. The ConnectionLost handler and AwaitConnection switch
 * offline mode on and off as the connection drops and returns.
 */
namespace RemoteProxies
{
    using Configuration;
    using Contracts;
    using JobStores;
    using NLog;
    using SpoolerInterface;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;

    internal class ServerProxy : UserServer, IServerProxy, IJobListProvider, IPrintNotifier, IRemoteConfigurationProvider
    {
        /// <summary>
        /// Maps the runtime type of a notification or ticket to its remote service name. Send and
        /// AcceptJob look up by GetType(), so an unmapped type, including a subclass, throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Type, string> jobsServiceMapping = new Dictionary<Type, string>
        {
            { typeof(PrintResult), "JobsService.JobWasPrinted" },
            { typeof(PrintProgress), "JobsService.JobIsPrinting" },
            { typeof(JobTicket), "JobsService.ReceiveJob" },
            { typeof(JobTicket3D), "JobsService.Receive3DJob" }
        };

        private readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly IConfiguration configuration;
        private readonly IConfigurationProvider configurationProvider;
        private readonly int millisecondsReconnectPeriod;
        private readonly IServerLocator serverLocator;
        private bool offlineMode;
        /// <summary>
        /// The Initialize task shared by all concurrent Start callers. Stop clears it so the next
        /// Start initializes again.
        /// </summary>
        private Task<bool> starting;

        public ServerProxy(IConfiguration configuration, ICommunicationClient client, IServerLocator serverLocator, IConfigurationProvider configurationProvider, int millisecondsReconnectPeriod = 20000)
        {
            Client = client;
            this.serverLocator = serverLocator;
            this.configurationProvider = configurationProvider;
            this.configuration = configuration;
            this.millisecondsReconnectPeriod = millisecondsReconnectPeriod;
        }

        public override ICommunicationClient Client { get; }

        public async Task<string> GetSpocId()
        {
            var result = await Client.TryRequest<byte, string>("ConfigurationService.getSpocGuid", 0).ConfigureAwait(false);
            return result.Data;
        }

        public async Task<List<Guid>> GetJobList(string providerId)
        {
            var spoolerId = configuration.SpoolerId.ToString();

            logger.Info($"Getting job list from Spooler Controller [{providerId}] on [{Client.Address}] with current spooler [{spoolerId}].");
            var response = await Client.TryRequest<JobListRequest, List<string>>("JobsService.GetJobList", new JobListRequest(spoolerId, providerId)).ConfigureAwait(false);
            // A null Data gives null rather than an empty list. Guid.Parse throws if the
            // controller returns a string that is not a GUID.
            return response.Data?.ConvertAll(Guid.Parse);
        }

        public async Task<bool> Send<T>(T printNotification)
        {
            logger.Info($"Sending print status [{printNotification}] to Spooler Controller [{Client.Address}].");
            var response = await Client.TrySend(jobsServiceMapping[printNotification.GetType()], printNotification).ConfigureAwait(false);
            return response.IsSuccess;
        }

        public async Task<Dictionary<string, string>> GetConfiguration()
        {
            logger.Debug("Requesting spooler configuration from Spooler Controller.");
            var response = await Client.TryRequest<object, Dictionary<string, string>>("ConfigurationService.getConfigurationAsMap", new { Type = "FLEXI_SPOOLER" }).ConfigureAwait(false);
            return response.Data;
        }

        public Action OfflineModeChanged { get; set; }

        /// <summary>
        /// Setting true succeeds only if all of these hold: not already offline, configuration
        /// persisted, not in server mode, offline printing enabled, and the last-used-printers file
        /// present. Setting false acts only when currently offline. Each real change raises
        /// OfflineModeChanged on a thread-pool task, so handlers never run inside the setter.
        /// </summary>
        public bool OfflineMode
        {
            get => offlineMode;
            private set
            {
                if (value)
                {
                    if (offlineMode)
                    {
                        logger.Info("Already in offline mode");
                        return;
                    }

                    if (!configurationProvider.IsConfigurationPersisted())
                    {
                        logger.Info("Cannot switch to offline mode because the configuration is not persisted");
                        return;
                    }

                    var persistedConfiguration = configurationProvider.LoadPersistedConfiguration();
                    // Values from the persisted configuration take precedence, and the live
                    // configuration is used only when a key is missing.
                    var isSpoolerInServerMode = GetConfigurationValue("isServer", persistedConfiguration, configuration.IsServer);
                    var isOfflinePrintEnabled = GetConfigurationValue("offlinePrintEnabled", persistedConfiguration, configuration.OfflinePrintEnabled);
                    if (isSpoolerInServerMode || !isOfflinePrintEnabled)
                    {
                        logger.Info("Cannot switch to offline mode because spooler runs in server mode or it is disabled in configuration");
                        return;
                    }

                    var lastUsedPrintersFileName = GetConfigurationValue("lastUsedPrintersFileName", persistedConfiguration, configuration.LastUsedPrintersFileName);
                    if (!File.Exists(lastUsedPrintersFileName))
                    {
                        logger.Info("Cannot switch to offline mode because the last used printer is not persisted");
                        return;
                    }

                    logger.Info("Switching to offline mode.");
                    offlineMode = true;
                    Task.Run(() => OfflineModeChanged?.Invoke());
                }
                else
                {
                    if (offlineMode)
                    {
                        logger.Info("Switching to online mode.");
                        offlineMode = false;
                        Task.Run(() => OfflineModeChanged?.Invoke());
                    }
                }
            }
        }

        public override async Task<bool> Start()
        {
            // The lock makes concurrent Start calls share one Initialize task instead of
            // connecting twice; Stop takes the same lock.
            lock (Client)
            {
                if (starting == null)
                {
                    starting = Initialize();
                }
            }

            return await starting.ConfigureAwait(false);
        }

        private async Task<bool> Initialize()
        {
            if (!configuration.IsServer && configuration.ServerDiscoveryEnabled)
            {
                await serverLocator.Start().ConfigureAwait(false);
            }

            // Removing the handler before adding it keeps it attached exactly once after a
            // Stop/Start cycle.
            Client.ConnectionLost -= ConnectionLost;
            Client.ConnectionLost += ConnectionLost;
            var connecting = Client.Connect();
            var connectionTimeout = Task.Delay(configuration.ConnectionLostTimeout);
            // Races the connection against ConnectionLostTimeout. If the timeout wins, offline
            // mode is requested but the connection attempt keeps running.
            var firstTask = await Task.WhenAny(connectionTimeout, connecting).ConfigureAwait(false);

            if (firstTask == connectionTimeout)
            {
                OfflineMode = true;
            }

            // Without persisted configuration the result depends on the connection. Normally Start
            // returns whether the first attempt succeeds. When IsLocationConfigurationNonSpooling
            // is set, it disconnects, waits millisecondsReconnectPeriod (20000 ms by default) and
            // reconnects until an attempt succeeds, so Start does not complete before then.
            if (!configurationProvider.IsConfigurationPersisted())
            {
                if (!Client.IsLocationConfigurationNonSpooling)
                {
                    return await AwaitConnection(connecting).ConfigureAwait(false);
                }

                while (true)
                {
                    Client.Disconnect();

                    await Task.Delay(millisecondsReconnectPeriod).ConfigureAwait(false);

                    logger.Info("Trying to reconnect due to missing persistent configuration");
                    connecting = Client.Connect();
                    if (await AwaitConnection(connecting).ConfigureAwait(false))
                    {
                        return true;
                    }
                }
            }

            // With persisted configuration Start returns true at once. The pending connection
            // clears offline mode later, when it succeeds.
            AwaitConnection(connecting);

            return true;
        }

        /// <summary>
        /// Stops server discovery on every call, but disconnects only if a Start has happened since
        /// the last Stop.
        /// </summary>
        public override void Stop()
        {
            serverLocator.Stop();

            lock (Client)
            {
                if (starting != null)
                {
                    logger.Debug($"Disconnecting from server [{Client.Address}].");
                    Client.Disconnect();
                    starting = null;
                }
            }
        }

        public async Task<JobTicketStatus> AcceptJob<T>(T jobTicket)
        {
            // Reads a field named "JobGuid" by reflection and casts it to Guid, so T must expose
            // such a field of type Guid.
            var jobId = (Guid)jobTicket.GetType().GetField("JobGuid").GetValue(jobTicket);
            logger.Info($"Sending job ticket [{jobTicket}] to Spooler Controller [{Client.Address}], jobId=[{jobId}], jobStatus=[metadataComplete].");
            var response = await Client.TryRequest<T, JobTicketStatus>(jobsServiceMapping[jobTicket.GetType()], jobTicket, shouldRetry: true).ConfigureAwait(false);
            // Any status other than Succeeded gives a local not-accepted status with
            // retryJobAcceptance set, so the job is kept and can be offered again.
            var status = response.Status == ResponseStatus.Succeeded ? response.Data : new JobTicketStatus(false, "Could not obtain job ticket status from Controller, keeping job.", retryJobAcceptance: true);

            logger.Info($"Job ticket for job [{jobId}] {(status.JobAccepted ? "has been" : "could not be")} accepted by Spooler Controller [{Client.Address}] {(status.JobAccepted ? "" : $" reason: [{status.MessageToDisplay}]")}.");
            return status;
        }

        public async Task<List<Device>> LoadDevices()
        {
            // Returns null while offline without contacting the controller.
            if (OfflineMode)
            {
                return null;
            }

            logger.Info($"Loading devices from Spooler Controller [{Client.Address}].");
            var response = await Client.TryRequest<bool, List<Device>>("DeviceService.loadAllDevicesWithDirectQueues", true).ConfigureAwait(false);

            return response.Data;
        }

        public async Task<bool> AuthorizeInIms()
        {
            logger.Info($"Requesting authorization on IMS of current spooler [{configuration.SpoolerId}] from [{Client.Address}].");
            var response = await Client.TryRequest<string, bool>("IMSService.authorizeFsp", configuration.SpoolerId.ToString(), shouldRetry: true).ConfigureAwait(false);
            // True only when the request succeeded and the controller replied true.
            return response.Status == ResponseStatus.Succeeded && response.Data;
        }

        /// <summary>
        /// Returns the default when the map is null or lacks the key. Otherwise it converts the
        /// string with Convert.ChangeType, for example "true" becomes true for a bool, and a value
        /// that cannot be converted throws.
        /// </summary>
        private T GetConfigurationValue<T>(string key, IDictionary<string, string> persistedConfiguration, T @default)
        {
            if (persistedConfiguration == null)
            {
                return @default;
            }

            if (!persistedConfiguration.TryGetValue(key, out var value))
            {
                return @default;
            }

            return (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Handler for the client's ConnectionLost event. It requests offline mode first, then
        /// waits for the reconnect task and switches back online only if that task returns true.
        /// </summary>
        private async void ConnectionLost(Task<bool> reconnecting)
        {
            OfflineMode = true;

            if (reconnecting == null)
            {
                logger.Warn("Reconnecting task is null");
                return;
            }

            if (await reconnecting.ConfigureAwait(false))
            {
                OfflineMode = false;
            }
        }

        /// <summary>
        /// A failed connection returns false and leaves offline mode as it is. Only success clears
        /// it.
        /// </summary>
        private async Task<bool> AwaitConnection(Task<bool> connect)
        {
            if (!await connect.ConfigureAwait(false))
            {
                return false;
            }

            OfflineMode = false;
            return true;
        }
    }
}
