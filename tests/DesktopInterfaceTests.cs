using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Common;
using Configuration;
using Contracts;
using DesktopInterface;
using DesktopInterface.BillingCodes;
using DesktopInterface.LockFile;
using DesktopInterface.Providers;
using RemoteProxies;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Desktop Interface joined as Ui joins it (the configuration and DesktopInterfaceInstaller, then UiService),
    /// linked over Ymq on loopback to the spooler's UiProxy (and SpoolerService, with a test-side Controller).
    /// WPF and the WinForms tray can't run here: the dialogs are a BaseDialogProvider whose windows only record what
    /// they would show, and the tray records its notifications.
    /// </summary>
    public class DesktopInterfaceTests : ServicesTestBase
    {
        private static readonly string user = Environment.UserName;
        private readonly WindsorContainer desktopInterface = new WindsorContainer();
        private readonly RecordingTrayApp tray = new RecordingTrayApp();
        private RecordingDialogProvider dialogs;
        private UiService uiService;
        private IUiProxy uiProxy;
        private int shutdowns;

        private void StartUiProxy()
        {
            if (!container.Kernel.HasComponent(typeof(IUiProxy)))
            {
                InstallSpooler();
            }
            uiProxy = container.Resolve<IUiProxy>();
            Assert.True(uiProxy.Start());
        }

        private void StartDesktopInterface()
        {
            desktopInterface.Install(FromAssembly.Containing<Configuration.ConfigurationInstaller>());
            // FromAssembly.This() of Ui finds this installer; scanning the assembly would load its WPF types, which Mono lacks.
            desktopInterface.Install(new DesktopInterfaceInstaller());
            dialogs = new RecordingDialogProvider(desktopInterface.Resolve<IUserBillingCodesCache>(), desktopInterface.Resolve<IUserServer>(),
                desktopInterface.Resolve<ICommonConfiguration>(), desktopInterface.Resolve<IConfiguration>());
            uiService = new UiService(desktopInterface.Resolve<IUserServer>(), desktopInterface.Resolve<IHttpAuthenticationFactory>(), tray,
                desktopInterface.Resolve<Ymq.IServices>(), dialogs, () => shutdowns++, desktopInterface.Resolve<IConfiguration>(),
                desktopInterface.Resolve<UsernameService>());
        }

        private async Task Connect()
        {
            StartUiProxy();
            StartDesktopInterface();
            await WaitForUi();
            // The spooler sees the link before the Desktop Interface does: its own requests need its side up too.
            Assert.True(await desktopInterface.Resolve<IUserServer>().Start());
        }

        private async Task WaitForUi() => Assert.True(await Task.Run(uiProxy.WaitForUi).Before(TimeSpan.FromSeconds(15)));

        private int ControllerRequests(string service) => received.Count(name => name == service);

        private string Script(string name, string body)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        [Fact]
        public async Task GetAuthenticatedUserName_IsTheNameTheAuthenticationDialogAuthenticated()
        {
            await Connect();
            dialogs.AuthenticatedUserName = "alice";

            Assert.Equal("alice", await uiProxy.GetUserName(user, AuthenticationType.Card));
            Assert.Equal(new[] { "authentication Card" }, dialogs.Shown);
        }

        [Fact]
        public async Task GetBillingCodeId_IsZeroWithoutRoots_TheOnlyLeafRoot_OrChosenInTheDialog()
        {
            SetSetting("billingCodesCacheExpiration", "0.3");
            var roots = new BillingCode[0];
            await StartSpoolerService(services =>
                Answer<BillingCodeRequest, BillingCode[]>(services, "BillingCodeService.loadRootBillingCodes", request => request.UserName == "alice" ? roots : null));
            await Connect();
            var job = new JobInfo { Title = "report.pdf", SafeQUserName = "alice" };

            Assert.Equal<long?>(0, await uiProxy.GetBillingCodeId(user, job));
            await Task.Delay(400);
            roots = new[] { new BillingCode { Id = 7 } };
            Assert.Equal<long?>(7, await uiProxy.GetBillingCodeId(user, job));
            await Task.Delay(400);
            roots = new[] { new BillingCode { Id = 7 }, new BillingCode { Id = 8, HasChildren = true } };
            dialogs.ChosenBillingCode = 81;
            Assert.Equal<long?>(81, await uiProxy.GetBillingCodeId(user, job));

            Assert.Equal(new[] { "billing code of report.pdf" }, dialogs.Shown);
            Assert.Equal(3, ControllerRequests("BillingCodeService.loadRootBillingCodes"));
        }

        [Fact]
        public async Task BillingCodesCache_KeepsRootsAndChildrenUntilItExpires()
        {
            SetSetting("billingCodesCacheExpiration", "3");
            var parent = new BillingCode { Id = 8, HasChildren = true };
            await StartSpoolerService(services =>
            {
                Answer<BillingCodeRequest, BillingCode[]>(services, "BillingCodeService.loadRootBillingCodes", _ => new[] { parent });
                Answer<BillingCodeRequest, BillingCode>(services, "BillingCodeService.loadBillingCodeById", request =>
                    new BillingCode { Id = request.Id, Children = new[] { new BillingCode { Id = 81 }, new BillingCode { Id = 82 } } });
            });
            await Connect();
            var cache = desktopInterface.Resolve<IUserBillingCodesCache>()["alice"];

            await cache.GetRoots();
            Assert.Equal(new long[] { 81, 82 }, (await cache.GetChildren(parent)).Select(code => code.Id));
            await cache.GetRoots();
            await cache.GetChildren(parent);
            Assert.Equal(1, ControllerRequests("BillingCodeService.loadRootBillingCodes"));
            Assert.Equal(1, ControllerRequests("BillingCodeService.loadBillingCodeById"));

            await Task.Delay(3200);
            await cache.GetChildren(parent);
            Assert.Equal(2, ControllerRequests("BillingCodeService.loadBillingCodeById"));
            Assert.Same(cache, desktopInterface.Resolve<IUserBillingCodesCache>()["alice"]);
        }

        [Fact]
        public async Task GetOfflinePrinter_IsThePrinterChosenInTheDialog()
        {
            await Connect();

            var chosen = await uiProxy.GetOfflinePrinter(user, new List<Printer> { Printer("10.0.0.1"), Printer("10.0.0.2") });

            Assert.Equal("Printer 10.0.0.2", chosen.Name);
            Assert.Equal(new[] { "offline printer of 2" }, dialogs.Shown);
        }

        [Fact]
        public async Task NotifyProcessingStartAndEnd_KeepTheJobsOfTheProgressWindow()
        {
            await Connect();
            var first = new KeyValuePair<Guid, string>(Guid.NewGuid(), "first.pdf");
            var second = new KeyValuePair<Guid, string>(Guid.NewGuid(), "second.pdf");

            await uiProxy.NotifyProcessingStart(user, first);
            await uiProxy.NotifyProcessingStart(user, second);
            await uiProxy.NotifyProcessingEnd(user, first);
            await uiProxy.NotifyProcessingEnd(user, second);

            await Until(() => dialogs.Shown.Count == 4);
            Assert.Equal(new[] { "processing first.pdf", "processing first.pdf" + Environment.NewLine + "second.pdf", "processing second.pdf", "processing " }, dialogs.Shown);
        }

        [Fact]
        public async Task ShowTrayNotification_ShowsItOnTheTray()
        {
            await Connect();

            await uiProxy.NotifyUser("Job rejected", "No credentials.", user);

            await Until(() => tray.Shown.Count == 1);
            Assert.Equal(new[] { "Job rejected: No credentials. (Information)" }, tray.Shown);
        }

        [Fact]
        public async Task ShowWindowNotification_OpensTheNotificationWindowForTheConfiguredTime()
        {
            SetSetting("notificationWindowTimeout", "3");
            await Connect();

            await uiProxy.NotifyUser(new WindowNotification { Message = "Printer out of paper.", Username = user });

            await Until(() => dialogs.Shown.Count == 1);
            Assert.Equal(new[] { "notification Printer out of paper. for 00:00:03" }, dialogs.Shown);
        }

        [Fact]
        public async Task GetAuthenticationToken_ReachesTheAzureActiveDirectoryAuthentication()
        {
            await Connect();

            Assert.IsType<AzureActiveDirectoryAuthentication>(desktopInterface.Resolve<IHttpAuthenticationFactory>().Create(HttpAuthenticationMethod.AzureActiveDirectory));
            // Without the sign-in service's endpoint the Azure AD authentication fails before signing in: no token.
            Assert.Null(await uiProxy.GetAuthenticationToken(new HttpAuthenticationConfiguration()));
        }

        [Fact]
        public async Task GetCurrentUserName_InEachFormat_PrincipalNameFallingBackToWhoami()
        {
            SetSetting("whoAmILocation", Script("whoami", "echo alice@example.test"));
            await Connect();

            Assert.Equal(Environment.UserName, await uiProxy.GetCurrentUserName(user, "Username"));
            Assert.Equal($"{Environment.UserDomainName}\\{Environment.UserName}", await uiProxy.GetCurrentUserName(user, "Nt4Host"));
            Assert.Equal("alice@example.test", await uiProxy.GetCurrentUserName(user, "PrincipalName"));
        }

        [Fact]
        public async Task GetCurrentUserName_FailsWhenNoPrincipalNameCanBeFound()
        {
            SetSetting("whoAmILocation", Path.Combine(folder, "missing-whoami"));
            await Connect();

            await Assert.ThrowsAsync<ApplicationException>(() => uiProxy.GetCurrentUserName(user, "PrincipalName"));
        }

        [Fact]
        public async Task Update_StartsTheGivenProgramAndShutsDown()
        {
            var started = Path.Combine(folder, "started");
            await Connect();

            await uiProxy.UpdateUi(Script("update", "echo started > " + started));

            await Until(() => File.Exists(started) && shutdowns == 1);
        }

        [Fact]
        public async Task SpoolerProxy_RestartsTheLinkWhenTheSpoolerDoesNotAnswerItsConfigurationRequest()
        {
            SetSetting("connectionLostTimeout", "0.5");
            StartDesktopInterface();
            var spoolerProxy = desktopInterface.Resolve<IUserServer>();
            Assert.False(await spoolerProxy.Start());
            var configurationCheck = (System.Timers.Timer)spoolerProxy.GetType().GetField("configurationTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spoolerProxy);
            configurationCheck.Interval = 300;

            await StartSpoolerService();
            StartUiProxy();

            await WaitForUi();
            configurationCheck.Stop();
        }

        [Fact]
        public void SingleUserInstanceLock_RefusesASecondInstance()
        {
            SingleUserInstanceLockFileService Lock() => new SingleUserInstanceLockFileService(new LockFileService(new FileStreamWrapper()), new DirectoryWrapper(), new EnvironmentWrapper());

            using (var first = Lock().CreateLock())
            {
                Assert.NotNull(first);
                Assert.Null(Lock().CreateLock());
            }
            using (var again = Lock().CreateLock())
            {
                Assert.NotNull(again);
            }
        }

        public override void Dispose()
        {
            uiService?.Disconnect();
            uiProxy?.Stop();
            desktopInterface.Dispose();
            base.Dispose();
        }

        // BaseDialogProvider with the WPF windows of WindowsDialogProvider replaced by records of what they would show.
        private class RecordingDialogProvider : BaseDialogProvider
        {
            public RecordingDialogProvider(IUserBillingCodesCache userBillingCodesCache, IUserServer userServer, ICommonConfiguration commonConfiguration, IConfiguration configuration)
                : base(userBillingCodesCache, userServer, commonConfiguration, configuration)
            {
            }

            public List<string> Shown { get; } = new List<string>();

            public string AuthenticatedUserName { get; set; }

            public long? ChosenBillingCode { get; set; }

            public override int ActiveDialogs => 0;

            public override Task<string> ShowAuthenticationDialog(AuthenticationType authenticationType) =>
                Show("authentication " + authenticationType, AuthenticatedUserName);

            public override Task<Printer> ShowOfflinePrinterSelectionDialog(List<Printer> printers) =>
                Show("offline printer of " + printers.Count, printers.Last());

            public override Task<long?> ShowBillingCodeDialog(JobInfo jobInfo) => Show("billing code of " + jobInfo.Title, ChosenBillingCode);

            protected override void ShowOrUpdateWindow(string jobs) => Show("processing " + jobs, 0);

            public override void ShowNotificationDialog(WindowNotification windowNotification, TimeSpan notificationWindowTimeout) =>
                Show($"notification {windowNotification.Message} for {notificationWindowTimeout}", 0);

            private Task<T> Show<T>(string window, T result)
            {
                lock (Shown)
                {
                    Shown.Add(window);
                }
                return Task.FromResult(result);
            }
        }

        // The tray's notifications (the WinForms tray needs a desktop).
        private class RecordingTrayApp : ITrayApp
        {
            public ConcurrentQueue<string> Shown { get; } = new ConcurrentQueue<string>();

            public void ShowNotification(string title, string message, NotificationType notificationType = NotificationType.Information) =>
                Shown.Enqueue($"{title}: {message} ({notificationType})");
        }
    }
}
