/*
 * Finds the signed-in user's principal name by trying three sources in a fixed order. First it
 * asks the AD domain service, then whoami.exe /upn found on PATH, then whoami.exe at the
 * configured WhoAmILocation. Each step logs a handled failure and returns an empty string.
 * HowToFindUserPrincipalName runs the steps one after another and stops at the first non-empty
 * result. If every step comes back empty, a UsernameException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Configuration;
using DesktopInterface.Utils;
using NLog;

namespace DesktopInterface
{
    public class PrincipalNameService : IUserNameService
    {
        const string whoAmIProcessName = "whoami.exe";
        const string whoAmIProcessArguments = "/upn";

        readonly IDomainService domainService;
        readonly IExternalProcess whoami;
        readonly IConfiguration configuration;
        readonly Logger logger = LogManager.GetCurrentClassLogger();

        public PrincipalNameService(IDomainService domainService, IExternalProcess whoami, IConfiguration configuration)
        {
            this.domainService = domainService;
            this.whoami = whoami;
            this.configuration = configuration;
        }

        public virtual Task<string> GetUsername()
        {
            // A later step runs only when every earlier one returned null or empty. For example,
            // if the domain service throws and the PATH whoami returns a UPN, the custom-location
            // step is never started.
            var searchSteps = new HowToFindUserPrincipalName()
                .TryTo(UseDomainService)
                .TryTo(RunWhoamiOnPath)
                .TryTo(RunWhoamiFromCustomLocation);

            return searchSteps.ExecuteStepsUntilUsernameIsFound();
        }

        Task<string> UseDomainService()
        {
            try
            {
                logger.Info("Retreiving user principal name from AD Domain Service");

                // Any exception from the domain service is caught here, and a null UPN also counts
                // as not found.
                return Task.FromResult(domainService.GetUserPrincipalName());
            }
            catch (Exception ex)
            {
                logger.Info("Retreiving user principal name from AD Domain Service failed.", ex);
            }

            return Task.FromResult(string.Empty);
        }

        async Task<string> RunWhoamiOnPath()
        {
            try
            {
                logger.Info("Retrieving username from whoami.exe on PATH.");

                // Only ExternalProcessException is caught; other exceptions propagate out of
                // GetUsername and skip the remaining step.
                return await whoami
                    .RunProcessAndReadOutput(whoAmIProcessName, whoAmIProcessArguments)
                    .ConfigureAwait(false);
            }
            catch (ExternalProcessException ex)
            {
                logger.Info("Retreiving user principal name from whoami.exe on PATH failed. Trying to run whoami.exe on defined location [" + configuration.WhoAmILocation + "]", ex);
            }

            return string.Empty;
        }

        async Task<string> RunWhoamiFromCustomLocation()
        {
            try
            {
                logger.Info("Retrieving username from whoami.exe on custom location [" + configuration.WhoAmILocation + "].");

                return await whoami
                    .RunProcessAndReadOutput(configuration.WhoAmILocation, whoAmIProcessArguments)
                    .ConfigureAwait(false);
            }
            catch (ExternalProcessException ex)
            {
                // This is the last step, so its failure is logged as an error rather than info.
                logger.Error("Cannot retrieve user principal name using whoami.exe on path [" + configuration.WhoAmILocation + "]", ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// One-shot builder: TryTo appends a step and returns the builder for chaining, and
        /// execution dequeues the steps. Each GetUsername call therefore builds a new instance.
        /// </summary>
        private sealed class HowToFindUserPrincipalName
        {
            private readonly Queue<Func<Task<string>>> queue = new();

            public async Task<string> ExecuteStepsUntilUsernameIsFound()
            {
                while (queue.Any())
                {
                    var nextStep = queue.Dequeue();
                    // Steps start lazily and one at a time; each is awaited before the next is
                    // dequeued.
                    var username = await nextStep().ConfigureAwait(false);

                    if (!string.IsNullOrEmpty(username))
                    {
                        return username;
                    }
                }

                throw new UsernameException("Cannot retrieve user principal name.");
            }

            public HowToFindUserPrincipalName TryTo(Func<Task<string>> f)
            {
                queue.Enqueue(f);
                return this;
            }
        }
    }
}
