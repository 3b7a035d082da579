using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using JobStores;
using RemoteProxies;
using SpoolerInterface;
using Xunit;
using Ymq;

namespace Tests
{
    /// <summary>
    /// RemoteProxiesInstaller's components against a test-side Controller (a Ymq server with its own services on a
    /// loopback address and the controller port) or a server spooler (an HTTP listener on the spooler port).
    /// The working directory is the test folder, where the persisted configuration (configuration.bin) is kept.
    /// </summary>
    public abstract class RemoteProxiesTestBase : SpoolerTestBase
    {
        protected readonly int controllerPort = FreePort();
        protected readonly int spoolerPort = FreePort();
        protected readonly int desktopInterfacePort = FreePort();
        protected readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
        private readonly string workingDirectory = Environment.CurrentDirectory;
        private readonly List<Action> stops = new List<Action>();

        protected RemoteProxiesTestBase()
        {
            Environment.CurrentDirectory = folder;
            SetSetting("controllerPort", controllerPort.ToString());
            SetSetting("spoolerPort", spoolerPort.ToString());
            SetSetting("desktopInterfacePort", desktopInterfacePort.ToString());
            SetSetting("connectionLostTimeout", "2");
        }

        /// <summary>
        /// The Controller on the given address: it answers getSpocGuid with "spoc1" and the services registered.
        /// </summary>
        protected IServer StartController(string ip, Action<IServices> register = null)
        {
            var ymq = new Ymq.Ymq(new ConnectionSettings("Controller", "Controller", null, TimeSpan.FromSeconds(5)), new JsonSerializer());
            ymq.Services.Register<byte, string>("ConfigurationService.getSpocGuid", _ => "spoc1");
            register?.Invoke(ymq.Services);
            var server = ymq.CreateServer(ymq.FormatServerAddress(ip, controllerPort), peer => received.Enqueue("connected to " + ip), null);
            Assert.True(server.Start());
            stops.Add(server.Stop);
            return server;
        }

        protected void Answer<TRequest, TReply>(IServices services, string service, Func<TRequest, TReply> answer)
        {
            services.Register<TRequest, TReply>(service, request =>
            {
                received.Enqueue(service);
                return answer(request);
            });
        }

        /// <summary>
        /// A server spooler: it answers ping with true and every other service with the answer's JSON.
        /// </summary>
        protected void StartServerSpooler(Func<string, HttpListenerContext, object> answer)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{spoolerPort}/");
            listener.Start();
            stops.Add(listener.Close);
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    var service = context.Request.Url.AbsolutePath.Trim('/');
                    received.Enqueue(service);
                    var body = new JsonSerializer().Serialize(service == "ping" ? true : answer(service, context));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// The Desktop Interface of a user: a Ymq client named by its NT4 account name, answering the services registered.
        /// </summary>
        protected async Task<IClient> ConnectDesktopInterface(string nt4AccountName, Action<IServices> register)
        {
            var ymq = new Ymq.Ymq(new ConnectionSettings(nt4AccountName, "DesktopInterface", null, TimeSpan.FromSeconds(10)), new JsonSerializer());
            register(ymq.Services);
            var client = ymq.CreateClient(ymq.FormatServerAddress("127.0.0.1", desktopInterfacePort, Protocol.Local), reconnecting => { });
            stops.Add(client.Disconnect);
            Assert.True(await client.Connect());
            return client;
        }

        protected async Task<IServerProxy> StartSpooler()
        {
            Install(new RemoteProxiesInstaller());
            var proxy = container.Resolve<IServerProxy>();
            Assert.True(await proxy.Start());
            return proxy;
        }

        protected void PersistConfiguration(string json = "{}") => File.WriteAllText(Path.Combine(folder, "configuration.bin"), json);

        protected static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        public override void Dispose()
        {
            if (container.Kernel.HasComponent(typeof(IServerProxy)))
            {
                container.Resolve<IServerProxy>().Stop();
                container.Resolve<IUserServer>().Client.Disconnect();
                container.Resolve<IUiProxy>().Stop();
            }
            stops.ForEach(stop => stop());
            Environment.CurrentDirectory = workingDirectory;
            base.Dispose();
        }
    }

    public class RemoteProxiesTests : RemoteProxiesTestBase
    {
        [Fact]
        public async Task ConnectsToTheFirstReachableControllerAddressAndTakesItsIdAndAddresses()
        {
            SetSetting("defaultLocationAddresses", "127.0.0.2,127.0.0.1");
            SetSetting("discoveryMode", "Automatic");
            StartController("127.0.0.1", services => Answer<bool, string[]>(services, "ConfigurationService.getNearRoamingControllerIPs", _ => new[] { "127.0.0.1", "127.0.0.3" }));
            Install(new RemoteProxiesInstaller());
            var client = container.Resolve<ICommunicationClient>();

            var locationsFile = Path.Combine(folder, "locations.json");

            Assert.True(await client.Connect());

            await Until(() => client.Id == "spoc1" && File.Exists(locationsFile) && File.ReadAllText(locationsFile).Contains("127.0.0.3"));
            Assert.Equal(new Uri($"tcp://127.0.0.1:{controllerPort}"), client.Address);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.3" }, container.Resolve<IServerCache>().ControllerIps);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.3" }, container.Resolve<ILocationConfiguration>().Current.Addresses);
        }

        [Fact]
        public async Task ReconnectsWhenTheLocationChanges()
        {
            StartController("127.0.0.1");
            StartController("127.0.0.4");
            Install(new RemoteProxiesInstaller());
            var client = container.Resolve<ICommunicationClient>();
            Assert.True(await client.Connect());

            container.Resolve<ILocationConfiguration>().Update(new List<NetworkEntry>
            {
                new NetworkEntry("branch", "Branch", new[] { "127.0.0.4" }, NetworkEntryType.Client, new Dictionary<string, string> { ["current"] = "branch" })
            });

            await Until(() => client.Address?.Host == "127.0.0.4");
            Assert.Equal(new[] { "connected to 127.0.0.1", "connected to 127.0.0.4" }, received);
        }

        [Fact]
        public async Task InANonSpoolingLocationConnectsToAServerSpoolerOverHttpAndTakesItsAddresses()
        {
            var jobGuid = Guid.NewGuid();
            SetSetting("defaultLocationSpooling", "false");
            SetSetting("discoveryMode", "Automatic");
            StartServerSpooler((service, context) => service == "ConfigurationService.GetServerSpoolerIPs"
                ? new[] { "127.0.0.1", "127.0.0.7" }
                : (object)new List<string> { jobGuid.ToString() });
            Install(new RemoteProxiesInstaller());
            var client = container.Resolve<ICommunicationClient>();

            Assert.True(await client.Connect());
            await Until(() => container.Resolve<ILocationConfiguration>().Current.Addresses.Length == 2);
            var jobs = await client.TryRequest<JobListRequest, List<string>>("JobsService.GetJobList", new JobListRequest("spooler", "spoc1"));

            Assert.Equal(new Uri($"http://127.0.0.1:{spoolerPort}/"), client.Address);
            Assert.Equal(jobGuid.ToString(), jobs.Data.Single());
            Assert.Equal(new[] { "ping", "ConfigurationService.GetServerSpoolerIPs", "JobsService.GetJobList" }, received.Where(s => s != "ConfigurationService.getConfigurationAsMap"));
        }

        [Fact]
        public async Task ServerProxyTalksToTheControllerForTheSpooler()
        {
            SetSetting("remoteConfigurationRefreshInterval", "1");
            var jobGuid = Guid.NewGuid();
            string spoolerId = null;
            StartController("127.0.0.1", services =>
            {
                Answer<JobListRequest, List<string>>(services, "JobsService.GetJobList", request => new List<string> { request.SpoolerId == spoolerId ? jobGuid.ToString() : "" });
                services.Register<PrintProgress>("JobsService.JobIsPrinting", progress => received.Enqueue("printing " + progress.JobGuid));
                services.Register<PrintResult>("JobsService.JobWasPrinted", result => received.Enqueue("printed " + result.JobGuid + " " + (result.ResultCode == ResultCode.Ok)));
                Answer<Dictionary<string, string>, Dictionary<string, string>>(services, "ConfigurationService.getConfigurationAsMap", request => new Dictionary<string, string> { ["brand"] = request["type"] });
                Answer<JobTicket, JobTicketStatus>(services, "JobsService.ReceiveJob", ticket => new JobTicketStatus(ticket.JobGuid == jobGuid, ""));
                Answer<bool, List<Device>>(services, "DeviceService.loadAllDevicesWithDirectQueues", _ => new List<Device> { new Device { Id = 7, Name = "Lobby" } });
                Answer<string, bool>(services, "IMSService.authorizeFsp", id => id == spoolerId);
            });
            Install(new RemoteProxiesInstaller());
            spoolerId = container.Resolve<IConfiguration>().SpoolerId.ToString();
            var proxy = container.Resolve<IServerProxy>();
            Assert.True(await proxy.Start());

            Assert.Equal(new List<Guid> { jobGuid }, await ((IJobListProvider)proxy).GetJobList("spoc1"));
            Assert.True(await ((IPrintNotifier)proxy).Send(new PrintProgress("1:spoc1:host", jobGuid)));
            Assert.True(await ((IPrintNotifier)proxy).Send(new PrintResult("1:spoc1:host", jobGuid, ResultCode.Ok, "", null, 1, "spooler", SpoolerMode.Client, true)));
            Assert.Equal("FLEXI_SPOOLER", (await ((IRemoteConfigurationProvider)proxy).GetConfiguration())["brand"]);
            Assert.True((await proxy.AcceptJob(new JobTicket(jobGuid, "report", "alice"))).JobAccepted);
            Assert.Equal("Lobby", (await proxy.LoadDevices()).Single().Name);
            Assert.True(await proxy.AuthorizeInIms());

            await Until(() => received.Contains("printing " + jobGuid) && received.Contains($"printed {jobGuid} True"));
            // The settings take the Controller's configuration and persist it.
            await Until(() => container.Resolve<IConfiguration>().Brand == "FLEXI_SPOOLER");
            Assert.Contains("FLEXI_SPOOLER", File.ReadAllText(Path.Combine(folder, "configuration.bin")));
        }

        [Fact]
        public async Task UserServerAuthenticatesUsersAndWorksWithBillingCodesOnTheController()
        {
            StartController("127.0.0.1", services =>
            {
                foreach (var service in new[] { "AuthenticateUserByUsernameAndPassword", "AuthenticateByCardNumber", "AuthenticateByUserPin" })
                {
                    Answer<UserCredentials, AuthenticationResult>(services, "AuthenticationService." + service, credentials => credentials.Password == "secret" || credentials.CardNumber != null
                        ? new AuthenticationResult(AuthenticationStatus.Ok, 5, credentials.UserName ?? "card " + credentials.CardNumber)
                        : new AuthenticationResult(AuthenticationStatus.Invalid, -1, ""));
                }
                Answer<string, bool>(services, "UserService.checkUserExists", name => name == "alice");
                Answer<BillingCodeRequest, BillingCode[]>(services, "BillingCodeService.loadRootBillingCodes", request => new[] { new BillingCode { Id = 1, HasChildren = true } });
                Answer<BillingCodeRequest, BillingCode[]>(services, "BillingCodeService.loadRecentlyUsedBillingCodes", request => new[] { new BillingCode { Id = 2 } });
                Answer<BillingCodeSearchRequest, BillingCode[]>(services, "BillingCodeService.searchBillingCodes", request => new[] { new BillingCode { Id = request.SearchPattern.Length } });
                Answer<BillingCodeRequest, BillingCode>(services, "BillingCodeService.loadBillingCodeById", request => new BillingCode { Id = request.Id });
                Answer<BillingCodeRequest, bool>(services, "BillingCodeService.selectBillingCode", request => request.UserName == "alice");
                Answer<Dictionary<string, string>, bool>(services, "JobService.userIsJobOwner", request => request["username"] == "alice");
            });
            var users = (IUserServer)await StartSpooler();
            var request = new BillingCodeRequest("alice", 4);

            Assert.Equal("alice", (await users.Authenticate("AuthenticationService.AuthenticateUserByUsernameAndPassword", new UserCredentials { UserName = "alice", Password = "secret" })).UserName);
            Assert.Equal("card 1234", (await users.Authenticate("AuthenticationService.AuthenticateByCardNumber", new UserCredentials { CardNumber = "1234" }, false)).UserName);
            Assert.Equal(AuthenticationStatus.Invalid, (await users.Authenticate("AuthenticationService.AuthenticateByUserPin", new UserCredentials { UserName = "bob", Password = "0000" })).Status);
            Assert.True(await users.CheckUserName("alice"));
            Assert.False(await users.CheckUserName("mallory"));
            Assert.True((await users.LoadRootBillingCodes(request)).Single().HasChildren);
            Assert.Equal(2, (await users.LoadRecentlyUsedBillingCodes(request)).Single().Id);
            Assert.Equal(3, (await users.SearchBillingCodes(new BillingCodeSearchRequest("alice", "abc"))).Single().Id);
            Assert.Equal(4, (await users.LoadBillingCode(request)).Id);
            Assert.True(await users.SelectBillingCode(request));
            Assert.True(await users.UserIsJobOwner("alice", Guid.NewGuid()));
            Assert.False(await users.UserIsJobOwner("bob", Guid.NewGuid()));
        }

        [Fact]
        public async Task ServerProxySwitchesToOfflineModeAndBack()
        {
            var lastUsedPrinters = Path.Combine(folder, "lastUsedPrinters.json");
            File.WriteAllText(lastUsedPrinters, "[]");
            PersistConfiguration($"{{\"isServer\":\"false\",\"offlinePrintEnabled\":\"true\",\"lastUsedPrintersFileName\":\"{lastUsedPrinters}\"}}");
            SetSetting("defaultLocationAddresses", "127.0.0.1,127.0.0.5");
            Install(new RemoteProxiesInstaller());
            var proxy = container.Resolve<IServerProxy>();
            var changes = 0;
            proxy.OfflineModeChanged = () => changes++;

            // No Controller answers in time: the spooler starts offline, and goes online once the Controller answers.
            Assert.True(await proxy.Start());
            Assert.True(proxy.OfflineMode);
            var first = StartController("127.0.0.1");
            await Until(() => !proxy.OfflineMode);

            // The connection is lost: offline until the cluster reconnects to the next address.
            first.Stop();
            await Until(() => proxy.OfflineMode);
            StartController("127.0.0.5");
            await Until(() => !proxy.OfflineMode && changes == 4);
            Assert.Equal("127.0.0.5", ((IUserServer)proxy).Client.Address.Host);
        }

        [Fact]
        public async Task ServerLocatorFindsTheLocationThroughDhcpOption9AndTheDiscoveryService()
        {
            Environment.SetEnvironmentVariable("FLEXISPOOLER_DHCP_OPTION9", "127.0.0.1");
            SetSetting("serverDiscoveryEnabled", "true");
            StartController("127.0.0.1", services => Answer<List<NetworkEntryType>, List<NetworkEntry>>(services, "DiscoveryService.getDiscoveredNetworkEntries", types => new List<NetworkEntry>
            {
                new NetworkEntry("office", "Office", new[] { "127.0.0.1" }, types.First(), new Dictionary<string, string> { ["current"] = "office" })
            }));
            try
            {
                await StartSpooler();
            }
            finally
            {
                Environment.SetEnvironmentVariable("FLEXISPOOLER_DHCP_OPTION9", null);
            }

            Assert.Equal("Office", container.Resolve<ILocationConfiguration>().Current.Name);
            Assert.Contains("Office", File.ReadAllText(Path.Combine(folder, "locations.json")));
        }

        [Fact]
        public async Task ServerCacheLoadsTheDevicesAgainOnlyWhenExpired()
        {
            const string service = "DeviceService.loadAllDevicesWithDirectQueues";
            StartController("127.0.0.1", services => Answer<bool, List<Device>>(services, service, _ => new List<Device> { new Device { Name = "Lobby" } }));
            var proxy = await StartSpooler();
            var cache = container.Resolve<IServerCache>();
            cache.InitializesDevices(proxy.LoadDevices, TimeSpan.FromSeconds(1));

            Assert.Equal("Lobby", (await cache.GetDevices()).Single().Name);
            await cache.GetDevices();
            Assert.Single(received, service);

            await Task.Delay(1100);
            await cache.GetDevices();
            Assert.Equal(2, received.Count(s => s == service));
        }

        [Fact]
        public async Task JobCleanerCleansTheJobStoreWithTheJobListOfTheController()
        {
            var listed = Guid.NewGuid();
            var unlisted = Guid.NewGuid();
            StartController("127.0.0.1", services => Answer<JobListRequest, List<string>>(services, "JobsService.GetJobList", request => new List<string> { request.ProviderId == "spoc1" ? listed.ToString() : "" }));
            SetSetting("spoolerCleanerSchedule", "* * * * * ?");
            Install(new JobStoreInstaller(), new RemoteProxiesInstaller());
            var jobStore = container.Resolve<IJobStore>();
            Assert.True(jobStore.Initialize());
            foreach (var job in new[] { listed, unlisted })
            {
                using (var stream = jobStore.Create(job))
                {
                    stream.WriteByte(1);
                }
                await jobStore.Save(job, new ControllerInfo("spoc1"));
                foreach (var file in Directory.GetFiles(Path.Combine(folder, "JobStore"), job + ".*"))
                {
                    File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-1));
                }
            }

            using (var cleaner = container.Resolve<IJobCleaner>())
            {
                Assert.True(await cleaner.Initialize());
                await Until(() => !jobStore.Contains(unlisted));
            }
            Assert.True(jobStore.Contains(listed));
        }

        [Fact]
        public async Task WithoutAReachableControllerStartFailsAndNothingCanBeSent()
        {
            SetSetting("connectionLostTimeout", "1");
            Install(new RemoteProxiesInstaller());
            var proxy = container.Resolve<IServerProxy>();

            await Assert.ThrowsAsync<ApplicationException>(() => proxy.Start());

            Assert.False(proxy.OfflineMode);
            Assert.Null(await ((IJobListProvider)proxy).GetJobList("spoc1"));
            Assert.False(await ((IPrintNotifier)proxy).Send(new PrintProgress("1:spoc1:host", Guid.NewGuid())));
            await Assert.ThrowsAsync<ApplicationException>(() => ((IUserServer)proxy).CheckUserName("alice"));
        }

        [Fact]
        public async Task FailedAndLateRepliesOfTheControllerAreReported()
        {
            SetSetting("connectionLostTimeout", "1");
            SetSetting("numberOfRetriesInCommunication", "2");
            StartController("127.0.0.1", services =>
            {
                services.Register("UserService.checkUserExists", new Func<string, bool>(name => throw new InvalidOperationException("No such user service.")));
                services.Register("JobsService.ReceiveJob", new Func<JobTicket, JobTicketStatus>(ticket => throw new InvalidOperationException("Ticket refused.")));
                services.Register<JobListRequest, List<string>>("JobsService.GetJobList", async request =>
                {
                    await Task.Delay(1500);
                    return new List<string>();
                });
                services.Register<string, bool>("IMSService.authorizeFsp", async id =>
                {
                    received.Enqueue("IMSService.authorizeFsp");
                    await Task.Delay(4000);
                    return true;
                });
            });
            var proxy = await StartSpooler();

            await Assert.ThrowsAsync<ApplicationException>(() => ((IUserServer)proxy).CheckUserName("alice"));
            var status = await proxy.AcceptJob(new JobTicket(Guid.NewGuid(), "report", "alice"));
            Assert.False(status.JobAccepted);
            Assert.True(status.RetryJobAcceptance);
            // Without retry a late reply is given up after the connection-lost timeout; with retry after each doubled timeout.
            Assert.Null(await ((IJobListProvider)proxy).GetJobList("spoc1"));
            Assert.False(await proxy.AuthorizeInIms());
            Assert.Equal(2, received.Count(s => s == "IMSService.authorizeFsp"));
        }
    }
}
