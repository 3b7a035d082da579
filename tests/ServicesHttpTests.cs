using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using Castle.Windsor;
using Contracts;
using Microsoft.Owin;
using Newtonsoft.Json;
using RemoteProxies;
using Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// HttpServiceController's routes through a Web API HttpServer with attribute routing, the controller resolved from
    /// the container and the caller's address handed over as the host does (MS_OwinContext).
    /// </summary>
    public class ServicesHttpTests : ServicesTestBase
    {
        private HttpMessageInvoker http;

        [Fact]
        public async Task ForwardedRoute_RelaysTheRequestToTheControllerAndItsReplyBack()
        {
            await StartSpoolerService(services =>
            {
                services.Register<string, bool>("UserService.checkUserExists", userName => userName == "alice");
                services.Register<BillingCodeRequest, bool>("BillingCodeService.selectBillingCode", new Func<BillingCodeRequest, bool>(request => throw new InvalidOperationException()));
            });

            var reply = await Post("UserService.checkUserExists", "\"alice\"");
            var failed = await Post("BillingCodeService.selectBillingCode", "{ \"userName\": \"alice\", \"id\": 12 }");

            Assert.Equal((HttpStatusCode.OK, "true"), (reply.StatusCode, await reply.Content.ReadAsStringAsync()));
            Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
        }

        [Fact]
        public async Task GetConfigurationAsMap_AnswersTheRemoteConfigurationWithoutSecrets()
        {
            await StartSpoolerService(services => services.Register<object, Dictionary<string, string>>("ConfigurationService.getConfigurationAsMap",
                _ => new Dictionary<string, string> { { "displayName", "Floor 1 spooler" }, { "smtpPassword", "secret" }, { "proxyCredentials", "user:secret" } }));
            await Until(() => container.Resolve<Configuration.IConfigurationProvider>().RemoteConfiguration.Count == 3);

            var configuration = await Read<Dictionary<string, string>>(await Post("ConfigurationService.getConfigurationAsMap"));

            Assert.Equal(new Dictionary<string, string> { { "displayName", "Floor 1 spooler" } }, configuration);
        }

        [Fact]
        public async Task ServerSpoolerAndControllerAddresses_AreTheControllersInASpoolingLocation()
        {
            await StartSpoolerService();

            Assert.Equal(new[] { "127.0.0.1" }, await Read<string[]>(await Post("ConfigurationService.GetServerSpoolerIPs")));
            Assert.Equal(new[] { "127.0.0.1" }, await Read<string[]>(await Post("ConfigurationService.getNearRoamingControllerIPs")));
        }

        [Fact]
        public async Task ServerSpoolerAddresses_AreTheConfiguredOnesInANonSpoolingLocation()
        {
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
            container.Resolve<IServerCache>().InitializesDevices(container.Resolve<IServerProxy>().LoadDevices, TimeSpan.FromMinutes(5));

            var device = Assert.Single(await Read<List<Device>>(await Post("DeviceService.loadAllDevicesWithDirectQueues")));

            Assert.Equal((5L, "printer-5", "direct-5"), (device.Id, device.HostName, device.DirectQueue));
        }

        [Fact]
        public async Task Ping_AnswersTrue_AndInServerModeUnavailableWhenDiskSpaceIsTooLow()
        {
            SetSetting("minimumDiskSpaceRequired", "1000000000");
            await StartSpoolerService();

            var client = await Post("ping");
            SetSetting("isServer", "true");
            var server = await Post("ping");

            Assert.Equal((HttpStatusCode.OK, "true"), (client.StatusCode, await client.Content.ReadAsStringAsync()));
            Assert.Equal(HttpStatusCode.ServiceUnavailable, server.StatusCode);
        }

        private async Task<HttpResponseMessage> Post(string route, string content = "")
        {
            if (http == null)
            {
                var configuration = new HttpConfiguration();
                configuration.MapHttpAttributeRoutes();
                configuration.Services.Replace(typeof(IHttpControllerActivator), new ContainerControllerActivator(container));
                configuration.Services.Replace(typeof(IAssembliesResolver), new ServicesAssemblyResolver());
                http = new HttpMessageInvoker(new HttpServer(configuration));
            }
            var request = new HttpRequestMessage(HttpMethod.Post, "http://localhost/" + route) { Content = new StringContent(content) };
            request.Properties["MS_OwinContext"] = new OwinContext { Request = { RemoteIpAddress = "127.0.0.1" } };
            return await http.SendAsync(request, CancellationToken.None);
        }

        private static async Task<T> Read<T>(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        public override void Dispose()
        {
            http?.Dispose();
            base.Dispose();
        }

        // Only the Services assembly: the test process also holds assemblies whose types Mono can't load (WPF).
        private class ServicesAssemblyResolver : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies() => new[] { typeof(HttpServiceController).Assembly };
        }

        private class ContainerControllerActivator : IHttpControllerActivator
        {
            private readonly IWindsorContainer container;

            public ContainerControllerActivator(IWindsorContainer container)
            {
                this.container = container;
            }

            public IHttpController Create(HttpRequestMessage request, HttpControllerDescriptor controllerDescriptor, Type controllerType) =>
                (IHttpController)container.Resolve(controllerType);
        }
    }
}
