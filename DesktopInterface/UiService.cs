using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using DesktopInterface.Providers;
using NLog;
using RemoteProxies;
using Ymq;

namespace DesktopInterface
{
    /// <summary>
    /// Answers the spooler's UiProxy: registers every UiService request and message on Ymq and connects to the spooler.
    /// </summary>
    class UiService
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        readonly IUserServer userServer;
        readonly IHttpAuthenticationFactory httpAuthenticationFactory;
        readonly ITrayApp trayApp;
        readonly IDialogProvider dialogProvider;
        readonly Action shutdown;
        readonly UsernameService usernameService;

        public UiService(IUserServer userServer, IHttpAuthenticationFactory httpAuthenticationFactory, ITrayApp trayApp, IServices services,
            IDialogProvider dialogProvider, Action shutdown, IConfiguration configuration, UsernameService usernameService)
        {
            this.userServer = userServer;
            this.httpAuthenticationFactory = httpAuthenticationFactory;
            this.trayApp = trayApp;
            this.dialogProvider = dialogProvider;
            this.shutdown = shutdown;
            this.usernameService = usernameService;

            services.RegisterWithRemoteActivityId<AuthenticationType, string>("UiService.GetAuthenticatedUserName", dialogProvider.GetAuthenticatedUserName);
            services.RegisterWithRemoteActivityId<HttpAuthenticationConfiguration, string>("UiService.GetAuthenticationToken", GetAuthenticationToken);
            services.RegisterWithRemoteActivityId<JobInfo, long?>("UiService.GetBillingCodeId", dialogProvider.GetBillingCodeId);
            services.RegisterWithRemoteActivityId<List<Printer>, Printer>("UiService.GetOfflinePrinter", dialogProvider.GetOfflinePrinter);
            services.RegisterWithRemoteActivityId<string, string>("UiService.GetCurrentUserName", GetCurrentUserName);
            services.RegisterWithRemoteActivityId<KeyValuePair<Guid, string>>("UiService.NotifyProcessingStart", dialogProvider.AddJobToProgressWindow);
            services.RegisterWithRemoteActivityId<KeyValuePair<Guid, string>>("UiService.NotifyProcessingEnd", dialogProvider.RemoveJobFromProgressWindow);
            services.RegisterWithRemoteActivityId<TrayNotification>("UiService.ShowTrayNotification", ShowTrayNotification);
            services.RegisterWithRemoteActivityId<WindowNotification>("UiService.ShowWindowNotification", dialogProvider.ShowNotification);
            services.RegisterWithRemoteActivityId<string>("UiService.Update", Update);

            logger.Info("Connecting to the spooler.");
            userServer.Start();
        }

        public void Disconnect()
        {
            userServer.Stop();
        }

        async Task<string> GetAuthenticationToken(HttpAuthenticationConfiguration configuration)
        {
            var authentication = httpAuthenticationFactory.Create(HttpAuthenticationMethod.AzureActiveDirectory);
            try
            {
                return await authentication.GetAuthenticationToken(configuration).ConfigureAwait(false);
            }
            finally
            {
                httpAuthenticationFactory.Release(authentication);
            }
        }

        Task<string> GetCurrentUserName(string template)
        {
            var format = Enum.TryParse<UserNameFormat>(template, true, out var parsed) ? parsed : UserNameFormat.Username;

            return usernameService.GetUsername(format);
        }

        void ShowTrayNotification(TrayNotification notification)
        {
            trayApp.ShowNotification(notification.Title, notification.Message, notification.Type);
        }

        void Update(string path)
        {
            logger.Info($"Updating Desktop Interface: starting [{path}] and shutting down.");

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
            shutdown();
        }
    }
}
