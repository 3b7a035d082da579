/*
 * Proxy to the spooler service over an ICommunicationClient that keeps a single connection attempt
 * and watches its health. A one-shot timer fires 20 seconds after construction and again after
 * each check. Once the current attempt has finished, the check requests the configuration; if the
 * request fails or throws, it stops and restarts the client. Start reuses the connecting task
 * while it is set, and Stop clears it so the next Start reconnects.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Configuration;
using NLog;
using RemoteProxies;
using Timer = System.Timers.Timer;

namespace DesktopInterface
{
    class SpoolerProxy : UserServer, IRemoteConfigurationProvider
    {
        static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        readonly Timer configurationTimer;

        Task<bool> connecting;

        public bool OfflineMode => false;

        public SpoolerProxy(ICommunicationClient client)
        {
            Client = client;
            configurationTimer = new (TimeSpan.FromSeconds(20).TotalMilliseconds);
            configurationTimer.Elapsed += CheckConfiguration;
            // AutoReset is off and CheckConfiguration restarts the timer at its end, so checks
            // never overlap and the 20 s interval counts from the end of the previous check.
            configurationTimer.AutoReset = false;
            configurationTimer.Enabled = true;
        }

        async void CheckConfiguration(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Skipped while no attempt exists or one is still in progress; a finished attempt is
            // checked whether it succeeded or not.
            if (connecting != null && connecting.IsCompleted)
            {
                try
                {
                    var response = await AskForConfiguration().ConfigureAwait(false);
                    if (!response.IsSuccess)
                    {
                        RestartCommunication();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to contact FSP service");
                    RestartCommunication();
                }
            }

            configurationTimer.Start();
        }
        
        void RestartCommunication()
        {
            logger.Warn("Unable to get configuration from FSP service, restarting CommunicationClient");
            Stop();
            Start();
        }

        public override ICommunicationClient Client { get; }

        public override Task<bool> Start()
        {
            // Repeated calls return the same pending or finished task instead of connecting again.
            if (connecting != null) return connecting;
            
            logger.Debug("Connecting to Spooler.");

            connecting = Client.Connect();

            return connecting;
        }

        public override void Stop()
        {
            logger.Debug("Disconnecting from Spooler.");

            try
            {
                Client?.Disconnect();
            }
            finally
            {
                // Done in finally so the task is cleared even when Disconnect throws.
                connecting = null;
            }
        }

        Task<Response<Dictionary<string, string>>> AskForConfiguration()
        {
            var request = new { application = "FLEXI_SPOOLER" };
            // The health check and GetConfiguration send this same request naming the
            // FLEXI_SPOOLER application.
            return Client.TryRequest<object, Dictionary<string, string>>("ConfigurationService.getConfigurationAsMap", request, null, false);
        }

        public async Task<Dictionary<string, string>> GetConfiguration()
        {
            logger.Info("Loading spooler configuration from Spooler.");

            var response = await AskForConfiguration().ConfigureAwait(false);

            return response.Data;
        }
    }
}
