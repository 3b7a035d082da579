/*
 * Tests of the spooler's link to the Desktop Interface, a Ymq client on the desktop interface
 * port. One test fetches a bearer token after a server spooler answers 401; the other turns an
 * authentication dialog closed without credentials into an exception. ConnectDesktopInterface
 * connects under the user's account name and answers the UI proxy's requests with the services
 * each test registers.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Contracts;
using Logging;
using RemoteProxies;
using Xunit;
using Ymq;

namespace Tests
{
    public class RemoteProxiesUiTests : RemoteProxiesTestBase
    {
        [Fact]
        public async Task HttpClientAsksTheDesktopInterfaceForATokenWhenTheServerSpoolerAnswers401()
        {
            // Spooling is off, so user checks go over HTTP to the test's server spooler;
            // PersistConfiguration writes an empty configuration file.
            SetSetting("defaultLocationSpooling", "false");
            PersistConfiguration();
            // The header value is the base64 of JSON whose "resource" is "spooler". The Desktop
            // Interface service below turns it into "Bearer spooler", the only Authorization value
            // that the listener accepts.
            var authenticationConfiguration = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"resource\":\"spooler\"}"));
            StartServerSpooler((service, context) =>
            {
                if (context.Request.Headers["Authorization"] == "Bearer spooler")
                {
                    return true;
                }
                // Any request without that token gets 401 with the authentication configuration
                // header and a null body.
                context.Response.StatusCode = 401;
                context.Response.AddHeader("Authentication-Configuration", authenticationConfiguration);
                return null;
            });
            var users = (IUserServer)await StartSpooler();

            // Off the test thread: a 401 that comes back at once blocks the request's thread until the Desktop Interface connects.
            var checking = Task.Run(() => users.CheckUserName("alice"));
            // The token service receives the decoded configuration as its payload and prefixes its
            // resource with "Bearer ".
            await ConnectDesktopInterface(@"DOMAIN\alice", services => services.Register<ActivityIdWrapper<HttpAuthenticationConfiguration>, string>(
                "UiService.GetAuthenticationToken", request => "Bearer " + request.Payload["resource"]));

            Assert.True(await checking);
            // Two checkUserExists calls are expected: the first is refused with 401, and the
            // second is repeated with the token from the Desktop Interface.
            Assert.Equal(new[] { "ping", "UserService.checkUserExists", "UserService.checkUserExists" }, received.Where(s => !s.StartsWith("ConfigurationService.")));
        }

        [Fact]
        public async Task AnAuthenticationDialogClosedWithoutCredentialsIsAFailure()
        {
            Install(new RemoteProxiesInstaller());
            var uiProxy = container.Resolve<IUiProxy>();
            Assert.True(uiProxy.Start());
            // The authentication service throws, so the UI proxy's request fails on the Desktop
            // Interface side.
            await ConnectDesktopInterface(@"DOMAIN\alice", services => services.Register("UiService.GetAuthenticatedUserName",
                new Func<ActivityIdWrapper<AuthenticationType>, string>(request => throw new InvalidOperationException("User credentials were not supplied."))));
            // Waits for the Desktop Interface link before the request, so the failure comes from
            // the throwing service and not from a missing connection.
            uiProxy.WaitForUi();

            await Assert.ThrowsAsync<ApplicationException>(() => uiProxy.GetUserName("alice", AuthenticationType.Card));
        }

        // Stands in for the Desktop Interface, whose token would come from an Azure AD sign-in: a Ymq client named by the
        // user's NT4 account name, answering the services registered.
        private async Task ConnectDesktopInterface(string nt4AccountName, Action<IServices> register)
        {
            // The client's name is the account name and its type is "DesktopInterface", with a 10
            // s connection setting.
            var ymq = new Ymq.Ymq(new ConnectionSettings(nt4AccountName, "DesktopInterface", null, TimeSpan.FromSeconds(10)), new JsonSerializer());
            register(ymq.Services);
            // Connects to the desktop interface port on loopback with the local protocol; the
            // reconnecting callback ignores its argument.
            var client = ymq.CreateClient(ymq.FormatServerAddress("127.0.0.1", desktopInterfacePort, Protocol.Local), reconnecting => { });
            stops.Add(client.Disconnect);
            Assert.True(await client.Connect());
        }
    }
}
