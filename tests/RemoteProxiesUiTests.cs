using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Contracts;
using DesktopInterfaceUtils;
using Logging;
using RemoteProxies;
using Xunit;

namespace Tests
{
    public class RemoteProxiesUiTests : RemoteProxiesTestBase
    {
        [Fact]
        public async Task UiProxyAcceptsADesktopInterfaceByItsAccountNameAndSendsItRequestsAndMessages()
        {
            Install(new RemoteProxiesInstaller());
            var ui = container.Resolve<IUiProxy>();
            Assert.True(ui.Start());
            var printers = new[] { "printer1", "printer2" }
                .Select(host => new Printer(host, 9100, PrinterVendor.Unknown, DeliveryMethod.Raw, host, "", DeviceAccountingType.None, "utf-8", "", null)).ToList();
            var desktopInterface = await ConnectDesktopInterface(@"DOMAIN\alice", services =>
            {
                services.Register<ActivityIdWrapper<AuthenticationType>, string>("UiService.GetAuthenticatedUserName", request => "alice@" + request.Payload);
                services.Register<ActivityIdWrapper<HttpAuthenticationConfiguration>, string>("UiService.GetAuthenticationToken", request => "Bearer " + request.Payload["resource"]);
                services.Register<ActivityIdWrapper<JobInfo>, long?>("UiService.GetBillingCodeId", request => request.Payload.Size);
                services.Register<ActivityIdWrapper<List<Printer>>, Printer>("UiService.GetOfflinePrinter", request => request.Payload.Last());
                services.Register<ActivityIdWrapper<string>, string>("UiService.GetCurrentUserName", request => request.Payload.Replace("{user}", "alice"));
                services.Register<ActivityIdWrapper<TrayNotification>>("UiService.ShowTrayNotification", message => received.Enqueue("tray " + message.Payload.Message));
                services.Register<ActivityIdWrapper<WindowNotification>>("UiService.ShowWindowNotification", message => received.Enqueue("window " + message.Payload.Message));
                services.Register<ActivityIdWrapper<KeyValuePair<Guid, string>>>("UiService.NotifyProcessingStart", message => received.Enqueue("start " + message.Payload.Value));
                services.Register<ActivityIdWrapper<string>>("UiService.Update", message => received.Enqueue("update " + message.Payload));
            });
            ui.WaitForUi();

            Assert.Equal("alice@Password", await ui.GetUserName("alice", AuthenticationType.Password));
            Assert.Equal("Bearer api", await ui.GetAuthenticationToken(new HttpAuthenticationConfiguration { ["resource"] = "api" }));
            Assert.Equal((long?)42, await ui.GetBillingCodeId("ALICE", new JobInfo { Size = 42 }));
            Assert.Equal("printer2", (await ui.GetOfflinePrinter("alice@domain", printers)).HostName);
            Assert.Equal(@"DOMAIN\alice", await ui.GetCurrentUserName(@"DOMAIN\alice", @"DOMAIN\{user}"));
            await ui.NotifyUser("Printed", "report printed");
            await ui.NotifyUser(new WindowNotification { Message = "toner low", Username = "alice@Password" });
            await ui.NotifyProcessingStart("alice", new KeyValuePair<Guid, string>(Guid.NewGuid(), "report"));
            await ui.UpdateUi("/opt/desktop-interface");

            await Until(() => received.Count == 4);
            Assert.Equal(new[] { "tray report printed", "window toner low", "start report", "update /opt/desktop-interface" }, received);

            desktopInterface.Disconnect();
            await Until(() => !container.Resolve<IDesktopInterfaceTracker>().Contains("alice"));
        }

        [Fact]
        public async Task UiProxyReportsARequestTheDesktopInterfaceFailsToAnswer()
        {
            Install(new RemoteProxiesInstaller());
            var ui = container.Resolve<IUiProxy>();
            Assert.True(ui.Start());
            await ConnectDesktopInterface(@"DOMAIN\alice", services => services.Register("UiService.GetBillingCodeId",
                new Func<ActivityIdWrapper<JobInfo>, long?>(request => throw new InvalidOperationException("Dialog closed."))));
            ui.WaitForUi();

            await Assert.ThrowsAsync<ApplicationException>(() => ui.GetBillingCodeId("alice", new JobInfo()));
        }

        [Fact]
        public async Task HttpClientAsksTheDesktopInterfaceForATokenWhenTheServerSpoolerAnswers401()
        {
            SetSetting("defaultLocationSpooling", "false");
            PersistConfiguration();
            var authenticationConfiguration = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"resource\":\"spooler\"}"));
            StartServerSpooler((service, context) =>
            {
                if (context.Request.Headers["Authorization"] == "Bearer spooler")
                {
                    return true;
                }
                context.Response.StatusCode = 401;
                context.Response.AddHeader("Authentication-Configuration", authenticationConfiguration);
                return null;
            });
            var users = (IUserServer)await StartSpooler();

            var checking = users.CheckUserName("alice");
            await ConnectDesktopInterface(@"DOMAIN\alice", services => services.Register<ActivityIdWrapper<HttpAuthenticationConfiguration>, string>(
                "UiService.GetAuthenticationToken", request => "Bearer " + request.Payload["resource"]));

            Assert.True(await checking);
            Assert.Equal(new[] { "ping", "UserService.checkUserExists", "UserService.checkUserExists" }, received.Where(s => !s.StartsWith("ConfigurationService.")));
        }
    }
}
