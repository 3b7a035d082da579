/*
 * Connects to the controller of the current location and routes traffic over one of two
 * transports: a YMQ client cluster when the location is spooling, and an HTTP cluster when it is
 * not. Connect runs under a static semaphore, tears down any previous connection and rebuilds the
 * transport the location calls for. Location changes and address-change callbacks from either
 * cluster feed back into it: they refresh controller IPs and, on a server, reconnect once the
 * local controller answers over HTTP. TrySend and TryRequest read the spooling flag on every call.
 * TryRequest can wait on PendingConnection, which first waits for any location switch and then for
 * the transport's connecting task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Configuration;
using NLog;
using Polly;
using SafeQ.Api.SpoolerController;
using Ymq;

namespace RemoteProxies
{
	internal class CommunicationClient : ICommunicationClient
	{
		private readonly Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// The non-spooling Connect waits at most this long for the HTTP cluster before returning
		/// false.
		/// </summary>
		private readonly TimeSpan nonSpoolingConnectionTimeOut = TimeSpan.FromSeconds(30);
		private readonly IConfiguration configuration;
		private readonly ILocationConfiguration locationConfiguration;
		private readonly IServerCache cache;
		private readonly ISpoolerController spoolerController;
		private readonly IYmq ymq;
		/// <summary>
		/// Replaced on every spooling Connect and set to null by Disconnect, so TryRequest copies
		/// it to a local before using it.
		/// </summary>
		private IClientCluster ymqCluster;
		private readonly IHttpCluster httpCluster;
		/// <summary>
		/// Created by LocationChanged and completed when its reconnect ends, so PendingConnection
		/// can wait for the switch; it stays null until the first location change.
		/// </summary>
		private TaskCompletionSource<Boolean> switchingLocation;
		/// <summary>
		/// Static, so it is shared by all instances; it lets at most one reconnect-to-primary task
		/// run at a time.
		/// </summary>
		private readonly static SemaphoreSlim reconnectionTaskLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Static and shared by all instances, so a disconnect and rebuild in Connect never
		/// overlaps another one.
		/// </summary>
		private readonly static SemaphoreSlim connectionSemaphore = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Fixed pause between HTTP hello attempts in CheckLocalSpocUntilIsReady.
		/// </summary>
		internal TimeSpan pauseBetweenAttemptsToCheckPrimarySpoc = TimeSpan.FromSeconds(60);

		/// <summary>
		/// True only when a current location exists and has Spooling false; a null configuration or
		/// location gives false.
		/// </summary>
		public bool IsLocationConfigurationNonSpooling => locationConfiguration?.Current?.Spooling == false;

		public Uri Address { get; private set; }

		public String Id { get; private set; }

		/// <summary>
		/// Receives the YMQ reconnect task each time YMQ reports that the connection was lost.
		/// </summary>
		public Action<Task<Boolean>> ConnectionLost { get; set; }

		public CommunicationClient(IConfiguration configuration, IYmq ymq, IHttpCluster httpCluster, ILocationConfiguration locationConfiguration, IServerCache cache, ISpoolerController spoolerController)
		{
			this.configuration = configuration;
			this.ymq = ymq;
			this.httpCluster = httpCluster;
			this.locationConfiguration = locationConfiguration;
			this.cache = cache;
			this.spoolerController = spoolerController;

			// Handlers are attached before Load, so any LocationChanged raised while loading
			// already reaches this instance.
			httpCluster.AddressChanged += ServerAddressChanged;
			locationConfiguration.LocationChanged += LocationChanged;

			locationConfiguration.Load();
		}

		/// <summary>
		/// Runs synchronously and blocks on Connect. The completion source is set in finally, so
		/// PendingConnection waiters are released even if Connect throws.
		/// </summary>
		private void LocationChanged()
		{
			switchingLocation = new TaskCompletionSource<Boolean>();

			logger.Debug("Location has changed, disconnecting from old Spooler Controller and connecting to new location.");
			try
			{
				Connect().Wait();
			}
			finally
			{
				switchingLocation.SetResult(true);
			}
		}

		public async Task<Boolean> Connect()
		{
			try
			{
				logger.Trace($"Waiting for connection semaphore. LocationId: [{locationConfiguration?.CurrentLocationId}].");
				await connectionSemaphore.WaitAsync().ConfigureAwait(false);
				logger.Trace($"Connection semaphore acquired. LocationId: [{locationConfiguration?.CurrentLocationId}].");

				// The old clusters are stopped first, and the cache is seeded with the configured
				// addresses, before either transport is built.
				Disconnect();
				cache.ControllerIps = locationConfiguration.Current.Addresses;

				logger.Debug($"Connection initialization to location [{locationConfiguration.CurrentLocationId}].");

				if (!locationConfiguration.Current.Spooling)
				{
					logger.Debug($"Connecting to location Id: [{locationConfiguration.CurrentLocationId}] in non-spooling mode.");
					var connectTask = httpCluster.Connect(locationConfiguration.Current.Addresses);

					// Blocks the thread for up to the timeout even though the method is async; on
					// a timeout the HTTP connect task is not cancelled, only its result is
					// ignored.
					if (connectTask.Wait(nonSpoolingConnectionTimeOut))
					{
						return connectTask.Result;
					}
					else
					{
						logger.Error($"Failed to connect to location Id: [{locationConfiguration.CurrentLocationId}]. This connection attempt will be triggering until the FSP is restarted.");
						return false;
					}
				}

				var addresses = GetFormattedAddressesFromConfiguration();

				// Addresses are ordered with the local host first, and the client spooler flag is
				// true unless this is a server. The cluster calls back into
				// ControllerAddressChanged and YmqConnectionLost.
				ymqCluster = ymq.CreateClientCluster(CurrentPlatform.OrderLocalHostFirst(addresses), ControllerAddressChanged, isClientSpooler: !configuration.IsServer, connectionLost: YmqConnectionLost);

				logger.Debug("Connecting to Controller on addresses [" + String.Join(",", addresses) + "].");

				// On YMQ, a failed connect throws rather than returning false as the HTTP path
				// does.
				if (!await ymqCluster.Connect().ConfigureAwait(false))
				{
					throw new ApplicationException("Fatal error during communication via YMQ protocol. Cannot initialize connection.");
				}

				return true;
			}
			finally
			{
				// Released in finally, so early returns and exceptions after acquiring both free
				// the semaphore.
				connectionSemaphore.Release();
				logger.Trace($"Connection semaphore released. LocationId: [{locationConfiguration?.CurrentLocationId}].");
			}
		}

		/// <summary>
		/// Formats each configured address of the current location as a YMQ server address.
		/// </summary>
		private string[] GetFormattedAddressesFromConfiguration()
		{
			return locationConfiguration.Current.Addresses
					.Select(ip => ymq.FormatServerAddress(ip, configuration.ControllerPort))
					.ToArray();
		}

		/// <summary>
		/// The reconnect task may be null; when present, a continuation logs whether the connection
		/// was restored.
		/// </summary>
		private void YmqConnectionLost(Task<Boolean> reconnecting)
		{
			logger.Info(String.Format("Connection to server at [{0}] lost.", Address));

			ConnectionLost?.Invoke(reconnecting);

			reconnecting?.ContinueWith((restored) =>
			{
				logger.Info($"Connection to server {(restored.Result ? String.Format("restored at [{0}].", Address) : "not restored.")}");
				return;
			});
		}

		private async void ControllerAddressChanged(String address)
		{
			Address = new Uri(address);

			var primaryAddress = CurrentPlatform.OrderLocalHostFirst(GetFormattedAddressesFromConfiguration()).First();

			if (ShouldTryToReconnectToPrimarySpoolerController(Address, primaryAddress))
			{
				// Fire-and-forget; reconnectionTaskLock makes any overlapping start return at
				// once.
				Task.Run(ReconnectFspWhenPrimaryAddressAvailable);
			}

			UpdateControllerId();

			// IPs are refreshed only in automatic discovery mode with UpdateLocations enabled.
			if (locationConfiguration.DiscoveryMode != DiscoveryMode.Automatic || !configuration.UpdateLocations)
				return;

			logger.Debug("Getting newest Server IPs.");
			var serverAddresses = await this.TryRequest<Boolean, String[]>("ConfigurationService.getNearRoamingControllerIPs", true).ConfigureAwait(false);

			// Addresses are also applied only if the location is still spooling when the reply
			// arrives.
			if (serverAddresses.Status == ResponseStatus.Succeeded && locationConfiguration.Current.Spooling)
			{
				UpdateAddresses(serverAddresses.Data);
			}
		}

		/// <summary>
		/// A plain substring test of the connected host against the primary address string, and
		/// only on servers.
		/// </summary>
		private Boolean ShouldTryToReconnectToPrimarySpoolerController(Uri address, String primaryAddress)
		{
			return configuration.IsServer
				&& !primaryAddress.Contains(address.Host);
		}

		private async Task ReconnectFspWhenPrimaryAddressAvailable()
		{
			// Wait(0) does not block; a second caller returns while a reconnect is already
			// running.
			if (!reconnectionTaskLock.Wait(0))
			{
				return;
			}

			try
			{
				await CheckLocalSpocUntilIsReady().ConfigureAwait(false);
				await Connect().ConfigureAwait(false);
			}
			finally
			{
				reconnectionTaskLock.Release();
			}
		}

		/// <summary>
		/// Polly retries forever on HttpRequestException. EnsureSuccessStatusCode throws that
		/// exception for non-success codes, so both an unreachable controller and error responses
		/// are retried; any other exception ends the wait.
		/// </summary>
		private async Task CheckLocalSpocUntilIsReady()
		{
			var pingSpocPolicy = Policy
				.Handle<HttpRequestException>()
				.WaitAndRetryForeverAsync(
					(retryAttempt) => pauseBetweenAttemptsToCheckPrimarySpoc);

			await pingSpocPolicy.ExecuteAsync(async () =>
			{
				var response = await spoolerController.GetHelloWithHttpMessagesAsync().ConfigureAwait(false);

				response.Response.EnsureSuccessStatusCode();
			}).ConfigureAwait(false);
		}

		/// <summary>
		/// Id keeps its previous value when the request does not succeed.
		/// </summary>
		private async Task UpdateControllerId()
		{
			var response = await this.TryRequest<Byte, String>("ConfigurationService.getSpocGuid", 0).ConfigureAwait(false);
			if (response.Status == ResponseStatus.Succeeded)
			{
				logger.Info($"Current Controller Guid is [{response.Data}].");
				Id = response.Data;
			}
			else
			{
				logger.Error($"Controller Guid cannot be retreived, [{response.Status}]");
			}
		}

		/// <summary>
		/// Raised by the HTTP cluster; unlike ControllerAddressChanged it asks for server spooler
		/// IPs and applies them without a spooling check.
		/// </summary>
		private async void ServerAddressChanged(Uri address)
		{
			Address = address;

			if (locationConfiguration.DiscoveryMode != DiscoveryMode.Automatic || !configuration.UpdateLocations)
				return;

			logger.Debug("Getting newest Controller IPs.");
			var serverAddresses = await this.TryRequest<Boolean, String[]>("ConfigurationService.GetServerSpoolerIPs", true).ConfigureAwait(false);

			if (serverAddresses.Status == ResponseStatus.Succeeded)
				UpdateAddresses(serverAddresses.Data);
		}

		/// <summary>
		/// An empty list is ignored, so an empty reply never clears the known addresses. Otherwise
		/// the cache, the YMQ cluster (port-formatted), the HTTP cluster (raw IPs) and the saved
		/// location all get the same local-first order.
		/// </summary>
		private void UpdateAddresses(String[] addresses)
		{
			if (addresses.Length == 0)
			{
				return;
			}

			cache.ControllerIps = addresses;

			logger.Debug("Obtained IPs: [" + String.Join(", ", addresses) + "], updating location [" + locationConfiguration.Current.Name + "], with id [" + locationConfiguration.CurrentLocationId + "]");

			var currentPlatformAddresses = CurrentPlatform.OrderLocalHostFirst(addresses);
			ymqCluster?.UpdateServerAddresses(currentPlatformAddresses
				.Select(ip => ymq.FormatServerAddress(ip, configuration.ControllerPort))
				.ToArray());
			httpCluster?.UpdateAddresses(currentPlatformAddresses.ToArray());

			locationConfiguration.Current.Addresses = currentPlatformAddresses;
			locationConfiguration.Save();
		}

		/// <summary>
		/// The null-conditional calls let this run before any connection exists. Clearing
		/// ymqCluster makes TrySend fail and TryRequest return CouldNotSend until the next Connect.
		/// </summary>
		public void Disconnect()
		{
			httpCluster?.Disconnect();
			ymqCluster?.Disconnect();
			ymqCluster = null;
		}

		/// <summary>
		/// In non-spooling mode nothing is sent and success is returned; in spooling mode a missing
		/// cluster counts as Failed.
		/// </summary>
		public async Task<Response> TrySend<TMessage>(String service, TMessage data)
		{
			if (locationConfiguration.Current.Spooling)
			{
				if (await (ymqCluster?.TrySend(service, data) ?? Task.FromResult(false)).ConfigureAwait(false))
				{
					return new Response();
				}
				return new Response(ResponseStatus.Failed);
			}

			return new Response();
		}

		/// <summary>
		/// The location id is captured before waiting. If the connecting task then fails and the
		/// location has changed meanwhile, the method recurses to wait on the new location's
		/// connection. No connecting task counts as connected.
		/// </summary>
		public async Task<Boolean> PendingConnection()
		{
			var currentLocationId = locationConfiguration.CurrentLocationId;

			if (switchingLocation is not null && !switchingLocation.Task.IsCompleted)
			{
				await switchingLocation.Task.ConfigureAwait(false);
			}

			var connecting = locationConfiguration.Current.Spooling ? ymqCluster?.Connecting : httpCluster.Connecting;

			if (connecting is null)
			{
				return true;
			}

			if (!connecting.IsCompleted && !await connecting.ConfigureAwait(false) &&
				currentLocationId != locationConfiguration.CurrentLocationId)
			{
				// Location has changed, try new connection.
				return await PendingConnection().ConfigureAwait(false);
			}

			return connecting.Result;
		}

		/// <summary>
		/// Makes up to NumberOfRetriesInCommunication attempts; a count of zero returns
		/// CouldNotSend without trying. Succeeded or Failed ends the loop, and other outcomes are
		/// retried only when shouldRetry is set. The YMQ timeout doubles per attempt: with a
		/// ConnectionLostTimeout of 10 s, attempts 0, 1 and 2 wait 10, 20 and 40 s.
		/// </summary>
		public async Task<Response<TReply>> TryRequest<TRequest, TReply>(String service, TRequest data, Dictionary<String, String> parameters = null, Boolean shouldRetry = false)
		{
			logger.Debug($"Requesting service [{service}] with data type [{typeof(TRequest)}].");

			for (var i = 0; i < configuration.NumberOfRetriesInCommunication; i++)
			{
				if (shouldRetry && !await PendingConnection().ConfigureAwait(false))
				{
					return Response<TReply>.CouldNotSend;
				}

				if (locationConfiguration.Current.Spooling)
				{
					// Stream payloads are not sent over YMQ and fail immediately.
					if (typeof(TRequest) == typeof(Stream))
					{
						return Response<TReply>.Failed;
					}

					var cluster = ymqCluster;
					if (cluster == null)
					{
						return Response<TReply>.CouldNotSend;
					}

					var reply = await cluster.TryRequest<TRequest, TReply>(service, data, TimeSpan.FromTicks(configuration.ConnectionLostTimeout.Ticks * (Int64)Math.Pow(2, i))).ConfigureAwait(false);

					if (reply.Result == RequestResult.Succeeded || reply.Result == RequestResult.Failed || !shouldRetry)
					{
						return new Response<TReply>(reply);
					}
				}
				else
				{
					// A seekable stream is rewound before each attempt, so a retry sends the whole
					// body again.
					if (typeof(TRequest) == typeof(Stream) && data is Stream dataStream && dataStream.CanSeek)
					{
						dataStream.Seek(0, SeekOrigin.Begin);
					}

					var response = await httpCluster.SendRequest<TRequest, TReply>(service, data, parameters).ConfigureAwait(false);

					if (response.Status == ResponseStatus.Succeeded || response.Status == ResponseStatus.Failed || !shouldRetry)
					{
						return response;
					}
				}

				logger.Debug($"Could not request service [{service}] with data [{typeof(TRequest)}]{(i < 4 ? ", will retry after connection is re-established" : "")}.");
			}

			return Response<TReply>.CouldNotSend;
		}
	}
}
