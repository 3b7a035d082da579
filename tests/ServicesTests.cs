/*
 * Integration tests of the assembled spooler. ServicesTestBase starts SpoolerService linked to a
 * test-side Controller and can attach a Desktop Interface container with UiService, whose dialogs
 * and tray only record what they would show. Tests make requests as the Controller, addressed to
 * the spooler's name, then check the replies, the job store folder, the recorded windows and the
 * received queue. Dispose tears down from the Desktop Interface to the spooler and then replaces
 * OfflinePrinter's static semaphore for the next test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Common;
using Configuration;
using Contracts;
using DesktopInterface;
using DesktopInterface.BillingCodes;
using DesktopInterface.Providers;
using JobDeliverer;
using JobModifier;
using JobReceiver;
using JobStores;
using RemoteProxies;
using Services;
using Spooler;
using Xunit;
using Ymq;

namespace Tests
{
    /// <summary>
    /// The spooler's services joined as the program joins them (RemoteProxies, JobStores, JobDeliverer, JobModifier and
    /// Services installers), with the job store under the test folder, linked over Ymq to a test-side Controller; and the
    /// Desktop Interface joined as Ui joins it (the configuration and DesktopInterfaceInstaller, then UiService), linked
    /// over Ymq on loopback to the spooler's UiProxy. WPF and the WinForms tray can't run here: the dialogs are a
    /// BaseDialogProvider whose windows only record what they would show, and the tray records its notifications.
    /// </summary>
    public abstract class ServicesTestBase : RemoteProxiesTestBase
    {
        /// <summary>
        /// Written as the spoolerId setting. The Controller addresses requests to the spooler by
        /// this name, and PrintJob parses it back as the spooler's GUID.
        /// </summary>
        protected const string spoolerName = "5f1d2c3b-1111-4000-8000-000000000001";
        protected static readonly string user = Environment.UserName;
        /// <summary>
        /// The JobStore folder under the test folder; tests look there for each job's files, named
        /// by job id.
        /// </summary>
        protected readonly string store;
        protected readonly WindsorContainer desktopInterface = new WindsorContainer();
        protected readonly RecordingTrayApp tray = new RecordingTrayApp();
        protected RecordingDialogProvider dialogs;
        private protected UiService uiService;
        protected IUiProxy uiProxy;
        /// <summary>
        /// Incremented by the shutdown callback that is given to UiService.
        /// </summary>
        protected int shutdowns;
        protected ISpoolerService spooler;
        private IServer controller;

        protected ServicesTestBase()
        {
            store = Path.Combine(folder, "JobStore");
            SetSetting("spoolerId", spoolerName);
            SetSetting("lastUsedPrintersFileName", Path.Combine(folder, "lastUsedPrinters.json"));
            SetSetting("remoteConfigurationRefreshInterval", "1");
        }

        protected void InstallSpooler()
        {
            Install(new RemoteProxiesInstaller(), new JobStoreInstaller(), new JobDelivererInstaller(), new JobModifierInstaller(), new ServicesInstaller());
        }

        protected async Task StartSpoolerService(Action<IServices> controllerServices = null)
        {
            // The Controller is kept so that Request and Send can address the spooler through it.
            controller = StartController("127.0.0.1", controllerServices);
            InstallSpooler();
            spooler = container.Resolve<ISpoolerService>();
            Assert.True(await spooler.Start());
            // Waits until the spooler's client has connected, because requests sent before that
            // would not reach the spooler.
            await Until(() => received.Contains("connected to 127.0.0.1"));
        }

        /// <summary>
        /// Each request may wait up to 30 s, which covers slower services such as preview
        /// rendering.
        /// </summary>
        protected Task<Request<TReply>> Request<TRequest, TReply>(string service, TRequest data) =>
            controller.TryRequest<TRequest, TReply>(spoolerName, service, data, TimeSpan.FromSeconds(30));

        /// <summary>
        /// Reply drops the result status; tests use Request when they check for Failed or a null
        /// reply.
        /// </summary>
        protected async Task<TReply> Reply<TRequest, TReply>(string service, TRequest data) => (await Request<TRequest, TReply>(service, data)).Reply;

        /// <summary>
        /// TrySend expects no reply; true means that the message was sent, not that it was handled.
        /// </summary>
        protected Task<bool> Send<T>(string service, T data) => controller.TrySend(spoolerName, service, data);

        protected void StartUiProxy()
        {
            // Installs only if no test has installed yet, so StartSpoolerService followed by this
            // does not register the installers twice.
            if (!container.Kernel.HasComponent(typeof(IUiProxy)))
            {
                InstallSpooler();
            }
            uiProxy = container.Resolve<IUiProxy>();
            Assert.True(uiProxy.Start());
        }

        protected void StartDesktopInterface()
        {
            desktopInterface.Install(FromAssembly.Containing<Configuration.ConfigurationInstaller>());
            // FromAssembly.This() of Ui finds this installer; scanning the assembly would load its WPF types, which Mono lacks.
            desktopInterface.Install(new DesktopInterfaceInstaller());
            // The dialogs are built from the Desktop Interface's own container, not the spooler's,
            // as UiService needs them.
            dialogs = new RecordingDialogProvider(desktopInterface.Resolve<IUserBillingCodesCache>(), desktopInterface.Resolve<IUserServer>(),
                desktopInterface.Resolve<ICommonConfiguration>(), desktopInterface.Resolve<IConfiguration>());
            // UiService receives the recording tray, the recording dialogs and a shutdown callback
            // that counts calls.
            uiService = new UiService(desktopInterface.Resolve<IUserServer>(), desktopInterface.Resolve<IHttpAuthenticationFactory>(), tray,
                desktopInterface.Resolve<Ymq.IServices>(), dialogs, () => shutdowns++, desktopInterface.Resolve<IConfiguration>(),
                desktopInterface.Resolve<UsernameService>());
        }

        protected async Task ConnectDesktopInterface()
        {
            StartUiProxy();
            StartDesktopInterface();
            // The UI proxy is confirmed linked before the Desktop Interface's user server starts.
            await WaitForUi();
            // The spooler sees the link before the Desktop Interface does: its own requests need its side up too.
            Assert.True(await desktopInterface.Resolve<IUserServer>().Start());
        }

        /// <summary>
        /// WaitForUi blocks, so it runs on a pool thread and is bounded by Before to 15 s.
        /// </summary>
        protected async Task WaitForUi() => Assert.True(await Task.Run(uiProxy.WaitForUi).Before(TimeSpan.FromSeconds(15)));

        /// <summary>
        /// Builds a raw-delivery printer on port 9100 with no device accounting and no tags,
        /// identified by host name.
        /// </summary>
        protected static Printer Printer(string hostName, PrinterVendor vendor = PrinterVendor.Hp) =>
            new Printer(hostName, 9100, vendor, DeliveryMethod.Raw, "Printer " + hostName, "Floor 1", DeviceAccountingType.None, "utf-8", "", new Tag[0]);

        /// <summary>
        /// The Desktop Interface goes down before the UI proxy and the spooler; spooler is null
        /// when a test has stopped it itself.
        /// </summary>
        public override void Dispose()
        {
            uiService?.Disconnect();
            uiProxy?.Stop();
            desktopInterface.Dispose();
            spooler?.Stop().Wait();
            base.Dispose();
            // OfflinePrinter.Dispose disposes the semaphore its instances share (static): the next container needs a new one.
            typeof(OfflinePrinter).GetField("printerPersistingSemaphore", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new SemaphoreSlim(1));
        }

        // BaseDialogProvider with the WPF windows of WindowsDialogProvider replaced by records of what they would show.
        protected class RecordingDialogProvider : BaseDialogProvider
        {
            public RecordingDialogProvider(IUserBillingCodesCache userBillingCodesCache, IUserServer userServer, ICommonConfiguration commonConfiguration, IConfiguration configuration)
                : base(userBillingCodesCache, userServer, commonConfiguration, configuration)
            {
            }

            /// <summary>
            /// Windows are recorded in the order they are shown; Show locks the list, because
            /// dialogs can be requested from several threads.
            /// </summary>
            public List<string> Shown { get; } = new List<string>();

            /// <summary>
            /// Returned by the authentication dialog; it stays null unless a test sets it.
            /// </summary>
            public string AuthenticatedUserName { get; set; }

            /// <summary>
            /// Returned by the billing code dialog; it stays null unless a test sets it.
            /// </summary>
            public long? ChosenBillingCode { get; set; }

            /// <summary>
            /// Reports no open dialogs, since no window is ever opened.
            /// </summary>
            public override int ActiveDialogs => 0;

            public override Task<string> ShowAuthenticationDialog(AuthenticationType authenticationType) =>
                Show("authentication " + authenticationType, AuthenticatedUserName);

            public override Task<Printer> ShowOfflinePrinterSelectionDialog(List<Printer> printers) =>
                Show("offline printer of " + printers.Count, printers.Last());

            public override Task<long?> ShowBillingCodeDialog(JobInfo jobInfo) => Show("billing code of " + jobInfo.Title, ChosenBillingCode);

            /// <summary>
            /// The processing window has no result, so the 0 passed to Show is discarded.
            /// </summary>
            protected override void ShowOrUpdateWindow(string jobs) => Show("processing " + jobs, 0);

            public override void ShowNotificationDialog(WindowNotification windowNotification, TimeSpan notificationWindowTimeout) =>
                Show($"notification {windowNotification.Message} for {notificationWindowTimeout}", 0);

            /// <summary>
            /// Records the window text under the lock and returns an already completed task with
            /// the given result.
            /// </summary>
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
        protected class RecordingTrayApp : ITrayApp
        {
            /// <summary>
            /// A concurrent queue, because notifications can arrive on Ymq threads while the test
            /// reads them.
            /// </summary>
            public ConcurrentQueue<string> Shown { get; } = new ConcurrentQueue<string>();

            public void ShowNotification(string title, string message, NotificationType notificationType = NotificationType.Information) =>
                Shown.Enqueue($"{title}: {message} ({notificationType})");
        }
    }

    public class ServicesTests : ServicesTestBase
    {
        /// <summary>
        /// A minimal PostScript job: a header, one showpage and the end-of-file marker.
        /// </summary>
        private static readonly byte[] postScript = Encoding.ASCII.GetBytes("%!PS-Adobe-3.0\nshowpage\n%%EOF\n");

        [Fact]
        public async Task DeleteJobs_DeletesTheListedJobs()
        {
            await StartSpoolerService();
            var kept = await AddJob(new JobInfo(), postScript);
            var deleted = await AddJob(new JobInfo(), postScript);

            // A request without a list fails in its handling; the spooler goes on and stops cleanly.
            Assert.True(await Send<List<string>>("SpoolerService.DeleteJobs", null));
            // The unknown id is ignored and the listed job is deleted.
            Assert.True(await Send("SpoolerService.DeleteJobs", new List<string> { "not-a-job-id", deleted.ToString() }));

            await Until(() => Directory.GetFiles(store, deleted + ".*").Length == 0);
            // The job that was not listed keeps both of its files in the store.
            Assert.Equal(2, Directory.GetFiles(store, kept + ".*").Length);
        }

        [Fact]
        public async Task GetJobPreview_Renders2DJobsWithParserProcess_AndNoneWhenThePreviewResolutionIsNone()
        {
            await StartSpoolerService();
            var rendered = await AddJob(new JobInfo { IsParsable = true, JobLanguages = new[] { JobLanguage.PostScript } }, postScript);
            // Two identical parsable jobs: one is previewed before previewResolution is set to
            // None, and the other after.
            var notRendered = await AddJob(new JobInfo { IsParsable = true, JobLanguages = new[] { JobLanguage.PostScript } }, postScript);

            var preview = Convert.FromBase64String((await Reply<string, JobPreview>("SpoolerService.GetJobPreview", rendered.ToString())).PreviewBase64);
            SetSetting("previewResolution", "None");
            var none = await Request<string, JobPreview>("SpoolerService.GetJobPreview", notRendered.ToString());

            // The first four bytes are the PNG signature, so the rendered preview is a PNG image.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, preview.Take(4));
            // The rendered preview is also kept in the store as <job id>.preview.
            Assert.Equal(preview, File.ReadAllBytes(Path.Combine(store, rendered + ".preview")));
            // With resolution None the request still succeeds, but the reply is null and no
            // preview file is written.
            Assert.Equal((RequestResult.Succeeded, (JobPreview)null), (none.Result, none.Reply));
            Assert.False(File.Exists(Path.Combine(store, notRendered + ".preview")));
        }

        [Fact]
        public async Task GetJobPreview_KillsTheParserProcessWhenTheServiceStops()
        {
            await StartSpoolerService();
            var jobId = Guid.NewGuid();
            var data = Path.Combine(store, jobId + ".job");
            // The job's data comes through a pipe: the parser process runs until the pipe is closed.
            System.Diagnostics.Process.Start("mkfifo", data).WaitForExit();
            // Saves the job's info next to the pipe, so the store knows the job without reading
            // its data.
            await container.Resolve<IJobStore>().Save(jobId, new JobInfo { Id = jobId, IsParsable = true, JobLanguages = new[] { JobLanguage.PostScript } });
            // The request is not awaited, because it cannot finish while the pipe stays open.
            _ = Request<string, JobPreview>("SpoolerService.GetJobPreview", jobId.ToString());

            string parser;
            using (var pipe = new FileStream(data, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                pipe.Write(postScript, 0, postScript.Length);
                pipe.Flush();
                parser = Until(() => ProcessWith(jobId.ToString()));
                // The spooler is stopped while the pipe is still open, so the parser is still
                // running. spooler is then cleared so that Dispose does not stop it again.
                await spooler.Stop();
                spooler = null;
            }

            // The parser's /proc folder disappears once its process has ended.
            await Until(() => !Directory.Exists(parser));
            Assert.False(File.Exists(Path.Combine(store, jobId + ".preview")));
        }

        [Fact]
        public async Task GetJobPreview_Takes3DJobPreviewsFromTheirPackageThumbnail()
        {
            await StartSpoolerService();
            var thumbnail = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 };
            // The model package is a zip built by Package. One job has a thumbnail entry and the
            // other does not.
            var withThumbnail = await AddJob(new JobInfo { IsParsable = true, Is3DJob = true }, Package(("3D/3dmodel.model", new byte[] { 1 }), ("Metadata/thumbnail.png", thumbnail)));
            var withoutThumbnail = await AddJob(new JobInfo { IsParsable = true, Is3DJob = true }, Package(("3D/3dmodel.model", new byte[] { 1 })));

            var preview = await Request<string, JobPreview>("SpoolerService.GetJobPreview", withThumbnail.ToString());
            var none = await Request<string, JobPreview>("SpoolerService.GetJobPreview", withoutThumbnail.ToString());

            // The preview is exactly the thumbnail's bytes, without rendering.
            Assert.Equal(thumbnail, Convert.FromBase64String(preview.Reply.PreviewBase64));
            // A 3D job without a thumbnail gets a successful reply with no preview.
            Assert.Equal((RequestResult.Succeeded, (JobPreview)null), (none.Result, none.Reply));
        }

        [Fact]
        public async Task ChangeLocation_MakesTheLocationCurrentSavesItAndReconnects()
        {
            // locations.json lists one spooling location, floor-2, whose only address is the
            // Controller at 127.0.0.1.
            File.WriteAllText(Path.Combine(folder, "locations.json"),
                "{ \"Locations\": [ { \"Id\": \"floor-2\", \"Name\": \"Floor 2\", \"Spooling\": true, \"Addresses\": [ \"127.0.0.1\" ] } ] }");
            await StartSpoolerService();

            Assert.True(await Send("SpoolerService.ChangeLocation", "floor-2"));

            // A second connection to the same Controller shows that the spooler reconnected after
            // the change.
            await Until(() => received.Count(message => message == "connected to 127.0.0.1") == 2);
            Assert.Equal("floor-2", container.Resolve<ILocationConfiguration>().CurrentLocationId);
            // A new LocationConfiguration built from the settings reads floor-2 as current, so the
            // change was saved and not only held in memory.
            Assert.Equal("floor-2", new LocationConfiguration(container.Resolve<Settings>()).CurrentLocationId);
        }

        [Fact]
        public async Task CancelJobDeliveryAndGetJobDeliveryProgress_AreRefusedWhenTheirFeatureIsOff()
        {
            await StartSpoolerService();
            var jobId = Guid.NewGuid().ToString();

            // With the default settings, both requests succeed; cancelling a job that is not in
            // the store answers false.
            Assert.False(await Reply<string, bool>("SpoolerService.CancelJobDelivery", jobId));
            Assert.Equal(RequestResult.Succeeded, (await Request<string, JobDeliveryProgressDto>("SpoolerService.GetJobDeliveryProgress", jobId)).Result);

            SetSetting("allowJobDeliveryCancellation", "false");
            SetSetting("allowJobDeliveryProgress", "false");
            // With the feature settings off, both requests fail rather than answering false or a
            // default value.
            Assert.Equal(RequestResult.Failed, (await Request<string, bool>("SpoolerService.CancelJobDelivery", jobId)).Result);
            Assert.Equal(RequestResult.Failed, (await Request<string, JobDeliveryProgressDto>("SpoolerService.GetJobDeliveryProgress", jobId)).Result);
        }

        [Fact]
        public async Task NotifyUser_OpensTheNotificationWindowOfTheUsersDesktopInterfaceForTheConfiguredTime()
        {
            // A value of 3 shows up in the window text as the TimeSpan 00:00:03.
            SetSetting("notificationWindowTimeout", "3");
            await StartSpoolerService();
            await ConnectDesktopInterface();

            // The notification is addressed to Environment.UserName, the user under which the
            // Desktop Interface runs in this test.
            Assert.True(await Send("SpoolerService.NotifyUser", new WindowNotification { Username = user, Message = "Printer out of paper." }));

            await Until(() => dialogs.Shown.Count == 1);
            Assert.Equal(new[] { "notification Printer out of paper. for 00:00:03" }, dialogs.Shown);
        }

        [Fact]
        public async Task GetCurrentSpocAddressAndGetConfigurationAsMap_AnswerFromTheControllerLink()
        {
            var configuration = new Dictionary<string, string> { { "displayName", "Floor 1 spooler" }, { "smtpPassword", "secret" } };
            await StartSpoolerService(services => services.Register<object, Dictionary<string, string>>("ConfigurationService.getConfigurationAsMap", _ => configuration));
            // Waits until both configuration entries have arrived, so the map that the spooler
            // answers is complete.
            await Until(() => container.Resolve<IConfigurationProvider>().RemoteConfiguration.Count == 2);

            // The current SPOC address is the host of the connected Controller.
            Assert.Equal("127.0.0.1", await Reply<object, string>("SpoolerService.GetCurrentSpocAddress", null));
            Assert.Equal(configuration, await Reply<object, Dictionary<string, string>>("ConfigurationService.getConfigurationAsMap", null));
        }

        [Fact]
        public async Task UserServices_AreAnsweredByTheController_AndFailWhenItFails()
        {
            var authentications = new[] { "AuthenticateUserByUsernameAndPassword", "AuthenticateByCardNumber", "AuthenticateByUserPin" };
            await StartSpoolerService(services =>
            {
                foreach (var service in authentications)
                {
                    // Each authentication answer carries its own service name as the user name, so
                    // the loop below shows that every route reached its own service.
                    services.Register<UserCredentials, AuthenticationResult>("AuthenticationService." + service, credentials => new AuthenticationResult(AuthenticationStatus.Ok, 7, service));
                }
                // One name makes the handler throw, so checking it gives Failed while checking the
                // other name answers true.
                services.Register<string, bool>("UserService.checkUserExists", userName => userName != "mallory" ? userName == "alice" : throw new InvalidOperationException());
                services.Register<BillingCodeRequest, BillingCode[]>("BillingCodeService.loadRootBillingCodes", request => new[] { new BillingCode { Id = 10 } });
                services.Register<BillingCodeRequest, BillingCode>("BillingCodeService.loadBillingCodeById", request => new BillingCode { Id = request.Id });
                services.Register<BillingCodeRequest, bool>("BillingCodeService.selectBillingCode", request => request.Id == 12);
                services.Register<BillingCodeRequest, BillingCode[]>("BillingCodeService.loadRecentlyUsedBillingCodes", request => new[] { new BillingCode { Id = 13 } });
                services.Register<BillingCodeSearchRequest, BillingCode[]>("BillingCodeService.searchBillingCodes", request => new[] { new BillingCode { Id = 14 } });
            });
            // A request with id 12: selectBillingCode answers true only for 12, and
            // loadBillingCodeById echoes the id.
            var alice = new BillingCodeRequest("alice", 12);

            foreach (var service in authentications)
            {
                Assert.Equal(service, (await Reply<UserCredentials, AuthenticationResult>("AuthenticationService." + service, new UserCredentials { UserName = "alice" })).UserName);
            }
            Assert.True(await Reply<string, bool>("UserService.checkUserExists", "alice"));
            Assert.Equal(RequestResult.Failed, (await Request<string, bool>("UserService.checkUserExists", "mallory")).Result);
            Assert.Equal(10, (await Reply<BillingCodeRequest, BillingCode[]>("BillingCodeService.loadRootBillingCodes", alice)).Single().Id);
            Assert.Equal(12, (await Reply<BillingCodeRequest, BillingCode>("BillingCodeService.loadBillingCodeById", alice)).Id);
            Assert.True(await Reply<BillingCodeRequest, bool>("BillingCodeService.selectBillingCode", alice));
            Assert.Equal(13, (await Reply<BillingCodeRequest, BillingCode[]>("BillingCodeService.loadRecentlyUsedBillingCodes", alice)).Single().Id);
            Assert.Equal(14, (await Reply<BillingCodeSearchRequest, BillingCode[]>("BillingCodeService.searchBillingCodes", new BillingCodeSearchRequest("alice", "1*"))).Single().Id);
        }

        [Fact]
        public async Task Start_FailsWhenTheJobStoreCannotInitialize()
        {
            // A plain file named "file" becomes the store path's parent, so the JobStore folder
            // cannot be created and Start returns false.
            File.WriteAllText(Path.Combine(folder, "file"), "");
            SetSetting("path", Path.Combine(folder, "file", "JobStore"));
            InstallSpooler();

            Assert.False(await container.Resolve<ISpoolerService>().Start());
        }

        [Fact]
        public async Task Stop_HandsUnsentNotificationsToTheQueue_WhichDeliversThemOnceItStopsQueuing()
        {
            // JobWasPrinted is registered with one type, as a service without a reply; each print
            // result is enqueued with its job GUID and code.
            await StartSpoolerService(services => services.Register<PrintResult>("JobsService.JobWasPrinted", result => received.Enqueue($"printed {result.JobGuid} {result.ResultCode}")));
            // A second, transient SpoolerService is registered under the name "restarted" in the
            // same container, to take the first one's notifications.
            container.Register(Component.For<SpoolerService>().Named("restarted").LifestyleTransient());
            var restarted = container.Resolve<SpoolerService>("restarted");
            var request = new PrintRequest("7:spoc1:127.0.0.1", new PrintJob(7, Guid.NewGuid(), "Q3 report", Guid.Parse(spoolerName), new FinishingOptions(), null),
                new User("alice", "Alice"), Printer("printer-1"));
            var cancelled = new CancellationTokenSource();
            // The token is cancelled before printing, so the print fails and produces a
            // notification to send.
            cancelled.Cancel();

            // Stopping with the restarted service's queue hands it the notifications the stopped
            // service can no longer send.
            await spooler.Stop(restarted.PrintNotificationQueue);
            Assert.Equal(ResultCode.Failed, (await ((IPrinter)spooler).Print(request, true, cancelled)).ResultCode);
            // A 500 ms pause with no "printed" entry shows that the queue holds the notification
            // while it is still queuing.
            await Task.Delay(500);
            Assert.DoesNotContain(received, message => message.StartsWith("printed"));

            spooler = restarted;
            // Starting the restarted service makes its queue deliver the held result to the
            // Controller.
            Assert.True(await restarted.Start());

            await Until(() => received.Contains($"printed {request.PrintJob.JobGuid} Failed"));
        }

        [Fact]
        public async Task Print_GivesNoResultForAJobNotInTheStore()
        {
            await StartSpoolerService();
            var request = new PrintRequest("7:spoc1:127.0.0.1", new PrintJob(7, Guid.NewGuid(), "Q3 report", Guid.Parse(spoolerName), new FinishingOptions(), null),
                new User("alice", "Alice"), Printer("printer-1"));

            // The print request names a job that was never added to the store, so Print yields
            // null instead of a result.
            Assert.Null(await ((IPrinter)spooler).Print(request, false));
        }

        [Fact]
        public async Task OfflinePrinter_PersistLastUsedPrinter_KeepsEachPrinterOnce()
        {
            InstallSpooler();
            var offlinePrinter = container.Resolve<IOfflinePrinter>();

            // printer-1 is persisted twice, yet the file is expected to list it once, in the order
            // printer-1, printer-2.
            foreach (var hostName in new[] { "printer-1", "printer-2", "printer-1" })
            {
                await offlinePrinter.PersistLastUsedPrinter(Printer(hostName));
            }

            // The file is read with the same JsonSerializer type that the proxies use to write it.
            var persisted = new RemoteProxies.JsonSerializer().Deserialize<List<Printer>>(File.ReadAllBytes(Path.Combine(folder, "lastUsedPrinters.json")));
            Assert.Equal(new[] { "printer-1", "printer-2" }, persisted.Select(printer => printer.HostName));
        }

        [Fact]
        public async Task OfflinePrinter_GetPrintRequest_ForTheUsersChoice_WithTheRicohUserIdFromThePrinter()
        {
            // The servlet answers any POST with this user id and records the request line and
            // body.
            var ricoh = StartRicohServlet("ricoh-user-42");
            InstallSpooler();
            var offlinePrinter = container.Resolve<IOfflinePrinter>();
            await offlinePrinter.PersistLastUsedPrinter(Printer(ricoh, PrinterVendor.Ricoh));
            await offlinePrinter.PersistLastUsedPrinter(Printer("printer-2"));
            await ConnectDesktopInterface();
            var jobTicket = new JobTicket(Guid.NewGuid(), "Q3 report", user);

            // The dialog chooses the last printer it offers: the Ricoh, the least recently used.
            var request = await offlinePrinter.GetPrintRequest(jobTicket, new List<Printer> { Printer(ricoh, PrinterVendor.Ricoh) }, user);

            // The dialog is offered both persisted printers, although the list passed in holds
            // only one of them.
            Assert.Equal(new[] { "offline printer of 2" }, dialogs.Shown);
            // The request is marked Offline and carries the chosen printer, the ticket's job and
            // the calling user.
            Assert.Equal((ricoh, jobTicket.JobGuid, user, true), (request.Printer.HostName, request.PrintJob.JobGuid, request.User.UserName, request.Offline));
            Assert.Equal("ricoh-user-42", request.PrintJob.VendorSpecifics.UserIdHolder);
            // The connector posted the job's id, user name and form-encoded title to the printer's
            // servlet.
            Assert.Contains($"POST /sqet/OfflinePrintServlet jobId=0&username={user}&jobTitle=Q3+report", received);
        }

        [Fact]
        public async Task OfflinePrinter_GetPrintRequest_GivesNoneWithoutPersistedPrinters()
        {
            InstallSpooler();

            // With no printers persisted, no dialog can be offered and no request is made.
            Assert.Null(await container.Resolve<IOfflinePrinter>().GetPrintRequest(new JobTicket(Guid.NewGuid(), "Q3 report", "alice"), new List<Printer>(), "alice"));
        }

        // The /proc folder of the process whose command line holds the text, or null.
        private static string ProcessWith(string commandLinePart) => Directory.EnumerateDirectories("/proc").FirstOrDefault(process =>
        {
            // Folders in /proc that are not processes have no cmdline file, and processes can end
            // while being read; both throw an IOException and count as no match.
            try
            {
                return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(commandLinePart);
            }
            catch (IOException)
            {
                return false;
            }
        });

        private static byte[] Package(params (string Name, byte[] Content)[] entries)
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen is true, so the memory stream is still usable after the archive is
                // disposed, which writes the zip's central directory.
                using (var package = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var entry in entries)
                    {
                        using (var stream = package.CreateEntry(entry.Name).Open())
                        {
                            stream.Write(entry.Content, 0, entry.Content.Length);
                        }
                    }
                }
                // Read after the archive's using block has ended, so the bytes form a complete
                // zip.
                return memory.ToArray();
            }
        }

        // RicohConnector calls the printer's servlet on port 8080, so the servlet takes a free loopback address instead.
        private string StartRicohServlet(string userId)
        {
            var random = new Random();
            while (true)
            {
                var host = $"127.{random.Next(1, 255)}.{random.Next(0, 256)}.{random.Next(1, 255)}";
                try
                {
                    Serve($"http://{host}:8080/", context =>
                    {
                        using (var reader = new StreamReader(context.Request.InputStream))
                        {
                            received.Enqueue($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {reader.ReadToEnd()}");
                        }
                        var reply = Encoding.UTF8.GetBytes(userId);
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                    });
                    return host;
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
