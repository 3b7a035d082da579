/*
 * Client side of a Ymq connection to the desktop-interface server on the loopback address and the
 * configured port. Connect creates a Ymq client and starts connecting, and TrySend and TryRequest
 * forward through that client, wrapping its results in Response objects. When Ymq reports a lost
 * connection, the reconnect task it passes is logged once it finishes. Disconnect drops the
 * client, so a later Connect builds a fresh one.
 */
using System;
using System.Threading.Tasks;
using NLog;
using Ymq;

namespace DesktopInterface
{
    #nullable enable
    using RemoteProxies;

    class CommunicationClient : ICommunicationClient
    {
        readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        readonly IYmq ymq;
        readonly Configuration.IConfiguration configuration;
        /// <summary>
        /// Null until Connect runs and again after Disconnect; each Connect replaces it.
        /// </summary>
        IClient? ymqClient;

        public Uri? Address { get; }
        public string? Id { get; }
        public Action<Task<bool>>? ConnectionLost { get; set; }
        public bool IsLocationConfigurationNonSpooling => throw new NotSupportedException();

        public CommunicationClient(IYmq ymq, Configuration.IConfiguration configuration)
        {
            this.ymq = ymq;
            this.configuration = configuration;
        }

        public Task<bool>? Connect()
        {
            var serverAddress = ymq.FormatServerAddress(System.Net.IPAddress.Loopback.ToString(), configuration.DesktopInterfacePort);

            // YmqConnectionLost is registered as the loss callback, so reconnect outcomes end up
            // in this class's log.
            ymqClient = ymq.CreateClient(serverAddress, YmqConnectionLost, null, null, true);
            return ymqClient.Connect();
        }

        void YmqConnectionLost(Task<bool>? reconnecting)
        {
            logger.Info($"Connection to [{ymqClient?.ServerAddress}] lost.");

            if (reconnecting == null)
            {
                logger.Warn("No reconnecting task provided.");

                return;
            }

            // An already finished task is logged at once. Otherwise a continuation on the default
            // scheduler logs it later, without blocking the callback.
            if (reconnecting.IsCompleted)
            {
                LogResult(reconnecting);

                return;
            }

            reconnecting.ContinueWith(_ =>
            {
                LogResult(reconnecting);
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        /// <summary>
        /// Faulted tasks log their innermost exception, and canceled tasks match neither branch and
        /// log nothing. The result is read only after RanToCompletion, so GetResult cannot block.
        /// </summary>
        void LogResult(Task<bool> task)
        {
            if (task.IsFaulted)
            {
                var exception = task.Exception?.GetBaseException();

                logger.Error(exception, $"Failed to reconnect to [{ymqClient?.ServerAddress}]");
            }
            else if (task.Status == TaskStatus.RanToCompletion)
            {
                var success = task.GetAwaiter().GetResult();

                logger.Info($"Connection to [{ymqClient?.ServerAddress}] {(success ? "restored" : "not restored")}.");
            }
        }

        public void Disconnect()
        {
            ymqClient?.Disconnect();
            ymqClient = null;
        }

        public async Task<Response> TrySend<TMessage>(string service, TMessage data)
        {
            var status = await ymqClient.TrySend(service, data).ConfigureAwait(false) ? ResponseStatus.Succeeded : ResponseStatus.Failed;

            return new (status);
        }

        public async Task<Response<TReply>> TryRequest<TRequest, TReply>(string service, TRequest data,
            System.Collections.Generic.Dictionary<string, string>? parameters = null, bool shouldRetry = true)
        {
            logger.Debug($"Requesting service [{service}] with data [{typeof(TRequest)}].");

            // The configured ConnectionLostTimeout is used as the request timeout.
            var response = await ymqClient.TryRequest<TRequest, TReply>(service, data, configuration.ConnectionLostTimeout).ConfigureAwait(false);

            return new (response);
        }
    }
}
