/*
 * Exercises the desktop interface from end to end. Each test sets any settings it needs, may start
 * a spooler service that answers named BillingCodeService requests, connects the desktop interface
 * and then calls it through uiProxy as the user. Results are checked against what the test's
 * dialogs and tray record in their Shown lists, and against received, which ControllerRequests
 * counts per service name. Background work is awaited with Until before asserting. A few tests
 * reach inside the running interface through desktopInterface.Resolve or the container to check
 * caches, factories, the tracker or a private timer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Contracts;
using DesktopInterface;
using DesktopInterface.BillingCodes;
using DesktopInterface.LockFile;
using DesktopInterfaceUtils;
using RemoteProxies;
using Xunit;

namespace Tests
{
    public class DesktopInterfaceTests : ServicesTestBase
    {
        /// <summary>
        /// Counts the entries equal to the service name, so the billing-code tests can tell a
        /// cached answer (count unchanged) from a new call to the spooler.
        /// </summary>
        private int ControllerRequests(string service) => received.Count(name => name == service);

        /// <summary>
        /// Writes an sh script into the test folder and returns its path, which the interface gets
        /// through a setting or UpdateUi. Waiting for chmod to exit keeps the script from being run
        /// before it is executable, and this needs a Unix-like host with sh and chmod.
        /// </summary>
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
            await ConnectDesktopInterface();
            dialogs.AuthenticatedUserName = "alice";

            Assert.Equal("alice", await uiProxy.GetUserName(user, AuthenticationType.Card));
            // Exactly one dialog, the Card authentication one, must have been shown for the call.
            Assert.Equal(new[] { "authentication Card" }, dialogs.Shown);
        }

        [Fact]
        public async Task GetBillingCodeId_IsZeroWithoutRoots_TheOnlyLeafRoot_OrChosenInTheDialog()
        {
            // The 400 ms waits below outlast this 0.3 expiration, so each of the three calls loads
            // the roots again, which the final count of 3 confirms.
            SetSetting("billingCodesCacheExpiration", "0.3");
            // The answer lambda captures this variable, so reassigning it below changes what the
            // spooler returns; users other than alice get null.
            var roots = new BillingCode[0];
            await StartSpoolerService(services =>
                Answer<BillingCodeRequest, BillingCode[]>(services, "BillingCodeService.loadRootBillingCodes", request => request.UserName == "alice" ? roots : null));
            await ConnectDesktopInterface();
            var job = new JobInfo { Title = "report.pdf", SafeQUserName = "alice" };

            // No roots gives 0 without showing a dialog.
            Assert.Equal<long?>(0, await uiProxy.GetBillingCodeId(user, job));
            await Task.Delay(400);
            roots = new[] { new BillingCode { Id = 7 } };
            // A single root without children is taken as the code, again without a dialog.
            Assert.Equal<long?>(7, await uiProxy.GetBillingCodeId(user, job));
            await Task.Delay(400);
            roots = new[] { new BillingCode { Id = 7 }, new BillingCode { Id = 8, HasChildren = true } };
            dialogs.ChosenBillingCode = 81;
            // With two roots, one of them having children, the choice goes to the dialog, which
            // returns 81; this is the only dialog shown in the test.
            Assert.Equal<long?>(81, await uiProxy.GetBillingCodeId(user, job));

            Assert.Equal(new[] { "billing code of report.pdf" }, dialogs.Shown);
            Assert.Equal(3, ControllerRequests("BillingCodeService.loadRootBillingCodes"));
        }

        [Fact]
        public async Task BillingCodesCache_KeepsRootsAndChildrenUntilItExpires()
        {
            // With a three-second expiration the repeated GetRoots and GetChildren calls right
            // after the first ones are served from the cache, while the 3200 ms wait below
            // outlasts it.
            SetSetting("billingCodesCacheExpiration", "3");
            var parent = new BillingCode { Id = 8, HasChildren = true };
            await StartSpoolerService(services =>
            {
                Answer<BillingCodeRequest, BillingCode[]>(services, "BillingCodeService.loadRootBillingCodes", _ => new[] { parent });
                Answer<BillingCodeRequest, BillingCode>(services, "BillingCodeService.loadBillingCodeById", request =>
                    new BillingCode { Id = request.Id, Children = new[] { new BillingCode { Id = 81 }, new BillingCode { Id = 82 } } });
                Answer<BillingCodeRequest, BillingCode[]>(services, "BillingCodeService.loadRecentlyUsedBillingCodes", request =>
                    request.UserName == "alice" ? new[] { new BillingCode { Id = 82 }, new BillingCode { Id = 7 } } : null);
                Answer<BillingCodeSearchRequest, BillingCode[]>(services, "BillingCodeService.searchBillingCodes", request =>
                    request.UserName == "alice" && request.SearchPattern == "8*" ? new[] { new BillingCode { Id = 81 } } : null);
            });
            await ConnectDesktopInterface();
            // The cache is looked up by user name; the Same check below shows that alice's entry
            // is the same object after expiry, so expiry reloads the data inside it rather than
            // replacing the cache.
            var cache = desktopInterface.Resolve<IUserBillingCodesCache>()["alice"];

            await cache.GetRoots();
            // Children come from loadBillingCodeById's answer for the parent's Id 8, in the order
            // 81 then 82.
            Assert.Equal(new long[] { 81, 82 }, (await cache.GetChildren(parent)).Select(code => code.Id));
            await cache.GetRoots();
            await cache.GetChildren(parent);
            Assert.Equal(1, ControllerRequests("BillingCodeService.loadRootBillingCodes"));
            Assert.Equal(1, ControllerRequests("BillingCodeService.loadBillingCodeById"));

            await Task.Delay(3200);
            await cache.GetChildren(parent);
            Assert.Equal(2, ControllerRequests("BillingCodeService.loadBillingCodeById"));
            Assert.Same(cache, desktopInterface.Resolve<IUserBillingCodesCache>()["alice"]);
            // Recently used and search results keep the spooler's order; search answers only alice
            // with pattern 8*, so the pattern must reach the spooler unchanged.
            Assert.Equal(new long[] { 82, 7 }, (await cache.GetRecentlyUsed()).Select(code => code.Id));
            Assert.Equal(new long[] { 81 }, (await cache.SearchBillingCodes("8*")).Select(code => code.Id));
        }

        [Fact]
        public async Task NotifyProcessingStartAndEnd_KeepTheJobsOfTheProgressWindow()
        {
            await ConnectDesktopInterface();
            var first = new KeyValuePair<Guid, string>(Guid.NewGuid(), "first.pdf");
            var second = new KeyValuePair<Guid, string>(Guid.NewGuid(), "second.pdf");

            // Each start adds a job name to the progress window and each end removes one; traced:
            // first, then first and second on separate lines, then second, then nothing, which
            // leaves only the "processing " prefix.
            await uiProxy.NotifyProcessingStart(user, first);
            await uiProxy.NotifyProcessingStart(user, second);
            await uiProxy.NotifyProcessingEnd(user, first);
            await uiProxy.NotifyProcessingEnd(user, second);

            // The dialog updates arrive after the calls return, so the test waits for all four
            // before comparing their order.
            await Until(() => dialogs.Shown.Count == 4);
            Assert.Equal(new[] { "processing first.pdf", "processing first.pdf" + Environment.NewLine + "second.pdf", "processing second.pdf", "processing " }, dialogs.Shown);
        }

        [Fact]
        public async Task ShowTrayNotification_ShowsItOnTheTray()
        {
            await ConnectDesktopInterface();

            await uiProxy.NotifyUser("Job rejected", "No credentials.", user);

            await Until(() => tray.Shown.Count == 1);
            // The tray text is the title, a colon, the message and the Information level in
            // brackets.
            Assert.Equal(new[] { "Job rejected: No credentials. (Information)" }, tray.Shown);
        }

        [Fact]
        public async Task GetAuthenticationToken_ReachesTheAzureActiveDirectoryAuthentication()
        {
            await ConnectDesktopInterface();

            // The factory maps the AzureActiveDirectory method to
            // AzureActiveDirectoryAuthentication.
            Assert.IsType<AzureActiveDirectoryAuthentication>(desktopInterface.Resolve<IHttpAuthenticationFactory>().Create(HttpAuthenticationMethod.AzureActiveDirectory));
            // Without the sign-in service's endpoint the Azure AD authentication fails before signing in: no token.
            Assert.Null(await uiProxy.GetAuthenticationToken(new HttpAuthenticationConfiguration()));
        }

        [Fact]
        public async Task GetCurrentUserName_InEachFormat_PrincipalNameFallingBackToWhoami()
        {
            // The script prints a fixed principal name and is set as the whoami location before
            // connecting.
            SetSetting("whoAmILocation", Script("whoami", "echo alice@example.test"));
            await ConnectDesktopInterface();

            // Username and Nt4Host come from the process environment; only PrincipalName runs the
            // script.
            Assert.Equal(Environment.UserName, await uiProxy.GetCurrentUserName(user, "Username"));
            Assert.Equal($"{Environment.UserDomainName}\\{Environment.UserName}", await uiProxy.GetCurrentUserName(user, "Nt4Host"));
            Assert.Equal("alice@example.test", await uiProxy.GetCurrentUserName(user, "PrincipalName"));
        }

        [Fact]
        public async Task GetCurrentUserName_FailsWhenNoPrincipalNameCanBeFound()
        {
            // A whoami path that does not exist leaves no principal name to find, so the request
            // throws ApplicationException back to the caller.
            SetSetting("whoAmILocation", Path.Combine(folder, "missing-whoami"));
            await ConnectDesktopInterface();

            await Assert.ThrowsAsync<ApplicationException>(() => uiProxy.GetCurrentUserName(user, "PrincipalName"));
        }

        [Fact]
        public async Task Update_StartsTheGivenProgramAndShutsDown()
        {
            var started = Path.Combine(folder, "started");
            await ConnectDesktopInterface();

            // The script writes a marker file; waiting until it exists and one shutdown has been
            // counted shows that the program ran and the interface shut down.
            await uiProxy.UpdateUi(Script("update", "echo started > " + started));

            await Until(() => File.Exists(started) && shutdowns == 1);
        }

        [Fact]
        public async Task SpoolerProxy_RestartsTheLinkWhenTheSpoolerDoesNotAnswerItsConfigurationRequest()
        {
            SetSetting("connectionLostTimeout", "0.5");
            // Only the desktop interface runs, so the spooler proxy's first Start finds no spooler
            // and returns false.
            StartDesktopInterface();
            var spoolerProxy = desktopInterface.Resolve<IUserServer>();
            Assert.False(await spoolerProxy.Start());
            // Reads the private configurationTimer field by reflection, so renaming that field
            // breaks this test; its interval drops to 300 ms so that the check soon runs again
            // after the spooler appears.
            var configurationCheck = (System.Timers.Timer)spoolerProxy.GetType().GetField("configurationTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(spoolerProxy);
            configurationCheck.Interval = 300;

            // The spooler and the UI proxy start only after the failed Start, so reaching the UI
            // below relies on the timer's check restarting the link.
            await StartSpoolerService();
            StartUiProxy();

            await WaitForUi();
            // Not Stop(): a check under way starts the timer again, and its restarts would reach the next test's spooler.
            configurationCheck.Interval = int.MaxValue;
        }

        [Fact]
        public async Task Disconnect_RemovesTheUserFromTheDesktopInterfaceTracker()
        {
            await ConnectDesktopInterface();
            // The tracker lists the user right after connecting and drops the user after the UI
            // service disconnects; Until covers the delay.
            var tracker = container.Resolve<IDesktopInterfaceTracker>();
            Assert.True(tracker.Contains(user));

            uiService.Disconnect();

            await Until(() => !tracker.Contains(user));
        }

        [Fact]
        public void SingleUserInstanceLock_RefusesASecondInstance()
        {
            // Each call builds a new service from the real file, directory and environment
            // wrappers, so the locks compete as separate instances would.
            SingleUserInstanceLockFileService Lock() => new SingleUserInstanceLockFileService(new LockFileService(new FileStreamWrapper()), new DirectoryWrapper(), new EnvironmentWrapper());

            using (var first = Lock().CreateLock())
            {
                Assert.NotNull(first);
                // While the first lock is held, a second CreateLock gives null.
                Assert.Null(Lock().CreateLock());
            }
            // Disposing the first lock frees it, so a new lock succeeds.
            using (var again = Lock().CreateLock())
            {
                Assert.NotNull(again);
            }
        }
    }
}
