/*
 * Tests of the HTTP routes of HttpServiceController, reached through the Web API host. Each test
 * starts the spooler services against a test-side Controller, or only installs them, then posts to
 * a route and checks the status and the JSON body. Post creates the host and its client on first
 * use and reuses them afterwards. Read asserts 200 before deserialising the body with
 * Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Contracts;
using Newtonsoft.Json;
using RemoteProxies;
using Xunit;

namespace Tests
{
    /// <summary>
    /// HttpServiceController's routes through the spooler's Web API host.
    /// </summary>
    public class ServicesHttpTests : ServicesTestBase
    {
        private System.Net.Http.HttpClient http;

        [Fact]
        public async Task ForwardedRoute_RelaysTheRequestToTheControllerAndItsReplyBack()
        {
            await StartSpoolerService(services =>
            {
                services.Register<string, bool>("UserService.checkUserExists", userName => userName == "alice");
                // A handler that throws gives the Controller a failed reply, which the route is
                // expected to return to the HTTP caller as 400.
                services.Register<BillingCodeRequest, bool>("BillingCodeService.selectBillingCode", new Func<BillingCodeRequest, bool>(request => throw new InvalidOperationException()));
            });

            var reply = await Post("UserService.checkUserExists", "\"alice\"");
            // The body is JSON for a BillingCodeRequest, the request type the Controller service
            // is registered with.
            var failed = await Post("BillingCodeService.selectBillingCode", "{ \"userName\": \"alice\", \"id\": 12 }");

            Assert.Equal((HttpStatusCode.OK, "true"), (reply.StatusCode, await reply.Content.ReadAsStringAsync()));
            Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
        }

        [Fact]
        public async Task ServerSpoolerAndControllerAddresses_AreTheControllersInASpoolingLocation()
        {
            await StartSpoolerService();

            // In a spooling location, both the server spooler list and the near-roaming list are
            // expected to be the connected Controller's address, 127.0.0.1.
            Assert.Equal(new[] { "127.0.0.1" }, await Read<string[]>(await Post("ConfigurationService.GetServerSpoolerIPs")));
            Assert.Equal(new[] { "127.0.0.1" }, await Read<string[]>(await Post("ConfigurationService.getNearRoamingControllerIPs")));
        }

        [Fact]
        public async Task ServerSpoolerAddresses_AreTheConfiguredOnesInANonSpoolingLocation()
        {
            // The services are only installed, not started, because these answers come from
            // settings. The server spooler list is taken from serverSpoolerAddresses, and the
            // near-roaming list is empty.
            SetSetting("defaultLocationSpooling", "false");
            SetSetting("serverSpoolerAddresses", "spooler-1,spooler-2");
            InstallSpooler();

            Assert.Equal(new[] { "spooler-1", "spooler-2" }, await Read<string[]>(await Post("ConfigurationService.GetServerSpoolerIPs")));
            Assert.Empty(await Read<string[]>(await Post("ConfigurationService.getNearRoamingControllerIPs")));
        }

        [Fact]
        public async Task LoadAllDevicesWithDirectQueues_AnswersTheControllersDevices()
        {
            await StartSpoolerService(services => services.Register<bool, List<Device>>("DeviceService.loadAllDevicesWithDirectQueues",
                _ => new List<Device> { new Device { Id = 5, Name = "Printer 5", HostName = "printer-5", DirectQueue = "direct-5" } }));
            // The server cache is given the proxy's device loader with a 5 minute expiry before
            // the route is posted.
            container.Resolve<IServerCache>().InitializesDevices(container.Resolve<IServerProxy>().LoadDevices, TimeSpan.FromMinutes(5));

            var device = Assert.Single(await Read<List<Device>>(await Post("DeviceService.loadAllDevicesWithDirectQueues")));

            // Id is compared as a long (5L) because the tuple's types must match for Assert.Equal.
            Assert.Equal((5L, "printer-5", "direct-5"), (device.Id, device.HostName, device.DirectQueue));
        }

        [Fact]
        public async Task Ping_AnswersTrue_AndInServerModeUnavailableWhenDiskSpaceIsTooLow()
        {
            // The disk space minimum is set high so that the server-mode check fails.
            SetSetting("minimumDiskSpaceRequired", "1000000000");
            await StartSpoolerService();

            var client = await Post("ping");
            // isServer is switched between the two posts and the second answer differs, so the
            // mode is expected to be read at each ping.
            SetSetting("isServer", "true");
            var server = await Post("ping");

            Assert.Equal((HttpStatusCode.OK, "true"), (client.StatusCode, await client.Content.ReadAsStringAsync()));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, server.StatusCode);
        }

        /// <summary>
        /// ??= starts the Web API host only on the first post and keeps one client for the rest of
        /// the test.
        /// </summary>
        private Task<HttpResponseMessage> Post(string route, string content = "") => (http ??= StartWebApi()).PostAsync(route, new StringContent(content));

        private static async Task<T> Read<T>(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }
}
