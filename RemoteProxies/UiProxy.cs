/*
 * Connects this process with Desktop Interface instances that attach to a local Ymq server on the
 * loopback address. Through it the process asks them for user input and sends them notifications.
 * The server calls UiConnected and UiDisconnected, which keep the tracker of connected account
 * names current. UiHasConnected is a one-shot event that lets WaitForUi block until the first
 * connection. Requests turn a username into a connected account name; if none is connected, they
 * launch Desktop Interfaces and poll briefly before sending. Failed requests throw
 * ApplicationException in most methods, while failed sends are only logged or ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using Logging;
using NLog;
using Ymq;
using IDesktopInterfaceTracker = DesktopInterfaceUtils.IDesktopInterfaceTracker;

namespace RemoteProxies
{
	class UiProxy : IUiProxy
    {
		private const string ipAddress = "127.0.0.1";
        private readonly IConfiguration configuration;
        private readonly IServer server;
        private readonly string address;
		
		private readonly IDesktopInterfaceTracker connectedDesktopInterfaces;
        private readonly DesktopInterfaceUtils.IDesktopInterfaceLauncher desktopInterfaceLauncher;
        /// <summary>
        /// Defaults to one second when the caller passes null.
        /// </summary>
        private readonly TimeSpan? desktopInterfaceRetryTimeout;
        public ManualResetEventSlim UiHasConnected { get; private set; }
		
		/// <summary>
		/// Keys are names returned by the UI or stored names; values are the usernames given by
		/// callers. Window notifications use this map to find which Desktop Interface should
		/// receive them.
		/// </summary>
		private readonly Dictionary<string, string> safeQDomainUserNameMap = new Dictionary<string, string>();

		public UiProxy(IConfiguration configuration, IYmq ymq, IDesktopInterfaceTracker connectedDesktopInterfaces,
            DesktopInterfaceUtils.IDesktopInterfaceLauncher desktopInterfaceLauncher, TimeSpan? desktopInterfaceRetryTimeout = null)
		{
            this.configuration = configuration;
			this.connectedDesktopInterfaces = connectedDesktopInterfaces;
            this.desktopInterfaceLauncher = desktopInterfaceLauncher;
            this.desktopInterfaceRetryTimeout = desktopInterfaceRetryTimeout ?? TimeSpan.FromSeconds(1);

            UiHasConnected = new ManualResetEventSlim();
			// Built from the loopback address and the configured DesktopInterfacePort, so only
			// local processes are addressed.
			address = ymq.FormatServerAddress(ipAddress, configuration.DesktopInterfacePort, Protocol.Local);
			// The server invokes UiConnected and UiDisconnected with the account name of each
			// instance that attaches or leaves.
			server = ymq.CreateServer(address, UiConnected, UiDisconnected);
		}

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private void UiConnected(string nt4AccountName)
        {
            logger.Debug("New Desktop Interface [" + nt4AccountName + "] connected.");
            connectedDesktopInterfaces.Add(nt4AccountName);

            // The first connection releases anyone waiting, and the event is then dropped. Later
            // connections skip the Set, and WaitForUi returns at once until Stop creates a new
            // event.
            UiHasConnected?.Set();
            UiHasConnected = null;
        }

        private void UiDisconnected(string nt4AccountName)
        {
            logger.Debug("Desktop Interface [" + nt4AccountName + "] disconnected.");
            connectedDesktopInterfaces.Remove(nt4AccountName);
        }

		public bool StartAndWaitForUi()
        {
			// If the server fails to start, this returns false without waiting.
			if (!Start())
                return false;

            WaitForUi();
			
            return true;
        }

		public bool Start()
        {
            logger.Debug("Starting to listen for connecting Desktop Interface instances on address [" + address + "].");

            if (!server.Start())
                return false;
					
			return true;
        }

		public void WaitForUi()
        {
            logger.Debug("Waiting for first Desktop Interface to connect.");

            // Blocks with no timeout until the first connection after construction or after the
            // last Stop.
            UiHasConnected?.Wait();
        }

		public void Stop()
        {
            server.Stop();
            // A fresh, unset event makes WaitForUi block again after a restart until a new
            // instance connects.
            UiHasConnected = new ManualResetEventSlim();

            logger.Debug("Stopped listening for connecting Desktop Interface instances on address [" + address + "].");
        }

		public async Task<string> GetUserName(string username, AuthenticationType authenticationType)
        {
			logger.Debug("Getting user credentials from authentication dialog.");

			// The request waits with no timeout because it ends only when the user finishes the
			// dialog.
			var reply =	await TryRequestWithActivity<AuthenticationType, string>(username, "UiService.GetAuthenticatedUserName", authenticationType, true).ConfigureAwait(false);

            if (reply.Result != RequestResult.Succeeded)
                throw new ApplicationException("Failed to obtain user credentials from authentication dialog.");

			// Records which caller username the returned name belongs to, for later window
			// notifications.
			safeQDomainUserNameMap[reply.Reply] = username;

			return reply.Reply;
        }

		public void SaveStoredUserName(string username, string storedUsername)
        {
			safeQDomainUserNameMap[storedUsername] = username;
        }

		public async Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration httpAuthenticationConfiguration)
        {
			logger.Debug("Getting http authentication token.");

			// Goes to the first connected user's instance. Unlike the other requests, a failure
			// here returns null instead of throwing.
			var reply = await TryRequestWithActivity<HttpAuthenticationConfiguration, string>(connectedDesktopInterfaces.FirstUsername(), "UiService.GetAuthenticationToken", httpAuthenticationConfiguration, true).ConfigureAwait(false);

            return reply.Result == RequestResult.Succeeded ? reply.Reply : null;
        }

        public async Task<long?> GetBillingCodeId(string username, JobInfo jobInfo)
        {
			logger.Debug($"Getting billing code for user [{jobInfo.SafeQUserName}] and job [{jobInfo.Title}].");

            // This request also waits with no timeout. The reply itself may be null when the
            // interface returns no billing code.
            var reply = await TryRequestWithActivity<JobInfo, long?>(username, "UiService.GetBillingCodeId", jobInfo, true).ConfigureAwait(false);

            if (reply.Result != RequestResult.Succeeded)
			{
                throw new ApplicationException("Failed to get billing code from Desktop Interface.");
			}
            return reply.Reply;

        }

		public async Task NotifyProcessingStart(string username, KeyValuePair<Guid, string> jobGuidTitlePair)
        {
            logger.Debug($"Sending message to add a job to display list.");

            if (!await TrySendWithActivity(username, "UiService.NotifyProcessingStart", jobGuidTitlePair).ConfigureAwait(false))
                logger.Warn($"Could not send a message to add a job to display list.");
        }

        public async Task NotifyProcessingEnd(string username, KeyValuePair<Guid, string> jobGuidTitlePair)
        {
            logger.Debug($"Sending message to remove job from display list.");

            if (!await TrySendWithActivity(username, "UiService.NotifyProcessingEnd", jobGuidTitlePair).ConfigureAwait(false))
                logger.Warn($"Could not send a message to remove a job from display list.");
        }

		public async Task NotifyUser(string title, string message, string username = null, NotificationType type = NotificationType.Info)
        {
            var notification = new TrayNotification(title, message, username, type);
            // In Server mode all tray notifications are dropped before anything is sent.
            if (configuration.IsServer)
            {
                logger.Debug($"Ignoring notification [{notification}], because running in Server mode.");
                return;
            }

            logger.Debug($"Showing notification [{notification}].");

            // With a username, only that user's instance is targeted. Otherwise the notification
            // goes to every connected instance in turn.
            if (!string.IsNullOrEmpty(notification.UserName))
                await TrySendWithActivity(username, "UiService.ShowTrayNotification", notification).ConfigureAwait(false);
            else
            {
                foreach (var desktopInterfaceNt4AccountName in connectedDesktopInterfaces.GetAll())
                    await TrySendWithActivityForNt4AccountName(desktopInterfaceNt4AccountName, "UiService.ShowTrayNotification", notification).ConfigureAwait(false);
            }
        }

		public async Task NotifyUser(WindowNotification windowNotification)
        {
            if (configuration.IsServer)
            {
                logger.Debug($"Ignoring notification [{windowNotification}], because running in Server mode.");
                return;
            }

            logger.Debug($"Showing notification [{windowNotification}].");
            // If the notification's username is a key in the map, the caller username stored for
            // it is used instead. For example, a UI-returned name mapped to "jdoe" sends to jdoe's
            // instance.
            var safeqUserName = safeQDomainUserNameMap.ContainsKey(windowNotification.Username)
                ? safeQDomainUserNameMap[windowNotification.Username]
                : windowNotification.Username;
                
            await TrySendWithActivity(safeqUserName, "UiService.ShowWindowNotification", windowNotification).ConfigureAwait(false);
        }

		public async Task<Printer> GetOfflinePrinter(string username, List<Printer> printers)
        {
			logger.Debug("Requesting user to select printer for offline print.");

            var reply = await TryRequestWithActivity<List<Printer>, Printer>(username, "UiService.GetOfflinePrinter", printers, true).ConfigureAwait(false);

            if (reply.Result != RequestResult.Succeeded)
                throw new ApplicationException("Failed to obtain user selection of offline printer.");
            
			return reply.Reply;
        }

		public async Task UpdateUi(string path)
        {
            logger.Debug($"Requesting Desktop Interface to update and run from ([{path}]).");

            foreach (var desktopInterfaceNt4AccountName in connectedDesktopInterfaces.GetAll())
            {
                // A failure is logged for that instance, and the loop goes on with the rest.
                if (!await TrySendWithActivityForNt4AccountName(desktopInterfaceNt4AccountName, "UiService.Update", path).ConfigureAwait(false))
                    logger.Error($"Failed to update Desktop Interface [{desktopInterfaceNt4AccountName}].");
            }
        }

		public async Task<string> GetCurrentUserName(string username, string template)
        {
			// noTimeout is false here, so this request is limited to ConnectionLostTimeout.
			var reply = await TryRequestWithActivity<string, string>(username, "UiService.GetCurrentUserName", template, false).ConfigureAwait(false);

            if (reply.Result != RequestResult.Succeeded)
                throw new ApplicationException("Failed to obtain username in required format.");

            return reply.Reply;
        }
		
        private async Task<bool> TrySendWithActivity<TRequest>(string username, string service, TRequest request)
        {
            // Unlike the request path, sends never launch a Desktop Interface; they go only to
            // what the tracker already holds.
            var desktopInterfaceNt4AccountName = connectedDesktopInterfaces.GetDesktopInterfaceNt4AccountName(username);
            return await TrySendWithActivityForNt4AccountName(desktopInterfaceNt4AccountName, service, request).ConfigureAwait(false);
        }

        private async Task<Request<TReply>> TryRequestWithActivity<TRequest, TReply>(string username, string service, TRequest request, bool noTimeout = false)
        {
            var desktopInterfaceNt4AccountName = await TryToGetNt4AccountName(username);
            // The payload is wrapped by ActivityScope.Wrap. The timeout is infinite when noTimeout
            // is set, and ConnectionLostTimeout otherwise.
            return await server.TryRequest<ActivityIdWrapper<TRequest>, TReply>(desktopInterfaceNt4AccountName, service, ActivityScope.Wrap(request),
                noTimeout ? Timeout.InfiniteTimeSpan : configuration.ConnectionLostTimeout).ConfigureAwait(false);
        }

        private async Task<string> TryToGetNt4AccountName(string username)
        {
            if (connectedDesktopInterfaces.IsDesktopInterfaceConnected(username))
                return connectedDesktopInterfaces.GetDesktopInterfaceNt4AccountName(username);

            // Runs only when the user has no connected instance; it launches Desktop Interfaces
            // and then waits for the user to appear.
            await desktopInterfaceLauncher.LaunchDesktopInterfaces(null, true).ConfigureAwait(false);
            await GiveDesktopInterfaceSomeTimeToConnect(username).ConfigureAwait(false);

            // The tracker is asked again even if the wait ran out, so the lookup may still find no
            // connected instance.
            return connectedDesktopInterfaces.GetDesktopInterfaceNt4AccountName(username);
        }

        private async Task GiveDesktopInterfaceSomeTimeToConnect(string username)
        {
			// Makes up to eight checks with a delay after each miss. With the default one-second
			// timeout, an instance that never connects costs about eight seconds.
			for (var i = 0; i < 8; i++)
            {
                if(connectedDesktopInterfaces.Contains(username))
                    break;

                if(desktopInterfaceRetryTimeout != null)
                    await Task.Delay(desktopInterfaceRetryTimeout.Value).ConfigureAwait(false);
                else
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }

        private async Task<bool> TrySendWithActivityForNt4AccountName<TRequest>(string nt4AccountName, string service, TRequest request)
        {
            // Every send carries the request wrapped by ActivityScope.Wrap, the same way requests
            // do.
            return await server.TrySend(nt4AccountName, service, ActivityScope.Wrap(request)).ConfigureAwait(false);
        }
    }
}
