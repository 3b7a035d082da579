/*
 * Keeps a randomly ordered list of HttpClient objects, one per address, and sends through
 * whichever one last passed an availability check. Connect builds the list and starts a search.
 * TryConnect keeps at most one search running by storing its task in Connecting under
 * connectionLock. FindAvailableClient checks the clients in list order until one answers or
 * Disconnect completes the disconnect source. TrySend and SendRequest return CouldNotSend and
 * start a new search when no client is selected or the selected one fails to send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Configuration;
using NLog;

namespace RemoteProxies
{
	public class HttpCluster : IHttpCluster
	{
		private readonly IConfiguration configuration;
		private readonly Func<string, HttpClient> createClient;
		private TaskCompletionSource<bool> disconnect;
		private List<HttpClient> clients;
		private readonly Random random;

		private readonly Logger logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// -1 means no client is selected, so CurrentClient and Address return null.
		/// </summary>
		private int currentClientIndex = -1;
		private readonly object connectionLock = new object();

		public Task<bool> Connecting { get; private set; }
		public Action<Uri> AddressChanged { get; set; }

		public HttpCluster(IConfiguration configuration, Func<string, HttpClient> createClient)
		{
			this.configuration = configuration;
			this.createClient = createClient;
			random = new Random();
		}

		public void UpdateAddresses(string[] addresses)
		{
			// Sorted host lists are compared, so the same hosts in another order change nothing.
			// Before Connect, or after Disconnect, clients is null and the call is ignored.
			if (clients == null || addresses.OrderBy(a => a).SequenceEqual(clients.Select(c => c.Address.Host).OrderBy(a => a)))
				return;

			var currentHost = Address?.Host;
			var oldClients = clients;
			// Clients for hosts that are still listed are reused, new hosts get a client from
			// createClient, and the whole list is shuffled again.
			clients = addresses
				.Select(a => oldClients.FirstOrDefault(c => c.Address.Host == a) ?? createClient(a))
				.OrderBy(x => random.Next())
				.ToList();

			var currentClient = clients.FirstOrDefault(c => c.Address.Host == currentHost);
			// If the previously selected host was dropped, the index becomes -1, so the next send
			// returns CouldNotSend and starts a new search.
			currentClientIndex = currentClient != null ? clients.IndexOf(currentClient) : -1;
		}

		private HttpClient CurrentClient => currentClientIndex != -1 ? clients[currentClientIndex] : null;
		public Uri Address => CurrentClient?.Address;

		public Task<bool> Connect(string[] addresses)
		{
			disconnect = new TaskCompletionSource<bool>();
			clients = addresses.Select(createClient).OrderBy(x => random.Next()).ToList();
			return TryConnect();
		}

		private Task<bool> TryConnect()
		{
			lock (connectionLock)
			{
				// A caller that arrives while a search is running gets the same task back instead
				// of starting a second one.
				return Connecting ?? (Connecting = FindAvailableClient());
			}
		}

		private async Task<bool> FindAvailableClient()
		{
			var lastClient = CurrentClient;
			var disconnectTask = disconnect.Task;

			while (!disconnectTask.IsCompleted)
			{
				// Each check gets half of ConnectionLostTimeout. For example, a 10 s timeout gives
				// 5 s per client and a 5 s pause between full passes.
				var availabilityTimeout = TimeSpan.FromTicks(configuration.ConnectionLostTimeout.Ticks / 2);

				for (int i = 0; i < clients.Count; i++)
				{
					if (await clients[i].CheckAvailability(availabilityTimeout).Before(disconnectTask, true).ConfigureAwait(false))
					{
						currentClientIndex = i;
						// AddressChanged fires only when the chosen client differs from the one
						// selected when this search began.
						if (CurrentClient != lastClient)
							AddressChanged?.Invoke(Address);

						lock (connectionLock)
						{
							// Clearing Connecting lets the next failure start a fresh search.
							Connecting = null;
						}
						
						return true;
					}
				}

				await Task.Delay(availabilityTimeout).ConfigureAwait(false);
			}

			currentClientIndex = -1;
			return false;
		}

		public void Disconnect()
		{
			if (Address != null)
				logger.Debug($"Disconnecting from {Address}.");

			// Completing this source stops the polling loop when it next checks disconnectTask.
			disconnect?.TrySetResult(true);
			Connecting = null;
			clients = null;
			currentClientIndex = -1;
		}

		public async Task<Response> TrySend<TRequest>(string service, TRequest requestData, Dictionary<string, string> headers = null)
		{
			var currentClient = CurrentClient;
			if (currentClient == null)
			{
				// The search is not awaited, so it runs in the background while the caller gets
				// CouldNotSend at once.
				TryConnect();
				return new Response(ResponseStatus.CouldNotSend);
			}
			var response = await currentClient.TrySend(service, requestData, headers).ConfigureAwait(false);
			if (response.Status == ResponseStatus.CouldNotSend)
			{
				TryConnect();
			}
			return response;
		}

		public async Task<Response<TReply>> SendRequest<TRequest, TReply>(string service, TRequest requestData, Dictionary<string, string> headers = null)
		{
			var currentClient = CurrentClient;
			if (currentClient == null)
			{
				TryConnect();
				return new Response<TReply>(default(TReply), ResponseStatus.CouldNotSend);
			}
			var response = await currentClient.SendRequest<TRequest, TReply>(service, requestData, headers).ConfigureAwait(false);
			if (response.Status == ResponseStatus.CouldNotSend)
			{
				TryConnect();
			}
			return response;
		}
	}
}
