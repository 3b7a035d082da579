/*
 * Integration tests of the components that RemoteProxiesInstaller registers: the communication
 * client, server proxy, server cache and location configuration. They run against test-side
 * Controllers, which are Ymq servers on loopback addresses, and against server spoolers, which are
 * HTTP listeners. The base constructor sets the working directory and writes the three ports and a
 * short connection-lost timeout as settings. So each test first starts its test-side servers, then
 * installs and resolves the proxies, then connects or starts them. Test-side services enqueue
 * their names in the shared received queue, and tests assert on that queue or poll it with Until
 * for work done in the background.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using JobStores;
using RemoteProxies;
using Spooler;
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
        /// <summary>
        /// Each port comes from FreePort once per test instance and is written as a setting in the
        /// constructor, so the proxies and the test-side servers meet on the same port.
        /// </summary>
        protected readonly int controllerPort = FreePort();
        protected readonly int spoolerPort = FreePort();
        protected readonly int desktopInterfacePort = FreePort();
        /// <summary>
        /// Each test-side service appends its name here, and a Controller appends "connected to
        /// &lt;ip&gt;" for each connection. Tests compare the queue in order or count its entries,
        /// so a service registered without Answer leaves no trace.
        /// </summary>
        protected readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();
        /// <summary>
        /// Read during field initialisation, before the constructor body changes the current
        /// directory, so Dispose can put the original back.
        /// </summary>
        private readonly string workingDirectory = Environment.CurrentDirectory;

        protected RemoteProxiesTestBase()
        {
            Environment.CurrentDirectory = folder;
            SetSetting("controllerPort", controllerPort.ToString());
            SetSetting("spoolerPort", spoolerPort.ToString());
            SetSetting("desktopInterfacePort", desktopInterfacePort.ToString());
            // A short connection-lost timeout keeps waits for absent Controllers brief; the tests
            // that probe timeouts lower it to 1.
            SetSetting("connectionLostTimeout", "2");
        }

        /// <summary>
        /// The Controller on the given address: it answers getSpocGuid with "spoc1" and the services registered.
        /// </summary>
        protected IServer StartController(string ip, Action<IServices> register = null)
        {
            // getSpocGuid is registered on every test-side Controller, so any client that connects
            // can learn the id "spoc1" without the test registering it.
            var ymq = new Ymq.Ymq(new ConnectionSettings("Controller", "Controller", null, TimeSpan.FromSeconds(5)), new JsonSerializer());
            ymq.Services.Register<byte, string>("ConfigurationService.getSpocGuid", _ => "spoc1");
            // The test's services are added before the server is created and started, so they
            // answer from the first connection on.
            register?.Invoke(ymq.Services);
            // The connect callback records which address a client reached; StartSpoolerService and
            // the location tests wait for or count these entries.
            var server = ymq.CreateServer(ymq.FormatServerAddress(ip, controllerPort), peer => received.Enqueue("connected to " + ip), null);
            // Asserting here makes a server that does not start fail the test at once, rather than
            // through a later timeout.
            Assert.True(server.Start());
            stops.Add(server.Stop);
            return server;
        }

        /// <summary>
        /// Wraps the reply function so that each call first enqueues the service name, giving tests
        /// an ordered record of which Controller services the proxies used.
        /// </summary>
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
            Serve($"http://127.0.0.1:{spoolerPort}/", context =>
            {
                // The service name is the URL path without its slashes; for example,
                // /JobsService.GetJobList/ gives "JobsService.GetJobList".
                var service = context.Request.Url.AbsolutePath.Trim('/');
                received.Enqueue(service);
                // ping is answered true without calling answer, so answer only sees the other
                // services, though ping is still enqueued. Whatever answer returns, null included,
                // is serialised as the body.
                var body = new JsonSerializer().Serialize(service == "ping" ? true : answer(service, context));
                // answer runs before the body is written, so a status code or header it sets (such
                // as 401) goes out with the response.
                context.Response.OutputStream.Write(body, 0, body.Length);
            });
        }

        /// <summary>
        /// The Web API host as the spooler starts it, and an HTTP client to it.
        /// </summary>
        protected System.Net.Http.HttpClient StartWebApi()
        {
            // The host is built from the test's own container and its IHttpConfiguration, so its
            // routes resolve the same components the test installed.
            var webApi = new WebApiHost(container, container.Resolve<IHttpConfiguration>());
            webApi.Start();
            stops.Add(webApi.Dispose);
            // The client targets the spoolerPort setting on loopback; callers post relative routes
            // such as "ping".
            return new System.Net.Http.HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{spoolerPort}/") };
        }

        /// <summary>
        /// Tests whose Controller is absent or failing on start call proxy.Start themselves
        /// instead, because this helper asserts that Start returned true.
        /// </summary>
        protected async Task<IServerProxy> StartSpooler()
        {
            Install(new RemoteProxiesInstaller());
            var proxy = container.Resolve<IServerProxy>();
            Assert.True(await proxy.Start());
            return proxy;
        }

        /// <summary>
        /// The default "{}" gives an existing but empty persisted configuration; other tests pass
        /// JSON with the settings to persist.
        /// </summary>
        protected void PersistConfiguration(string json = "{}") => File.WriteAllText(Path.Combine(folder, "configuration.bin"), json);

        /// <summary>
        /// Polls up to 600 times, 50 ms apart, which is about 30 s. The condition is asserted once
        /// more at the end, so a timeout fails the test instead of returning quietly.
        /// </summary>
        protected static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 600 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// HasComponent guards the shutdown, so tests that never installed the proxies dispose
        /// without resolving them.
        /// </summary>
        public override void Dispose()
        {
            if (container.Kernel.HasComponent(typeof(IServerProxy)))
            {
                container.Resolve<IServerProxy>().Stop();
                container.Resolve<IUserServer>().Client.Disconnect();
                container.Resolve<IUiProxy>().Stop();
            }
            // Restored before the base disposes, so the next test starts from the original
            // directory.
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
            // The reachable Controller answers the near-roaming list with its own address and
            // 127.0.0.3. The test expects this list in the server cache, in the current location
            // and in locations.json.
            StartController("127.0.0.1", services => Answer<bool, string[]>(services, "ConfigurationService.getNearRoamingControllerIPs", _ => new[] { "127.0.0.1", "127.0.0.3" }));
            Install(new RemoteProxiesInstaller());
            var client = container.Resolve<ICommunicationClient>();

            var locationsFile = Path.Combine(folder, "locations.json");

            Assert.True(await client.Connect());

            await Until(() => client.Id == "spoc1" && File.Exists(locationsFile) && File.ReadAllText(locationsFile).Contains("127.0.0.3"));
            // The address takes the tcp scheme and the controller port, joined to the first
            // reachable address.
            Assert.Equal(new Uri($"tcp://127.0.0.1:{controllerPort}"), client.Address);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.3" }, container.Resolve<IServerCache>().ControllerIps);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.3" }, container.Resolve<ILocationConfiguration>().Current.Addresses);
        }

        [Fact]
        public async Task InANonSpoolingLocationConnectsToAServerSpoolerOverHttpAndTakesItsAddresses()
        {
            var jobGuid = Guid.NewGuid();
            // With spooling off in the default location, the client is expected to reach a server
            // spooler over HTTP instead of a Controller over Ymq.
            SetSetting("defaultLocationSpooling", "false");
            SetSetting("discoveryMode", "Automatic");
            SetSetting("compression", "true");
            // GetServerSpoolerIPs answers two addresses. Every other service answers a one-item
            // list holding the job id, which the GetJobList request reads back.
            StartServerSpooler((service, context) => service == "ConfigurationService.GetServerSpoolerIPs"
                ? new[] { "127.0.0.1", "127.0.0.7" }
                : (object)new List<string> { jobGuid.ToString() });
            Install(new RemoteProxiesInstaller());
            var client = container.Resolve<ICommunicationClient>();

            Assert.True(await client.Connect());
            // The location's addresses are replaced in the background by the two from
            // GetServerSpoolerIPs; waiting for a length of 2 fixes the order that the later
            // assertion checks.
            await Until(() => container.Resolve<ILocationConfiguration>().Current.Addresses.Length == 2);
            var jobs = await client.TryRequest<JobListRequest, List<string>>("JobsService.GetJobList", new JobListRequest("spooler", "spoc1"));

            Assert.Equal(new Uri($"http://127.0.0.1:{spoolerPort}/"), client.Address);
            Assert.Equal(jobGuid.ToString(), jobs.Data.Single());
            // getConfigurationAsMap is filtered out, so how often and when it is requested does
            // not change the expected sequence of ping, address query and job list.
            Assert.Equal(new[] { "ping", "ConfigurationService.GetServerSpoolerIPs", "JobsService.GetJobList" }, received.Where(s => s != "ConfigurationService.getConfigurationAsMap"));
            // Data that cannot be read to its end is not sent as if it were whole.
            Assert.Equal(ResponseStatus.CouldNotSend, (await client.TryRequest<Stream, List<string>>("JobsService.Upload", new FailingStream())).Status);
        }

        // Job data whose reading fails after its first blocks, as on a failing disk.
        private class FailingStream : MemoryStream
        {
            /// <summary>
            /// Holds 200000 zero bytes. Reads succeed while Position is below 100000, and the first
            /// read that starts at or beyond it throws, so roughly half the data is read before the
            /// failure.
            /// </summary>
            public FailingStream() : base(new byte[200000]) { }

            public override int Read(byte[] buffer, int offset, int count) => Position < 100000 ? base.Read(buffer, offset, count) : throw new IOException("Read error.");
        }

        [Fact]
        public async Task AServerSpoolerOnABackupControllerGoesBackToThePrimaryEachTimeTheLocalControllerAnswers()
        {
            var restPort = FreePort();
            var hello = new SemaphoreSlim(0);
            SetSetting("isServer", "true");
            SetSetting("controllerHttpRestApiPort", restPort.ToString());
            SetSetting("defaultLocationAddresses", "127.0.0.2,127.0.0.1");
            // The local Controller's REST API answers hello once its Ymq server is up again.
            Serve($"http://127.0.0.1:{restPort}/", context => hello.Wait(TimeSpan.FromSeconds(10)));
            StartController("127.0.0.1");
            var primary = StartController("127.0.0.2");
            Install(new RemoteProxiesInstaller());
            var client = container.Resolve<ICommunicationClient>();

            for (var i = 0; i < 5; i++)
            {
                primary.Stop();
                Assert.True(await client.Connect());
                primary.Start();
                // Each REST request waits up to 10 s for a permit. One release per round lets one
                // pending or later hello answer, so every round gives the client one chance to
                // return.
                hello.Release();
                await Until(() => client.Address.Host == "127.0.0.2");
            }
        }

        [Fact]
        public async Task ServerProxyTalksToTheControllerForTheSpooler()
        {
            // A refresh interval of 1 makes the configuration request repeat quickly enough for
            // the brand to arrive within Until's polling time.
            SetSetting("remoteConfigurationRefreshInterval", "1");
            var jobGuid = Guid.NewGuid();
            string spoolerId = null;
            StartController("127.0.0.1", services =>
            {
                // The reply echoes the request's "type" entry as the brand, so the brand the test
                // waits for is the type the proxy sends.
                Answer<Dictionary<string, string>, Dictionary<string, string>>(services, "ConfigurationService.getConfigurationAsMap", request => new Dictionary<string, string> { ["brand"] = request["type"] });
                // Only a ticket carrying this test's job GUID is accepted, so JobAccepted being
                // true shows that the ticket reached the Controller whole.
                Answer<JobTicket, JobTicketStatus>(services, "JobsService.ReceiveJob", ticket => new JobTicketStatus(ticket.JobGuid == jobGuid, ""));
                // The lambda captures spoolerId, which is assigned after installation, so the
                // check uses the installed configuration's SpoolerId.
                Answer<string, bool>(services, "IMSService.authorizeFsp", id => id == spoolerId);
            });
            Install(new RemoteProxiesInstaller());
            spoolerId = container.Resolve<IConfiguration>().SpoolerId.ToString();
            var proxy = container.Resolve<IServerProxy>();
            Assert.True(await proxy.Start());

            Assert.True((await proxy.AcceptJob(new JobTicket(jobGuid, "report", "alice"))).JobAccepted);
            Assert.True(await proxy.AuthorizeInIms());
            // The settings take the Controller's configuration and persist it.
            await Until(() => container.Resolve<IConfiguration>().Brand == "FLEXI_SPOOLER");
            // The file is read from folder because the constructor made folder the working
            // directory.
            Assert.Contains("FLEXI_SPOOLER", File.ReadAllText(Path.Combine(folder, "configuration.bin")));
        }

        [Fact]
        public async Task ServerProxySwitchesToOfflineModeAndBack()
        {
            var lastUsedPrinters = Path.Combine(folder, "lastUsedPrinters.json");
            File.WriteAllText(lastUsedPrinters, "[]");
            // The persisted configuration turns offline printing on and names a last-used printers
            // file that holds an empty JSON array.
            PersistConfiguration($"{{\"isServer\":\"false\",\"offlinePrintEnabled\":\"true\",\"lastUsedPrintersFileName\":\"{lastUsedPrinters}\"}}");
            // Neither address has a Controller when the proxy starts.
            SetSetting("defaultLocationAddresses", "127.0.0.1,127.0.0.5");
            Install(new RemoteProxiesInstaller());
            var proxy = container.Resolve<IServerProxy>();
            var changes = 0;
            proxy.OfflineModeChanged = () => changes++;

            // No Controller answers in time: the spooler starts offline, and goes online once the Controller answers.
            Assert.True(await proxy.Start());
            // Start returned true even with no Controller reachable, and the proxy reports offline
            // mode.
            Assert.True(proxy.OfflineMode);
            var first = StartController("127.0.0.1");
            await Until(() => !proxy.OfflineMode);

            // The connection is lost: offline until the cluster reconnects to the next address.
            first.Stop();
            await Until(() => proxy.OfflineMode);
            StartController("127.0.0.5");
            await Until(() => !proxy.OfflineMode && changes == 4);
            // The server proxy also implements IUserServer, so its Ymq client's address shows
            // which Controller it reconnected to.
            Assert.Equal("127.0.0.5", ((IUserServer)proxy).Client.Address.Host);
        }

        [Fact]
        public async Task ServerLocatorFindsTheLocationThroughDhcpOption9AndTheDiscoveryService()
        {
            // The environment variable supplies the DHCP option 9 address; it is process-wide, so
            // the finally block clears it even if start fails.
            Environment.SetEnvironmentVariable("FLEXISPOOLER_DHCP_OPTION9", "127.0.0.1");
            SetSetting("serverDiscoveryEnabled", "true");
            // The discovery service answers one entry built from the first requested type, with
            // the name "Office" and the address 127.0.0.1.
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

            // The current location takes the entry's display name "Office", not its id, and the
            // name is also written to locations.json.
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
            // Uses an expiry of 1 s. Two reads within it reach the Controller once; after a 1.1 s
            // pause, the third read reaches it again, for a count of 2.
            cache.InitializesDevices(proxy.LoadDevices, TimeSpan.FromSeconds(1));

            Assert.Equal("Lobby", (await cache.GetDevices()).Single().Name);
            await cache.GetDevices();
            // Assert.Single with a value checks that the queue holds exactly one entry equal to
            // the service name.
            Assert.Single(received, service);

            await Task.Delay(1100);
            await cache.GetDevices();
            Assert.Equal(2, received.Count(s => s == service));
        }

        [Fact]
        public async Task WithoutAReachableControllerStartFailsAndNothingCanBeSent()
        {
            // No Controller is started in this test at all, so every address fails after the
            // 1-unit timeout.
            SetSetting("connectionLostTimeout", "1");
            Install(new RemoteProxiesInstaller());
            var proxy = container.Resolve<IServerProxy>();

            // A failed start throws ApplicationException here, unlike the offline-capable start in
            // the offline-mode test, which returns true.
            await Assert.ThrowsAsync<ApplicationException>(() => proxy.Start());

            Assert.False(proxy.OfflineMode);
            // Each interface of the proxy reports failure in its own way: a null job list, a false
            // send, and an ApplicationException from the user check.
            Assert.Null(await ((IJobListProvider)proxy).GetJobList("spoc1"));
            Assert.False(await ((IPrintNotifier)proxy).Send(new PrintProgress("1:spoc1:host", Guid.NewGuid())));
            await Assert.ThrowsAsync<ApplicationException>(() => ((IUserServer)proxy).CheckUserName("alice"));

            // Nor after a switch to a location whose Controller does not answer either: requests fail, they do not hang.
            var locations = container.Resolve<ILocationConfiguration>();
            locations.SetAsCurrentLocation(locations.Locations["office"] = new Location { Id = "office", Name = "Office", Spooling = true, Addresses = new[] { "127.0.0.6" } });
            // Record.Exception keeps any exception from Save from ending the test; only the later
            // authorization matters.
            Record.Exception(() => locations.Save());
            var authorizing = proxy.AuthorizeInIms();
            // WhenAny returns the authorization task itself only if it finished before the 10 s
            // delay.
            Assert.Same(authorizing, await Task.WhenAny(authorizing, Task.Delay(10000)));
            Assert.False(await authorizing);
        }

        [Fact]
        public async Task FailedAndLateRepliesOfTheControllerAreReported()
        {
            SetSetting("connectionLostTimeout", "1");
            SetSetting("numberOfRetriesInCommunication", "2");
            StartController("127.0.0.1", services =>
            {
                // Handlers that throw make the Controller's reply a failure. The user check
                // surfaces as an exception, and the ticket as a status that is not accepted.
                services.Register("UserService.checkUserExists", new Func<string, bool>(name => throw new InvalidOperationException("No such user service.")));
                services.Register("JobsService.ReceiveJob", new Func<JobTicket, JobTicketStatus>(ticket => throw new InvalidOperationException("Ticket refused.")));
                // The 1.5 s delay outlasts the 1 s connection-lost timeout, so the job list
                // request is given up and yields null.
                services.Register<JobListRequest, List<string>>("JobsService.GetJobList", async request =>
                {
                    await Task.Delay(1500);
                    return new List<string>();
                });
                // The name is enqueued on each attempt. Each 4 s reply outlasts the first wait of
                // 1 s and the doubled wait of 2 s, so both tries fail.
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
            // A ticket that the Controller failed to handle is still marked for another acceptance
            // attempt.
            Assert.True(status.RetryJobAcceptance);
            // Without retry a late reply is given up after the connection-lost timeout; with retry after each doubled timeout.
            Assert.Null(await ((IJobListProvider)proxy).GetJobList("spoc1"));
            Assert.False(await proxy.AuthorizeInIms());
            // With numberOfRetriesInCommunication set to 2, exactly two attempts reach the
            // Controller.
            Assert.Equal(2, received.Count(s => s == "IMSService.authorizeFsp"));
        }
    }
}
